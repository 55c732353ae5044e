/*
 * Each test gets its own workstation server on a free loopback port, because xUnit builds a new
 * class instance per test; the constructor starts it and Dispose stops it. Tests point the client
 * at its Uri and set BoatState and Tool on the server directly to shape what status returns.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Calbetor.GraphQL.Model.Enumerations;
using Calbetor.Hardware.TissueAssembly.Workstation;
using Calbetor.Hardware.TissueAssembly.Workstation.Models;
using WorkstationServer;
using Xunit;

public class WorkstationClientTests : IDisposable
{
    readonly Workstation _workstation;

    public WorkstationClientTests()
    {
        // Binding to port 0 makes the system choose a free port; the listener is then stopped so
        // the workstation can bind that port itself.
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        int port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        _workstation = new Workstation(port) { BoatState = "Loaded", Tool = "AmbientTissueGripper", TemperatureA = 36.5, TemperatureB = 21.25 };
        _workstation.Start();
    }

    public void Dispose() => _workstation.Dispose();

    [Fact]
    public async Task Boat_is_raised_and_lowered_and_status_follows()
    {
        var client = new TissueAssemblyWorkstationClient(_workstation.Uri);

        var raised = await client.RaiseBoatAsync();
        Assert.Equal(MutationExecutionState.COMPLETED, raised.ExecutionState);
        Assert.False(string.IsNullOrEmpty(raised.MutationId));
        var status = await client.GetStatusAsync();
        Assert.Equal(TissueComponentBoatPosition.RAISED, status.BoatPosition);
        Assert.Equal(TissueComponentBoatState.Loaded, status.BoatState);
        Assert.True(status.IsStoringTool);
        Assert.Equal(TissueAssemblyStorageBayToolType.AmbientTissueGripper, status.StoredToolType);
        Assert.Equal(36.5, status.TemperatureA);
        Assert.Equal(21.25, status.TemperatureB);

        var lowered = await client.LowerBoatAsync();
        Assert.Equal(MutationExecutionState.COMPLETED, lowered.ExecutionState);
        // Each mutation gets its own id, and the boat position in status follows the last command.
        Assert.NotEqual(raised.MutationId, lowered.MutationId);
        Assert.Equal(TissueComponentBoatPosition.LOWERED, (await client.GetStatusAsync()).BoatPosition);
    }

    [Fact]
    public async Task Non_success_server_status_is_raised_to_the_caller()
    {
        // A path the server does not serve makes the client throw HttpRequestException instead of
        // returning a result.
        var client = new TissueAssemblyWorkstationClient(new Uri(_workstation.Uri, "/no-such-endpoint"));

        await Assert.ThrowsAsync<HttpRequestException>(() => client.RaiseBoatAsync());
    }

    [Fact]
    public async Task Status_reads_an_empty_bay_as_unknown_tool_and_rejects_an_unknown_state()
    {
        var client = new TissueAssemblyWorkstationClient(_workstation.Uri);
        // With no tool in the bay, status reports no stored tool and tool type UNKNOWN.
        _workstation.Tool = null;
        var status = await client.GetStatusAsync();
        Assert.False(status.IsStoringTool);
        Assert.Equal(TissueAssemblyStorageBayToolType.UNKNOWN, status.StoredToolType);

        // The state text IDLE makes reading the status throw KeyNotFoundException.
        _workstation.BoatState = "IDLE";
        await Assert.ThrowsAsync<KeyNotFoundException>(() => client.GetStatusAsync());
    }
}
