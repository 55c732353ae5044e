// Stand-in for the robot's pick-and-place path server (a server of another program), as called by part 009's
// PickAndPlaceClient. A Grpc.Core server of pickandplace.PickAndPlaceManager on 127.0.0.1 that keeps the paths
// in part 009's own in-memory store (PickAndPlaceClientInMemory) and answers every call from it: GetPaths
// streams the full list, then the full list again after each change, until the caller ends the call; a call
// the store refuses ends with the store's status code and message.
using System;
using System.Linq;
using System.Threading.Tasks;
using CALBETOR.PickAndPlace;
using Grpc.Core;

namespace PickAndPlaceServer
{
    public sealed class PathServer : PickAndPlaceManager.PickAndPlaceManagerBase
    {
        private readonly PickAndPlaceClientInMemory _paths = new PickAndPlaceClientInMemory();
        private readonly Server _server;

        /// <param name="port">Port on 127.0.0.1; 0 takes a free one (see <see cref="Port"/>).</param>
        public PathServer(int port)
        {
            _server = new Server
            {
                Services = { PickAndPlaceManager.BindService(this) },
                Ports = { new ServerPort("127.0.0.1", port, ServerCredentials.Insecure) }
            };
        }

        public int Port => _server.Ports.First().BoundPort;

        public void Start() => _server.Start();

        public Task StopAsync() => _server.ShutdownAsync();

        public override async Task GetPaths(PathsRequest request, IServerStreamWriter<PathsResponse> responseStream, ServerCallContext context)
        {
            var paths = _paths.GetPaths(request);
            // MoveNext returns false once the caller cancels or ends the call.
            while (await paths.ResponseStream.MoveNext(context.CancellationToken))
            {
                await responseStream.WriteAsync(paths.ResponseStream.Current);
            }
        }

        public override Task<AddPathResponse> AddPath(AddPathRequest request, ServerCallContext context) => Answer(_paths.AddPathAsync(request));

        public override Task<UpdatePathResponse> UpdatePath(UpdatePathRequest request, ServerCallContext context) => Answer(_paths.UpdatePathAsync(request));

        public override Task<RemovePathResponse> RemovePath(RemovePathRequest request, ServerCallContext context) => Answer(_paths.RemovePathAsync(request));

        public override Task<RenamePathResponse> RenamePath(RenamePathRequest request, ServerCallContext context) => Answer(_paths.RenamePathAsync(request));

        private static async Task<T> Answer<T>(AsyncUnaryCall<T> call)
        {
            try
            {
                return await call.ResponseAsync;
            }
            catch (Exception)
            {
                throw new RpcException(call.GetStatus());
            }
        }
    }
}
