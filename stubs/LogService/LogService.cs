// Stand-in for the log service (LogService.svc/AddLog) that Garlenia.Logger posts error reports to.
// Each report's Command is stored as one line of JSON in a log file; the answer is the entry's number.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace LogService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : "http://*:8085/", args.Length > 1 ? args[1] : "logservice.log");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string prefix, string logFile)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Answer(context, logFile);
                }
            });
            return listener;
        }

        private static void Answer(HttpListenerContext context, string logFile)
        {
            int status = 404;
            string answer = "";
            if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath.EndsWith("/LogService.svc/AddLog"))
            {
                status = 400;
                try
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    string command = JsonNode.Parse(body)?["Command"]?.GetValue<string>();
                    if (command != null)
                    {
                        File.AppendAllText(logFile, JsonNode.Parse(command).ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) + Environment.NewLine);
                        answer = "\"" + File.ReadLines(logFile).Count() + "\"";
                        status = 200;
                    }
                }
                catch (Exception)
                {
                    // not a report: 400
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
