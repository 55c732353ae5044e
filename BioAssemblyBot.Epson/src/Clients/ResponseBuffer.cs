using System;
using System.Net.Sockets;
using System.Text;

namespace BioAssemblyBot.Epson.Clients
{
    /// <summary>
    /// Accumulates bytes from a stream in a fixed 1024-byte buffer and hands them out one
    /// line-feed-terminated ASCII line at a time.
    /// </summary>
    public class ResponseBuffer
    {
        private int _length;

        private readonly byte[] _buffer = new byte[1024];

        public void ReadFrom(NetworkStream stream)
        {
            // When the buffer is full and holds no line feed, nothing more is read, so GetLine
            // keeps returning null until Clear is called.
            if (_length == _buffer.Length)
                return;

            _length += stream.Read(_buffer, _length, _buffer.Length - _length);
        }

        /// <summary>
        /// Takes the first complete line out of the buffer without its CR LF, or returns null if there is none yet.
        /// </summary>
        public string GetLine()
        {
            var lineEnd = Array.IndexOf(_buffer, (byte)10, 0, _length);
            if (lineEnd < 0)
                return null;

            var lineLength = lineEnd + 1;
            var line = Encoding.ASCII.GetString(_buffer, 0, lineLength).TrimEnd('\r', '\n');

            // The bytes after the line are shifted to the front so the next call finds the
            // following line at offset zero.
            var remaining = _length - lineLength;
            Array.Copy(_buffer, lineLength, _buffer, 0, remaining);
            _length = remaining;

            return line;
        }

        public void Clear()
        {
            _length = 0;
        }
    }
}
