/*
 * Tests the pick-and-place path store two ways: through a real gRPC server and client on the local
 * machine, and through the in-memory client. Both are checked for add, list, update, rename and
 * remove, and for the NotFound, InvalidArgument and Aborted statuses. GetPaths must push the full
 * list again after every change. A path must also keep every field through a protobuf round trip
 * and print as JSON text.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALBETOR.PickAndPlace;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using PickAndPlaceServer;
using Xunit;

public class PathStoreTests
{
    /// <summary>
    /// Waypoints get sequence indexes in the order given and names made of the path name plus the
    /// index, so tests can build gaps, duplicates or shuffled orders on purpose.
    /// </summary>
    static PickAndPlacePath NewPath(string name, params uint[] sequence)
    {
        var path = new PickAndPlacePath { Name = name };
        path.WayPoints.Add(sequence.Select(i => new PickAndPlaceWayPoint { Name = name + i, SequenceIndex = i, Action = PickAndPlaceAction.Move }));
        return path;
    }

    // Reads the first message of the stream, as part 011's DownloadPathsAsync does.
    static async Task<PickAndPlacePath[]> ListAsync(PickAndPlaceManager.PickAndPlaceManagerClient client)
    {
        // The list arrives as the first message of a server stream. The call is disposed after
        // that message rather than waiting for the stream to end.
        using (var call = client.GetPaths(new PathsRequest()))
        {
            Assert.True(await call.ResponseStream.MoveNext(CancellationToken.None));
            // Sorting by name keeps the test independent of the order the server sends.
            return call.ResponseStream.Current.Paths.OrderBy(p => p.Name).ToArray();
        }
    }

    static async Task OverGrpc(Func<PickAndPlaceManager.PickAndPlaceManagerClient, Task> job)
    {
        // Port 0 lets the operating system pick a free port, which server.Port reports after
        // Start. The finally block stops the server even when the job throws.
        var server = new PathServer(0);
        server.Start();
        try { await job(new PickAndPlaceClient("127.0.0.1", server.Port)); }
        finally { await server.StopAsync(); }
    }

    [Fact]
    public Task PathStoreOverGrpcAddsListsUpdatesRenamesAndRemoves() => OverGrpc(async client =>
    {
        await client.AddPathAsync(new AddPathRequest { Path = NewPath("pick", 0, 1) });
        await client.AddPathAsync(new AddPathRequest { Path = NewPath("place", 0) });
        Assert.Equal(new[] { "pick", "place" }, (await ListAsync(client)).Select(p => p.Name));

        // Update replaces the waypoints of "place" with three shuffled indexes, which the later
        // count of 3 confirms.
        await client.UpdatePathAsync(new UpdatePathRequest { Path = NewPath("place", 1, 0, 2) });
        // Rename answers with the path under its new name.
        Assert.Equal("drop", (await client.RenamePathAsync(new RenamePathRequest { OriginalName = "place", NewName = "drop" })).Path.Name);
        await client.RemovePathAsync(new RemovePathRequest { Name = "pick" });

        var paths = await ListAsync(client);
        Assert.Equal(new[] { "drop" }, paths.Select(p => p.Name));
        Assert.Equal(3, paths[0].WayPoints.Count);
        // The store stamps ModifiedAt, since no path sent here sets it.
        Assert.NotNull(paths[0].ModifiedAt);
    });

    [Fact]
    public Task RenamingAPathThatDoesNotExistIsNotFoundOverGrpc() => OverGrpc(async client =>
    {
        var error = await Assert.ThrowsAsync<RpcException>(() => client.RenamePathAsync(new RenamePathRequest { OriginalName = "missing", NewName = "other" }).ResponseAsync);
        Assert.Equal(StatusCode.NotFound, error.StatusCode);
        // The failure detail names the missing path.
        Assert.Contains("missing not found", error.Status.Detail);
    });

    [Fact]
    public async Task InMemoryStorePushesTheFullListToGetPathsAfterEachChange()
    {
        var store = new PickAndPlaceClientInMemory();
        await store.AddPathAsync(new AddPathRequest { Path = NewPath("pick", 0) });
        // The stream is opened after the first add and its first message already holds that path,
        // so GetPaths starts with the current list instead of waiting for a change.
        var stream = store.GetPaths(new PathsRequest()).ResponseStream;
        // Each call reads exactly one pushed message and reduces it to sorted "name:waypoint
        // count" entries.
        async Task<string[]> Next()
        {
            Assert.True(await stream.MoveNext(CancellationToken.None));
            return stream.Current.Paths.Select(p => p.Name + ":" + p.WayPoints.Count).OrderBy(n => n).ToArray();
        }
        Assert.Equal(new[] { "pick:1" }, await Next());

        await store.AddPathAsync(new AddPathRequest { Path = NewPath("place", 0) });
        // Every change pushes one new message holding the whole list, not just the changed path.
        Assert.Equal(new[] { "pick:1", "place:1" }, await Next());
        await store.UpdatePathAsync(new UpdatePathRequest { Path = NewPath("place", 0, 1) });
        Assert.Equal(new[] { "pick:1", "place:2" }, await Next());
        await store.RenamePathAsync(new RenamePathRequest { OriginalName = "pick", NewName = "lift" });
        Assert.Equal(new[] { "lift:1", "place:2" }, await Next());
        await store.RemovePathAsync(new RemovePathRequest { Name = "place" });
        Assert.Equal(new[] { "lift:1" }, await Next());
    }

    [Fact]
    public async Task WayPointsMustNumberFromZeroWithoutGapsInAnyOrder()
    {
        var store = new PickAndPlaceClientInMemory();
        var gap = store.AddPathAsync(new AddPathRequest { Path = NewPath("gap", 0, 2) });
        await Assert.ThrowsAnyAsync<Exception>(() => gap.ResponseAsync);
        // The status is read from the call object after its response task has failed.
        Assert.Equal(StatusCode.InvalidArgument, gap.GetStatus().StatusCode);

        await store.AddPathAsync(new AddPathRequest { Path = NewPath("shuffled", 2, 0, 1) });
        // "shuffled" was accepted with indexes 2, 0, 1, but the duplicate 1, 1 fails. Note that a
        // bad update reports Aborted, while a bad add reports InvalidArgument.
        var update = store.UpdatePathAsync(new UpdatePathRequest { Path = NewPath("shuffled", 1, 1) });
        await Assert.ThrowsAnyAsync<Exception>(() => update.ResponseAsync);
        Assert.Equal(StatusCode.Aborted, update.GetStatus().StatusCode);
    }

    [Fact]
    public void PathWithWayPointsSurvivesAProtobufRoundTripAndPrints()
    {
        // The first waypoint leaves SequenceIndex at its default of 0.
        var path = new PickAndPlacePath { Name = "pick", Id = "p1", CreatedAt = Timestamp.FromDateTime(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc)), TorqueLimits = { 50, 0, 80 } };
        path.WayPoints.Add(new PickAndPlaceWayPoint { Name = "above", Action = PickAndPlaceAction.Move, ToolSpeed = PickAndPlaceToolSpeed.Custom, ToolX = 1.5, ToolW = -90, ToolArmOrientation = "Right", MicroplateStationName = "station A" });
        path.WayPoints.Add(new PickAndPlaceWayPoint { Name = "grip", SequenceIndex = 1, Action = PickAndPlaceAction.CloseGripper, GripperPosition = 2, MicroplateIdentifier = "" });

        var copy = PickAndPlacePath.Parser.ParseFrom(path.ToByteArray());
        // Protobuf messages compare by value, so this checks every field, including nested
        // waypoints and the repeated torque limits.
        Assert.Equal(path, copy);
        // An empty string set on purpose reads back as empty, while ImagerName, never set, reads
        // back as null.
        Assert.Equal("", copy.WayPoints[1].MicroplateIdentifier);
        Assert.Null(copy.WayPoints[1].ImagerName);

        // ToString gives protobuf's JSON form: camelCase field names, enum values as their
        // upper-case proto names, and the timestamp as UTC text.
        var text = copy.ToString();
        Assert.Contains("\"name\": \"pick\"", text);
        Assert.Contains("\"createdAt\": \"2024-01-02T03:04:05Z\"", text);
        Assert.Contains("\"action\": \"CLOSE_GRIPPER\"", text);
        Assert.Contains("\"microplateStationName\": \"station A\"", text);
    }
}
