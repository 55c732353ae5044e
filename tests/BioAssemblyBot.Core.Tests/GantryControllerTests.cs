/*
 * Tests GantryControllerClient against a GantryStandIn that serves named shuttle bays. The robot
 * and physical providers are Fake<T> proxies. Fake<T> is a RealProxy that answers property getters
 * and methods from a name-keyed dictionary, accepts event subscriptions, and throws
 * NotSupportedException for anything else. The imager and incubator tests reuse it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using ServiceStandIns;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>Gantry shuttle move (reset, home, move, task tracking) and its checks against the gantry stand-in.</summary>
    public sealed class GantryControllerTests : IDisposable
    {
        private readonly GantryStandIn _gantry = new GantryStandIn(0, new[] { "shuttle_bay_6" }, TimeSpan.FromMilliseconds(300));

        public void Dispose() => _gantry.Dispose();

        [Fact]
        public async Task ShuttleMovesAfterResetAndHomeAndUnknownBayIsRefused()
        {
            var robot = new Fake<IRobotProvider>(new Dictionary<string, object> { ["Robot"] = new Robot() }).Object;
            // An empty Gantry zone list gives the client no zones to check the robot against.
            var physical = new Fake<IPhysicalProvider>(new Dictionary<string, object> { ["Gantry"] = new List<BehaviorBound>() }).Object;
            var client = new GantryControllerClient(Guid.NewGuid().ToString(), "127.0.0.1", _gantry.Port.ToString(), robot, physical)
            {
                ShuttleMovementTimeoutSeconds = 20,
            };
            Assert.Equal("shuttle_bay_6", Assert.Single(client.Gantries).Name);
            Assert.True(client.CanMoveGantryShuttleBay("shuttle_bay_6"));

            // The move returns true only once the gantry reports EXTENDED, and the state
            // afterwards is IDLE.
            Assert.True(await client.MoveGantryShuttleBay("shuttle_bay_6", IngressEgressPosition.EXTENDED));
            Assert.Equal("EXTENDED", _gantry.Position);
            Assert.Equal("IDLE", await client.GetGantryState("shuttle_bay_6"));

            Assert.False(client.CanMoveGantryShuttleBay("shuttle_bay_1"));
            // An unknown bay gives false from both the check and the move, not an exception.
            Assert.False(await client.MoveGantryShuttleBay("shuttle_bay_1", IngressEgressPosition.RETRACTED));
        }

        [Fact]
        public async Task StateIsReadForTheBayAsked()
        {
            // This second gantry is never reset by a move, so its state is still ERROR_STOP.
            using (var gantry = new GantryStandIn(0, new[] { "shuttle_bay_1" }, TimeSpan.FromMilliseconds(300)))
            {
                var robot = new Fake<IRobotProvider>(new Dictionary<string, object> { ["Robot"] = new Robot() }).Object;
                var physical = new Fake<IPhysicalProvider>(new Dictionary<string, object> { ["Gantry"] = new List<BehaviorBound>() }).Object;
                var client = new GantryControllerClient(Guid.NewGuid().ToString(), "127.0.0.1", gantry.Port.ToString(), robot, physical);
                Assert.Equal("ERROR_STOP", await client.GetGantryState("shuttle_bay_1")); // not yet reset
            }
        }
    }

    /// <summary>Interface fake answering the named members; events are accepted, everything else throws.</summary>
    internal sealed class Fake<T> : RealProxy
    {
        private readonly Dictionary<string, object> _answers;

        /// <summary>
        /// RealProxy builds a transparent proxy of T, which here is always an interface.
        /// </summary>
        public Fake(Dictionary<string, object> answers) : base(typeof(T)) => _answers = answers;

        public T Object => (T)GetTransparentProxy();

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            // Property getters are looked up without their prefix. For example, get_Position is
            // answered by the "Position" entry.
            string name = call.MethodName.StartsWith("get_") ? call.MethodName.Substring(4) : call.MethodName;
            if (name.StartsWith("add_") || name.StartsWith("remove_"))
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            if (!_answers.TryGetValue(name, out var value))
                return new ReturnMessage(new NotSupportedException(name), call);
            // Arguments are ignored, so every call to a name returns the same stored object.
            return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
        }
    }
}
