// Stand-in plumbing (not a service itself): an HttpListener on 127.0.0.1 that hands each request to the
// stand-in's Handle and writes the status and text it returns. Port 0 takes a free port.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ServiceStandIns
{
    public abstract class HttpStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        protected readonly object Sync = new object();

        protected HttpStandIn(int port)
        {
            Port = port != 0 ? port : FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            }
            catch (Exception)
            {
                // listener stopped
            }
        }

        private void Serve(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            int status;
            string contentType = "application/json";
            string reply;
            try
            {
                reply = Handle(context.Request, body, out status, ref contentType);
            }
            catch (Exception e)
            {
                status = 500;
                reply = e.Message;
            }
            var bytes = Encoding.UTF8.GetBytes(reply ?? string.Empty);
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // the listener already answered (e.g. 411 for a POST without a length) or the client went away
            }
        }

        protected abstract string Handle(HttpListenerRequest request, string body, out int status, ref string contentType);

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
