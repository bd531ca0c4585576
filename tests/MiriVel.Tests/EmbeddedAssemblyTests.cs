/*
 * Loads two DLLs from embedded resources through EmbeddedAssembly, looks each one up with Get by
 * its full assembly name and checks that a known type resolves in it, then checks that loading a
 * resource name that is not embedded throws an Exception whose message ends with a fixed sentence.
 */
using System;
using MiriVel;
using Xunit;

namespace MiriVel.Tests
{
    public class EmbeddedAssemblyTests
    {
        [Fact]
        public void LoadsTheEmbeddedLibrariesAppStartsWith()
        {
            EmbeddedAssembly.Load("MiriVel.Resources.FluentFTP.dll", "FluentFTP.dll");
            EmbeddedAssembly.Load("MiriVel.Resources.Newtonsoft.Json.dll", "Newtonsoft.Json.dll");

            var ftp = EmbeddedAssembly.Get("FluentFTP, Version=55.1.0.0, Culture=neutral, PublicKeyToken=f4af092b1d8df44f");
            var json = EmbeddedAssembly.Get("Newtonsoft.Json, Version=13.0.0.0, Culture=neutral, PublicKeyToken=30ad4fe6b2a6aeed");
            Assert.NotNull(ftp.GetType("FluentFTP.AsyncFtpClient"));
            Assert.NotNull(json.GetType("Newtonsoft.Json.Linq.JObject"));

            // Assert.Throws requires exactly Exception, so a derived type such as
            // FileNotFoundException would fail this test.
            var ex = Assert.Throws<Exception>(() => EmbeddedAssembly.Load("MiriVel.Resources.Missing.dll", "Missing.dll"));
            Assert.EndsWith("is not found in Embedded Resources.", ex.Message);
        }
    }
}
