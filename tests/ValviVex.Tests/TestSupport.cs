/*
 * Shared test plumbing. It turns off parallel runs because the tests change process-wide
 * environment variables, gives each run a throwaway home folder through a module initializer,
 * finds free loopback ports, and provides TestServer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared here so the compiler recognizes module initializers on a framework whose libraries
    /// do not define this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace ValviVex.Tests
{
    static class TestProfile
    {
        // Mono takes ApplicationData and LocalApplicationData from these: no test touches the real profile.
        [ModuleInitializer]
        internal static void Use()
        {
            // A new GUID each run means every run starts with no key files and no saved state.
            string home = Path.Combine(Path.GetTempPath(), "valvivex-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        }

        public static string FreeUrl()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the operating system pick an unused port, which is read back before the
            // probe stops.
            probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            return "http://127.0.0.1:" + port + "/";
        }
    }

    // An HttpListener on 127.0.0.1 that answers every request with Status and Body, and keeps what it was sent.
    sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public string Url { get; } = TestProfile.FreeUrl();
        public int Status { get; set; } = 200;
        public string Body { get; set; } = "{}";
        public List<string> Requests { get; } = new List<string>();

        public TestServer()
        {
            _listener.Prefixes.Add(Url); _listener.Start();
            // Serves requests one at a time in the background until Dispose closes the listener,
            // which makes GetContextAsync throw and ends the loop.
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        Requests.Add(context.Request.Url.PathAndQuery + "\n" + reader.ReadToEnd());
                    // Status and Body are read for each request, so a test can change them between
                    // calls.
                    byte[] data = Encoding.UTF8.GetBytes(Body);
                    context.Response.StatusCode = Status; context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.OutputStream.Write(data, 0, data.Length); context.Response.Close();
                }
            });
        }

        public void Dispose() { _listener.Close(); }
    }
}
