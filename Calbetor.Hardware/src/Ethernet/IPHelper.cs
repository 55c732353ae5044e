/*
 * Turns a "host:port" string into an IPEndPoint. An IP literal is used directly, and a host name
 * is resolved through DNS, taking its first address. Each parse or lookup failure surfaces as
 * NotSupportedException.
 */
using System;
using System.Linq;
using System.Net;

namespace Calbetor.Hardware.Ethernet
{
    public static class IPHelper
    {
        public static IPEndPoint ParseIpEndPoint(string hostAndPort)
        {
            var error = string.Empty;
            int semicolonIdx = hostAndPort.IndexOf(':');
            if (semicolonIdx == -1)
            {
                error =
                    "Unrecognized unique identifier; unique identifier for I/O devices which use Ethernet is \"host:port\", like \"10.253.0.3:200\" or \"controller:200\"";
                throw new NotSupportedException(error);
            }

            // The port text is everything after the colon, so an empty or non-numeric tail such as
            // "host:" or "host:abc" fails here.
            if (!int.TryParse(hostAndPort.Substring(semicolonIdx+1, hostAndPort.Length - semicolonIdx - 1), out int port))
            {
                error = $@"Device unique identifier {hostAndPort} does not appear to contain a correctly formatted port number";
                throw new NotSupportedException(error);
            }

            // need answer to ipAddress or hostname
            var host = hostAndPort.Substring(0, semicolonIdx);

            // see if host is ipaddress.
            if (!IPAddress.TryParse(host, out var address))
            {
                // if it's not an ip address, try resolving hostname
                try
                {
                    // A failed lookup, or an empty address list that makes First throw, falls to
                    // the catch, which records the error instead of returning.
                    return new IPEndPoint(Dns.GetHostEntry(host).AddressList.First(), port);
                }
                catch (Exception)
                {
                    error = $@"Device unique identifier {hostAndPort} does not appear to contain resolvable hostname or correctly formatted IP address";
                }
            }

            // The error is still empty only when the host parsed as an IP literal, because the DNS
            // branch either returns or sets it.
            if (error == string.Empty)
            {
                return new IPEndPoint(address, port);
            }

            throw new NotSupportedException(error);

        }


    }

}
