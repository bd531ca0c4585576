/*
 * Checks Garlenia.Logger against the LogService stub. Each test starts the stub on a free local
 * port with an empty temp file as its log, routes web requests to it through the default proxy,
 * calls AddLog, and then reads back the one JSON line the stub wrote to compare the report's
 * fields. xUnit builds a new instance for each test, so the constructor and Dispose give every
 * test its own service and file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Garlenia;
using Xunit;

namespace MiriVel.Tests
{
    // One class: the tests set the process-wide proxy that sends logservice.example to the stand-in.
    public class LoggerTests : IDisposable
    {
        private readonly string logFile = Path.GetTempFileName();
        private readonly HttpListener service;

        public LoggerTests()
        {
            int port = FreePort();
            service = LogService.Program.Start($"http://*:{port}/", logFile);
            WebRequest.DefaultWebProxy = new WebProxy($"http://127.0.0.1:{port}/");
        }

        public void Dispose()
        {
            service.Close();
            // Closing the listener makes the stub's pending GetContextAsync throw, which ends its
            // accept loop before the file it appends to is deleted.
            File.Delete(logFile);
        }

        /// <summary>
        /// Port 0 lets the system choose an unused loopback port, and stopping the probe releases
        /// that port so the service can bind it.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 100 ms for up to 50 tries, about 5 seconds, until the stub has written
        /// something, because some tests do not await AddLog. Single then demands exactly one line,
        /// so a test that logs twice fails here.
        /// </summary>
        private async Task<JsonNode> LoggedReport()
        {
            for (int i = 0; i < 50 && new FileInfo(logFile).Length == 0; i++)
                await Task.Delay(100);
            return JsonNode.Parse(File.ReadLines(logFile).Single());
        }

        [Fact]
        public async Task PostsTheReportAndReturnsTheServiceAnswer()
        {
            string answer = await Logger.AddLog("Bağlantı koptu", "at Main()", "inner", "at Inner()", "güncelleme");

            // The stub answers with the line count of its log file in JSON quotes. The temp file
            // starts empty, so the first report gives 1, and AddLog is expected to hand it back
            // without the quotes.
            Assert.Equal("1", answer);
            var report = await LoggedReport();
            Assert.Equal("Bağlantı koptu", (string)report["eMsg"]);
            Assert.Equal("at Main()", (string)report["eStck"]);
            Assert.Equal("inner", (string)report["iMsg"]);
            Assert.Equal("at Inner()", (string)report["iStck"]);
            Assert.Equal("güncelleme", (string)report["Extra"]);
            // AppID is not passed by the caller, so this pins the value Logger puts in by itself.
            Assert.Equal(22, (int)report["AppID"]);
            // The pattern expects two two-digit fields, a four-digit year and an hh:mm:ss time,
            // separated by dashes and a space.
            Assert.Matches(@"^\d\d-\d\d-\d{4} \d\d:\d\d:\d\d$", (string)report["Date"]);
        }

        [Fact]
        public async Task ReportsAnExceptionWithItsInnerOne()
        {
            // The returned task is left unawaited, and LoggedReport waits on the log file instead.
            Logger.AddLog(new Exception("a", new Exception("b")));

            var report = await LoggedReport();
            Assert.Equal("NOEXTRA", (string)report["Extra"]);
            Assert.Equal("a", (string)report["eMsg"]);
            Assert.Equal("b", (string)report["iMsg"]);
        }

        [Fact]
        public async Task ReportsAnExceptionWithoutInnerOne()
        {
            Logger.AddLog(new Exception("a"));

            var report = await LoggedReport();
            // With no inner exception, both inner fields are expected to hold NOINNER rather than
            // be null or missing.
            Assert.Equal("NOINNER", (string)report["iMsg"]);
            Assert.Equal("NOINNER", (string)report["iStck"]);
        }

        [Fact]
        public async Task ReturnsEmptyWhenTheServiceCannotBeReached()
        {
            // Points the proxy at a port that was just released and has nothing listening, so the
            // request fails and AddLog must return an empty string instead of throwing.
            WebRequest.DefaultWebProxy = new WebProxy($"http://127.0.0.1:{FreePort()}/");

            Assert.Equal("", await Logger.AddLog("a", "b", "c", "d", "e"));
        }
    }
}
