/*
 * Splits and builds "host:port" address strings.
 */
using System;

namespace BioAssemblyBot.Core.Converters
{
    public static class ServiceAddress
    {
        /// <summary>
        /// On every failure host is null and port -1. "localhost:8080" gives host "localhost" and
        /// port 8080. "::1:80", ":80" and "host:0" are rejected.
        /// </summary>
        public static bool TryParse(string address, out string host, out int port)
        {
            host = null;
            port = -1;
            if (string.IsNullOrWhiteSpace(address))
            {
                return false;
            }
            // Expecting at least one : which separates the port from the IP address
            if (address.IndexOf(':') < 0)
            {
                return false;
            }
            string[] parts = address.Split(':');
            if (parts.Length != 2)
            {
                return false; // Expecting exactly 2 parts, "port" and "host".
            }
            if (!int.TryParse(parts[1], out port))
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(parts[0]))
            {
                return false;
            }
            if (port <= 0)
            {
                return false;
            }
            host = parts[0];
            return true;
        }

        /// <summary>
        /// No checks are made; ToString("a", 5) gives "a:5", which TryParse accepts back.
        /// </summary>
        public static string ToString(string host, int port)
        {
            return $"{host}:{port}";
        }
    }
}
