/*
 * Tests the pipette controller against a PipetteStandIn pump on loopback, both directly and
 * through ToolTcpProxy. InterfaceFake answers any interface call in a fixed order: a handler
 * registered under the member's name, then stored property values, then stored event delegates,
 * and otherwise a default value or a completed task. ToolRig builds a real robot from RobotFactory
 * on two such fakes. The robot provider fake records digital outputs in a dictionary. The physical
 * fake is handed the robot only after the robot holds its tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Microcontroller;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Robots;
using BioAssemblyBot.Core.Pipette.TriContinent.Premier;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Tools.Pipette;
using DeviceStandIns;
using Xunit;

namespace BioAssemblyBot.Core.Tests.Tools
{
    /// <summary>An interface answered from handlers by member name; properties keep what is set, events what is added.</summary>
    public sealed class InterfaceFake<T> : RealProxy where T : class
    {
        /// <summary>
        /// Handlers are matched by member name alone, so every overload of a method shares one
        /// handler. Accessor names such as get_X or add_X can be overridden here too. Each handler
        /// receives the call's argument array, and its return value becomes the call's result.
        /// </summary>
        public readonly Dictionary<string, Func<object[], object>> On = new Dictionary<string, Func<object[], object>>();
        /// <summary>
        /// Keyed by the property name without its get_/set_ prefix. A getter for a name never set
        /// falls through to the default-value branches in Invoke.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        /// <summary>
        /// Holds one combined delegate per event name. Delegate.Remove can leave null here once the
        /// last handler is gone.
        /// </summary>
        private readonly Dictionary<string, Delegate> _events = new Dictionary<string, Delegate>();

        public InterfaceFake() : base(typeof(T)) { }

        public T Object => (T)GetTransparentProxy();

        public InterfaceFake<T> Set(string property, object value) { _values[property] = value; return this; }

        /// <summary>
        /// Does nothing when no handler was ever added or all were removed. DynamicInvoke passes
        /// exactly (sender, e), so handlers must take those two parameters.
        /// </summary>
        public void Raise(string name, object sender, EventArgs e) { if (_events.TryGetValue(name, out var d)) d?.DynamicInvoke(sender, e); }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var name = call.MethodName;
            // The return type is only used by the fallback branches below, to build a default
            // result.
            var type = ((MethodInfo)call.MethodBase).ReturnType;
            object result = null;
            // The branch order sets precedence: a handler wins even over a stored property value.
            // Example: an unset bool property returns false, Task returns an already completed
            // task, and Task<bool> returns Task.FromResult(false), built by reflection.
            if (On.TryGetValue(name, out var handler)) result = handler(call.Args);
            else if (name.StartsWith("set_")) _values[name.Substring(4)] = call.Args[0];
            else if (name.StartsWith("get_") && _values.TryGetValue(name.Substring(4), out var value)) result = value;
            else if (name.StartsWith("add_")) _events[name.Substring(4)] = Delegate.Combine(_events.TryGetValue(name.Substring(4), out var d) ? d : null, (Delegate)call.Args[0]);
            else if (name.StartsWith("remove_")) _events[name.Substring(7)] = Delegate.Remove(_events.TryGetValue(name.Substring(7), out var d) ? d : null, (Delegate)call.Args[0]);
            else if (type == typeof(Task)) result = Task.CompletedTask;
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
                result = typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, new[] { Default(type.GetGenericArguments()[0]) });
            else result = Default(type);
            // No out or ref values are returned (null, 0), so members with out parameters can only
            // report through their return value.
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }

        /// <summary>
        /// System.Void is a value type in reflection, so it is excluded explicitly and yields null
        /// instead of an instance.
        /// </summary>
        private static object Default(Type t) => t.IsValueType && t != typeof(void) ? Activator.CreateInstance(t) : null;
    }

    /// <summary>A robot (the Epson C4 model) holding a tool, on a fake robot provider and physical model.</summary>
    public sealed class ToolRig
    {
        public readonly InterfaceFake<IRobotProvider> Provider = new InterfaceFake<IRobotProvider>();
        public readonly InterfaceFake<IPhysicalProvider> Physical = new InterfaceFake<IPhysicalProvider>();
        /// <summary>
        /// Output number to state. All three setter handlers write here and GetDigitalOutput reads
        /// it, answering false for numbers never set.
        /// </summary>
        public readonly Dictionary<int, bool> Outputs = new Dictionary<int, bool>();

        public ToolRig(ToolType toolType)
        {
            Provider.Set("IsConnected", true);
            Provider.On["SetDigitalOutput"] = a => { Outputs[(int)a[0]] = (bool)a[1]; return true; };
            Provider.On["SetOutputAsync"] = a => { Outputs[(int)a[0]] = (bool)a[1]; return Task.FromResult(true); };
            // The retry variant shares the plain handler, so it always succeeds on its first try.
            Provider.On["SetDigitalOutputRetryAsync"] = Provider.On["SetOutputAsync"];
            Provider.On["GetDigitalOutput"] = a => Outputs.TryGetValue((int)a[0], out var on) && on;
            // Set returns the fake, so calls chain. Model series and an empty tool list are in
            // place before RobotFactory reads the physical provider.
            Physical.Set("ModelSeries", ModelSeries.SeriesQuaviDexLinkLayoutA).Set("Tools", new List<Tool>());
            var robot = RobotFactory.CreateRobot(Physical.Object, Provider.Object, RobotType.C4, RobotControllerType.RC700Background, null, null,
                null, null, null, null, null, null, false, default, null, new CalibrationValues());
            robot.AddTool(new Tool(Physical.Object, toolType, Guid.NewGuid()));
            // Stored only after AddTool, so later reads of the physical fake's Robot property get
            // a robot already holding the tool.
            Physical.Set("Robot", robot);
        }

        public Robot Robot => Provider.Object.Robot;

        /// <summary>Tells the dispensers and the proxy that the robot's tool was identified.</summary>
        public void ToolChanged() => Physical.Raise("RobotToolChanged", null, new RobotToolIdentifiedEventArgs(Robot, null));
    }

    public class PipetteTests
    {
        /// <summary>
        /// Every test builds the pipette with the same calibration, so volumes convert at 0.025 per
        /// microstep. The port decides whether it talks to the pump directly or to the proxy.
        /// </summary>
        private static PipetteTriContinentPremierController Pipette(int port, IRobotProvider robot) =>
            new PipetteTriContinentPremierController(new PipetteCalibration { EnablePressureStreaming = true, VolumePerStepIncrement = 0.025 }, robot, port);

        [Fact]
        public async Task AspirateAndDispenseMoveThePlungerByTheVolume()
        {
            // Port 0 lets the operating system choose a free port; the tests read it back through
            // pump.Port.
            using (var pump = new PipetteStandIn(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var pipette = Pipette(pump.Port, new InterfaceFake<IRobotProvider>().Object);
                Assert.False((await pipette.InitializeAndHomePipetteAsync()).IsError);

                // 1000 uL tip / 0.025 uL per step: 40000 microsteps per mL.
                await pipette.SetPipettingRateAsync(2);
                await pipette.RetryPipetteAspirateAsync(2, 0.1);
                // 0.1 mL × 40000 = 4000 microsteps from the homed position.
                Assert.Equal(4000, await pipette.GetPipettePositionAsync());
                await pipette.RetryPipetteDispenseAsync(2, 0.04, default);
                // Dispensing 0.04 mL moves back 1600 microsteps: 4000 − 1600 = 2400.
                Assert.Equal(2400, await pipette.GetPipettePositionAsync());
            }
        }

        [Fact]
        public async Task PumpErrorsAndTheRobotsEmergencyStopAreRaised()
        {
            using (var pump = new PipetteStandIn(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var robot = new InterfaceFake<IRobotProvider>();
                var pipette = Pipette(pump.Port, robot.Object);
                // The test expects the eject to fail as a plain Exception whose message names
                // PipetteErrorCode.TipEjectError.
                var error = await Assert.ThrowsAsync<Exception>(() => pipette.DetachTip());
                Assert.Contains(PipetteErrorCode.TipEjectError.ToString(), error.Message);

                // From here on the robot fake's IsEmergencyStopped getter answers true. The idle
                // wait is expected to cancel, and a new initialise to fail with an IOException.
                robot.Set("IsEmergencyStopped", true);
                await Assert.ThrowsAsync<OperationCanceledException>(() => pipette.WaitForPipetteIdleAsync());
                await Assert.ThrowsAsync<System.IO.IOException>(() => pipette.InitializeAndHomePipetteAsync());
            }
        }

        [Fact]
        public async Task TheToolProxyCarriesPipetteCommandsBothWays()
        {
            using (var pump = new PipetteStandIn(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Finds a free port: bind to port 0, read the port, and release it so ToolTcpProxy
                // can listen there.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var listenPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                // The proxy forwards to the pump; the port is given as a string.
                var calibration = new ToolTcpProxyCalibration { IsEnabled = true, SourceType = ToolProxySourceType.Tcp, ProxiedHost = "127.0.0.1", ProxiedPort = pump.Port.ToString() };
                calibration.ProxiedTools.Add(new TcpProxyTool { ToolType = ToolType.AmbientPipette, ListenPort = listenPort });
                var rig = new ToolRig(ToolType.AmbientPipette);
                // No reference is kept. The proxy works off the rig's physical fake, whose
                // RobotToolChanged event it can subscribe to.
                new ToolTcpProxy(calibration, new InterfaceFake<IMicrocontroller>().Object, rig.Physical.Object);
                // The proxy reads the robot's tool (half a second) before it listens.
                for (int i = 0; i < 100 && !System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == listenPort); i++)
                    await Task.Delay(100);

                // The pipette now connects to the proxy's listening port, not the pump's.
                var pipette = Pipette(listenPort, rig.Provider.Object);
                Assert.False((await pipette.InitializeAndHomePipetteAsync()).IsError);
                await pipette.SetPipettingRateAsync(2);
                await pipette.RetryPipetteAspirateAsync(2, 0.05);
                // 0.05 mL × 40000 = 2000 microsteps.
                Assert.Equal(2000, await pipette.GetPipettePositionAsync());
            }
        }
    }
}
