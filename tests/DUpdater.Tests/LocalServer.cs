/*
 * Starts an HttpListener on a free loopback port and accepts requests on a background thread. Each
 * request goes to the thread pool, so a slow or abandoned response does not hold up the next one.
 * Every path under the root prefix gets the same bytes, which lets tests use Url both as an app
 * cast address and as a download. Dispose closes the listener, which makes the waiting GetContext
 * throw and ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lorbenia.Beldebex.DUpdater.Tests
{
    /// <summary>
    /// Serves one file on 127.0.0.1, from the offset of a "Range: bytes=N-" request when one is
    /// sent (416 when N is past its end), and keeps the ranges asked for.
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly byte[] content;

        public string Url { get; }

        public ConcurrentQueue<string> Ranges { get; } = new ConcurrentQueue<string>();

        public LocalServer(byte[] content)
        {
            this.content = content;
            int port = FreePort();
            Url = "http://127.0.0.1:" + port + "/files/setup.exe";
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose; the probe is stopped so the port is released for the
            // caller.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => respond(context));
            }
        }

        private void respond(HttpListenerContext context)
        {
            string range = context.Request.Headers["Range"];
            int from = 0;
            if (range != null)
            {
                Ranges.Enqueue(range);
                // Only the open-ended form is parsed: "bytes=1048576-" gives 1048576.
                from = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                if (from >= content.Length)
                {
                    context.Response.StatusCode = 416;
                    context.Response.Close();
                    return;
                }
                context.Response.StatusCode = 206;
                // For 3145728 bytes from 1048576 this reads "bytes 1048576-3145727/3145728", and
                // 2097152 bytes follow.
                context.Response.AddHeader("Content-Range", "bytes " + from + "-" + (content.Length - 1) + "/" + content.Length);
            }
            try
            {
                // Without a Range header the status stays at its default and the whole content is
                // sent from offset 0.
                context.Response.ContentLength64 = content.Length - from;
                context.Response.OutputStream.Write(content, from, content.Length - from);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client stopped reading: a cancelled download.
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
