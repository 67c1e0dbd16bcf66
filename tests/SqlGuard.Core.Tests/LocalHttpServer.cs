/*
 * Runs a throwaway HTTP endpoint for the rating sender tests: the constructor starts listening on
 * a free loopback port, and a background loop serves requests until disposal stops the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SqlGuard.Core.Tests
{
    /// <summary>
    /// An HTTP listener on 127.0.0.1 that answers every request with one status and body and keeps
    /// the last request body.
    /// </summary>
    internal sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Task _loop;

        public LocalHttpServer(int status, string body)
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _loop = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // Stopping the listener makes GetContextAsync throw, which ends the loop.
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        LastRequestBody = await reader.ReadToEndAsync();
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }
        public string LastRequestBody { get; private set; }

        public static int FreePort()
        {
            // Binding to port 0 lets the OS pick an unused port, which is read back and released.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            _listener.Stop();
            _listener.Close();
            // Waits at most five seconds for the loop to exit.
            _loop.Wait(TimeSpan.FromSeconds(5));
        }
    }
}
