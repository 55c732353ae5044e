using Grpc.Core;
using static CALBETOR.PickAndPlace.PickAndPlaceManager;

namespace CALBETOR.PickAndPlace
{
    /// <summary>
    /// Client of the pick-and-place path server, on an insecure channel to the given host and port.
    /// </summary>
    public sealed class PickAndPlaceClient : PickAndPlaceManagerClient
    {
        public PickAndPlaceClient(string host, int port)
            : base(new Channel(host, port, ChannelCredentials.Insecure))
        {
        }
    }
}
