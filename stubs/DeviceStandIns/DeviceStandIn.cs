// Stand-in plumbing (not a device itself): a TCP listener on the given endpoint that hands each client
// connection to the device stand-in's Serve, plus SimAxis, a motor axis that moves toward its target at a speed.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIns
{
    public abstract class DeviceStandIn : IDisposable
    {
        private readonly TcpListener _listener;
        protected readonly object Sync = new object();

        protected DeviceStandIn(IPEndPoint endPoint)
        {
            _listener = new TcpListener(endPoint);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        using (client)
                        {
                            try { Serve(client.GetStream()); }
                            catch (IOException) { }
                            catch (ObjectDisposedException) { }
                        }
                    }) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        protected abstract void Serve(NetworkStream stream);

        /// <summary>Reads up to the terminator (dropped); null when the client has closed.</summary>
        protected static string ReadLine(Stream stream, char terminator)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == terminator) return line.ToString();
                line.Append((char)b);
            }
            return null;
        }

        protected static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose() => _listener.Stop();
    }

    /// <summary>One motor axis: moves from where it is toward its target at Speed units/s (0 = at once).</summary>
    public sealed class SimAxis
    {
        private long _from, _to;
        private double _speed;
        private DateTime _start = DateTime.UtcNow;

        public double Speed { get; set; }

        public long Target => _to;

        public long Position
        {
            get
            {
                if (_speed <= 0) return _to;
                var done = (long)(_speed * (DateTime.UtcNow - _start).TotalSeconds);
                return Math.Abs(_to - _from) <= done ? _to : _from + Math.Sign(_to - _from) * done;
            }
        }

        public bool Busy => Position != _to;

        public void MoveTo(long target, double? speed = null)
        {
            _from = Position;
            _to = target;
            _speed = speed ?? Speed;
            _start = DateTime.UtcNow;
        }

        /// <summary>Sets the position without moving (a reset of the counter).</summary>
        public void SetPosition(long position)
        {
            _from = _to = position;
        }

        public void Stop() => SetPosition(Position);
    }
}
