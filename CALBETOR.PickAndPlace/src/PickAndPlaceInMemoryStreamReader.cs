/*
 * Feeds PathsResponse messages to a gRPC stream consumer from memory: AddResponse queues a clone
 * in a BufferBlock, and MoveNext awaits the next queued message, makes it current and returns
 * true. Any exception while waiting, including cancellation through the token, is logged and turns
 * into false, which ends the stream for the reader. Current returns a new clone on each read, or
 * null before the first successful MoveNext.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Grpc.Core;
using log4net;

namespace CALBETOR.PickAndPlace
{
    public class PickAndPlaceInMemoryStreamReader : IAsyncStreamReader<PathsResponse>
    {
        private PathsResponse _current;
        private readonly ILog _log = LogManager.GetLogger(typeof(PickAndPlaceInMemoryStreamReader));
        private readonly BufferBlock<PathsResponse> _responses = new BufferBlock<PathsResponse>();

        public PickAndPlaceInMemoryStreamReader()
        {
        }

        public void AddResponse(PathsResponse response)
        {
            _log.Info("PathsResponse received");
            _responses.Post(response.Clone());
        }

        public async Task<bool> MoveNext(CancellationToken cancellationToken)
        {
            try
            {
                _log.Info("Waiting for PathsResponse");
                var response = await _responses.ReceiveAsync(cancellationToken);
                _log.Info("Received PathsResponse");
                _current = response;
                return true;
            }
            catch (System.Exception ex)
            {
                _log.Error("Exception received while receiving PathsResponse", ex);
            }

            return false;
        }

        public PathsResponse Current
        {
            get
            {
                _log.Info("Getting current PathsResponse");
                return _current?.Clone();
            }
        }
    }
}
