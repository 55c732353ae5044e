/*
 * Answers the path-management gRPC client calls in process, keeping paths in a thread-safe
 * dictionary keyed by name instead of sending requests over a channel. Each add, update, remove or
 * rename validates its request and returns an already-completed call object, carrying either the
 * response or a faulted task with a status code. After each successful change, a full snapshot of
 * all paths is pushed to every stream reader handed out by GetPaths. Readers are registered in
 * GetPaths and never unregistered, so each one receives every later snapshot.
 */
using Grpc.Core;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using static CALBETOR.PickAndPlace.PickAndPlaceManager;

namespace CALBETOR.PickAndPlace
{
    /// <summary>
    /// Overrides the generated client's virtual calls, so code written against
    /// PickAndPlaceManagerClient can run against this in-memory store without a server.
    /// </summary>
    public sealed class PickAndPlaceClientInMemory : PickAndPlaceManagerClient
    {
        #region Fields

        private readonly ILog Log = LogManager.GetLogger(typeof(PickAndPlaceClientInMemory));
        /// <summary>
        /// Keyed by path name, and each stored path's Name equals its key; rename keeps this by
        /// setting Name on the copy before adding it under the new key.
        /// </summary>
        private readonly ConcurrentDictionary<string, PickAndPlacePath> Paths = new ConcurrentDictionary<string, PickAndPlacePath>();
        /// <summary>
        /// Filled only by GetPaths and never emptied; every reader in it gets each snapshot pushed
        /// by PushPathsUpdate.
        /// </summary>
        private readonly ConcurrentBag<PickAndPlaceInMemoryStreamReader> PathsStreamers = new ConcurrentBag<PickAndPlaceInMemoryStreamReader>();
        #endregion

        #region Interface and Abstract Implementations
        /// <summary>
        /// Checks run in this order: null request, null path, blank name, null WayPoints, then
        /// sequence validity. The first failure returns InvalidArgument; a name already present
        /// returns Unavailable.
        /// </summary>
        public override AsyncUnaryCall<AddPathResponse> AddPathAsync(AddPathRequest request, CallOptions options)
        {
            if (request is null)
            {
                var exception = new ArgumentException("request may not be null");
                Log.Error(exception.Message);
                // The constructor takes the response task, a headers task, a status getter, a
                // trailers getter and a dispose action. Awaiting this call rethrows the
                // ArgumentException itself, because the task was faulted with it; the
                // InvalidArgument code is visible only through the status getter.
                return new AsyncUnaryCall<AddPathResponse>(Task.FromException<AddPathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.InvalidArgument, exception.Message), () => Metadata.Empty, () => { });
            }
            if (request.Path == null)
            {
                var exception = new ArgumentException("request.Path may not be null");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<AddPathResponse>(Task.FromException<AddPathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.InvalidArgument, exception.Message), () => Metadata.Empty, () => { });
            }
            if (string.IsNullOrWhiteSpace(request.Path.Name))
            {
                var exception = new ArgumentException("request.Path.Name may not be null or white space");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<AddPathResponse>(Task.FromException<AddPathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.InvalidArgument, exception.Message), () => Metadata.Empty, () => { });
            }
            // For this reference-typed field, comparing with default is a null test.
            if (request.Path.WayPoints == default)
            {
                var exception = new ArgumentException("request.Path.WayPoints may not be null");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<AddPathResponse>(Task.FromException<AddPathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.InvalidArgument, exception.Message), () => Metadata.Empty, () => { });
            }
            var (isValidPath, invalidPathReason) = PathIsValid(request.Path);
            if (!isValidPath)
            {
                var exception = new Exception($"{request.Path.Name} is invalid. Reason: {invalidPathReason}");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<AddPathResponse>(Task.FromException<AddPathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.InvalidArgument, exception.Message), () => Metadata.Empty, () => { });
            }

            // Protobuf Clone makes a deep copy, so later changes the caller makes to request.Path
            // do not reach the stored entry.
            var path = request.Path.Clone();
            // Timestamp.FromDateTime accepts only UTC DateTime values, hence ToUniversalTime.
            // CreatedAt and ModifiedAt come from two separate clock reads, so they can differ
            // slightly.
            path.CreatedAt = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(DateTime.Now.ToUniversalTime());
            path.ModifiedAt = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(DateTime.Now.ToUniversalTime());
            // TryAdd is atomic and does not overwrite, so when two adds race under the same name,
            // exactly one succeeds.
            if (!Paths.TryAdd(path.Name, path))
            {
                var exception = new Exception($"{path.Name} already exists");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<AddPathResponse>(Task.FromException<AddPathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.Unavailable, exception.Message), () => Metadata.Empty, () => { });
            }

            Log.Info($"{path.Name} added to path collection");
            // Runs after the dictionary change, so the pushed snapshot already contains the new
            // path.
            PushPathsUpdate();

            // A second clone, so the caller's response object and the stored entry never share
            // instances.
            var addPathSuccessResponse = Task.FromResult<AddPathResponse>(new AddPathResponse { Path = path.Clone() });
            return new AsyncUnaryCall<AddPathResponse>(
                addPathSuccessResponse,
                Task.FromResult(Metadata.Empty), () => Status.DefaultSuccess, () => Metadata.Empty, () => { });
        }

        /// <summary>
        /// Runs the same input checks as add, but existence is tested before sequence validity. A
        /// missing name gives NotFound, and an invalid sequence gives Aborted here rather than
        /// InvalidArgument.
        /// </summary>
        public override AsyncUnaryCall<UpdatePathResponse> UpdatePathAsync(UpdatePathRequest request, CallOptions options)
        {
            if (request is null)
            {
                var exception = new ArgumentException("request may not be null");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<UpdatePathResponse>(Task.FromException<UpdatePathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.InvalidArgument, exception.Message), () => Metadata.Empty, () => { });
            }
            if (request.Path == null)
            {
                var exception = new ArgumentException("request.Path may not be null");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<UpdatePathResponse>(Task.FromException<UpdatePathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.InvalidArgument, exception.Message), () => Metadata.Empty, () => { });
            }
            if (string.IsNullOrWhiteSpace(request.Path.Name))
            {
                var exception = new ArgumentException("request.Path.Name may not be null or white space");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<UpdatePathResponse>(Task.FromException<UpdatePathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.InvalidArgument, exception.Message), () => Metadata.Empty, () => { });
            }
            if (request.Path.WayPoints == default)
            {
                var exception = new ArgumentException("request.Path.WayPoints may not be null");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<UpdatePathResponse>(Task.FromException<UpdatePathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.InvalidArgument, exception.Message), () => Metadata.Empty, () => { });
            }
            if (!Paths.TryGetValue(request.Path.Name, out var existingPath))
            {
                var exception = new Exception($"{request.Path.Name} does not exist");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<UpdatePathResponse>(Task.FromException<UpdatePathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.NotFound, exception.Message), () => Metadata.Empty, () => { });
            }
            var (isValidPath, invalidPathReason) = PathIsValid(request.Path);
            if (!isValidPath)
            {
                var exception = new Exception($"{request.Path.Name} is invalid. Reason: {invalidPathReason}");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<UpdatePathResponse>(Task.FromException<UpdatePathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.Aborted, exception.Message), () => Metadata.Empty, () => { });
            }

            // CreatedAt is kept as the request sent it, not taken from the stored path; only
            // ModifiedAt is reset here.
            var path = request.Path.Clone();
            path.ModifiedAt = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(DateTime.Now.ToUniversalTime());
            // TryUpdate replaces the entry only if it still equals existingPath, using protobuf
            // value equality. If another call changed the entry after the lookup above, this fails
            // and returns Aborted.
            if (!Paths.TryUpdate(path.Name, path, existingPath))
            {
                var exception = new Exception($"{path.Name} not updated");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<UpdatePathResponse>(Task.FromException<UpdatePathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.Aborted, exception.Message), () => Metadata.Empty, () => { });
            }
            Log.Info($"{path.Name} updated in path collection");
            PushPathsUpdate();

            var updatePathSuccessResponse = Task.FromResult<UpdatePathResponse>(new UpdatePathResponse { Path = path.Clone() });
            return new AsyncUnaryCall<UpdatePathResponse>(
                updatePathSuccessResponse,
                Task.FromResult(Metadata.Empty), () => Status.DefaultSuccess, () => Metadata.Empty, () => { });
        }
        /// <summary>
        /// The request and options are not read. Every call creates a new reader and registers it,
        /// so each caller gets its own stream of snapshots.
        /// </summary>
        public override AsyncServerStreamingCall<PathsResponse> GetPaths(PathsRequest request, CallOptions options)
        {
            Log.Info("New client registration for pushed path updates");
            var pathStreamer = new PickAndPlaceInMemoryStreamReader();
            // The first message is the current set of paths, so a new subscriber sees the state
            // before any change. It holds the stored instances, not clones.
            pathStreamer.AddResponse(new PathsResponse { Paths = { Paths.Values } });
            PathsStreamers.Add(pathStreamer);

            return new AsyncServerStreamingCall<PathsResponse>(pathStreamer,
                Task.FromResult(Metadata.Empty), () => Status.DefaultSuccess,
                () => Metadata.Empty, () => { });
        }

        /// <summary>
        /// A blank name gives InvalidArgument; a name not in the dictionary gives NotFound.
        /// </summary>
        public override AsyncUnaryCall<RemovePathResponse> RemovePathAsync(RemovePathRequest request, CallOptions options)
        {
            if (request is null)
            {
                var exception = new ArgumentException("request may not be null");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<RemovePathResponse>(Task.FromException<RemovePathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.InvalidArgument, exception.Message), () => Metadata.Empty, () => { });
            }
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                var exception = new ArgumentException("request.Name may not be null or white space");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<RemovePathResponse>(Task.FromException<RemovePathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.InvalidArgument, exception.Message), () => Metadata.Empty, () => { });
            }

            // The removed path is discarded; only whether a removal happened decides the result.
            if (Paths.TryRemove(request.Name, out _))
            {
                Log.Info($"{request.Name} removed from path collection");
                PushPathsUpdate();
                return new AsyncUnaryCall<RemovePathResponse>(
                    Task.FromResult<RemovePathResponse>(new RemovePathResponse()),
                    Task.FromResult(Metadata.Empty), () => Status.DefaultSuccess, () => Metadata.Empty, () => { });
            }
            else
            {
                var exception = new Exception($"{request.Name} not removed");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<RemovePathResponse>(Task.FromException<RemovePathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.NotFound, exception.Message), () => Metadata.Empty, () => { });
            }
        }

        /// <summary>
        /// A renamed copy is added under the new name first, and only then is the old entry
        /// removed. If NewName already exists, TryAdd fails, Aborted is returned and the original
        /// stays untouched. Because that key already exists, renaming a path to its own name also
        /// ends in Aborted.
        /// </summary>
        public override AsyncUnaryCall<RenamePathResponse> RenamePathAsync(RenamePathRequest request, CallOptions options)
        {
            if (request is null)
            {
                var exception = new ArgumentException("request may not be null");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<RenamePathResponse>(Task.FromException<RenamePathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.InvalidArgument, exception.Message), () => Metadata.Empty, () => { });
            }
            if (string.IsNullOrWhiteSpace(request.OriginalName))
            {
                var exception = new ArgumentException("request.OriginalName may not be null or white space");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<RenamePathResponse>(Task.FromException<RenamePathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.InvalidArgument, exception.Message), () => Metadata.Empty, () => { });
            }
            if (string.IsNullOrWhiteSpace(request.NewName))
            {
                var exception = new ArgumentException("request.NewName may not be null or white space");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<RenamePathResponse>(Task.FromException<RenamePathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.InvalidArgument, exception.Message), () => Metadata.Empty, () => { });
            }

            if (Paths.TryGetValue(request.OriginalName, out var originalPath))
            {
                // A copy is renamed, so the entry under OriginalName is not changed while it is
                // still in the dictionary.
                var path = originalPath.Clone();
                path.ModifiedAt = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(DateTime.Now.ToUniversalTime());
                path.Name = request.NewName;
                if (Paths.TryAdd(request.NewName, path))
                {
                    // If another call removed the old entry in the meantime, only a warning is
                    // logged; the rename still reports success, since the new entry is already
                    // stored.
                    if(!Paths.TryRemove(request.OriginalName, out var _))
                    {
                        Log.Warn($"{request.OriginalName} not removed from path collection");
                    }
                    
                    Log.Info($"{request.OriginalName} renamed {request.NewName} in path collection");
                    PushPathsUpdate();
                    var renamePathSuccessResponse = Task.FromResult<RenamePathResponse>(new RenamePathResponse { Path = path.Clone() });
                    return new AsyncUnaryCall<RenamePathResponse>(
                        renamePathSuccessResponse,
                        Task.FromResult(Metadata.Empty), () => Status.DefaultSuccess, () => Metadata.Empty, () => { });
                }
                else
                {
                    var exception = new Exception($"{request.OriginalName} not renamed");
                    Log.Error(exception.Message);
                    return new AsyncUnaryCall<RenamePathResponse>(Task.FromException<RenamePathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.Aborted, exception.Message), () => Metadata.Empty, () => { });
                }
            }
            else
            {
                var exception = new Exception($"{request.OriginalName} not found");
                Log.Error(exception.Message);
                return new AsyncUnaryCall<RenamePathResponse>(Task.FromException<RenamePathResponse>(exception), Task.FromResult(Metadata.Empty), () => new Status(StatusCode.NotFound, exception.Message), () => Metadata.Empty, () => { });
            }
        }

        #endregion

        /// <summary>
        /// Builds one PathsResponse from the current dictionary values and gives that same instance
        /// to every reader.
        /// </summary>
        private void PushPathsUpdate()
        {
            Log.Info("Pushing path updates to all registered update streamers");
            var pathsResponse = new PathsResponse();
            pathsResponse.Paths.Add(Paths.Values);
            // ToArray iterates over a copy, so a GetPaths call adding a reader at the same time
            // does not disturb the loop.
            foreach (var streamer in PathsStreamers.ToArray())
            {
                streamer.AddResponse(pathsResponse);
            }
        }

        /// <summary>
        /// Returns whether the path is valid and, when it is not, the reason text used in add and
        /// update errors. A path with zero or one waypoint is valid whatever its SequenceIndex, so
        /// a single waypoint with index 5 passes.
        /// </summary>
        private (bool isValid, string invalidPathReason) PathIsValid(PickAndPlacePath path)
        {
            if (path == null)
            {
                return (false, "Path is null");
            }
            if (path.WayPoints == null)
            {
                return (false, "WayPoints are null");
            }
            if (path.WayPoints.Count <= 1)
            {
                return (true, string.Empty);
            }
            // After sorting, the indexes must be exactly 0, 1, 2 and so on. For example, {2, 0, 1}
            // sorts to 0, 1, 2 and passes. {0, 2, 3} fails at 2, where 1 was expected. Duplicates
            // fail too: {0, 0, 1} fails at the second 0, where 1 was expected.
            var sortedWayPoints = path.WayPoints.OrderBy(wp => wp.SequenceIndex).ToArray();
            var sequence = 0;
            foreach (var wayPoint in sortedWayPoints)
            {
                if (wayPoint.SequenceIndex != sequence)
                {
                    // The message names the first waypoint whose index breaks the run, together
                    // with the expected and the actual index.
                    return (false, $"Sequence with {wayPoint.Name} out of order. Expected Sequence: {sequence} got {wayPoint.SequenceIndex}");
                }
                sequence++;
            }
            return (true, string.Empty);
        }

    }
}
