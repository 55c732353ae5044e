using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.Tests.Tools;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using SingleCellTool;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// The single-cell tool through SingleCellProvider, with the tool's address in the calibration,
    /// against the tool stand-in on 127.0.0.1; the tool's power signal (GPIO) switches the stand-in.
    /// </summary>
    [Collection("Calibration file")]
    public sealed class SingleCellToolTests : IDisposable
    {
        private readonly ToolServer _tool;
        private readonly InterfaceFake<IGpioManager> _gpio = new InterfaceFake<IGpioManager>();
        private readonly SingleCellProvider _provider;

        public SingleCellToolTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _tool = new ToolServer($"http://127.0.0.1:{port}/");
            _gpio.On["GetDigitalOutput"] = a => (bool?)_tool.Powered;
            _gpio.On["SetDigitalOutput"] = a => { _tool.Powered = (bool)a[1]; return true; };

            CoreCalibrationFile.Ensure();
            var calibration = CalibrationValues.GetWritableLock();
            try
            {
                calibration.SingleCell.ServiceAddress = $"127.0.0.1:{port}/";
                calibration.SingleCell.Timeout = 5000;
                CalibrationValues.CommitWritableLock(calibration);
            }
            finally
            {
                CalibrationValues.ReleaseWritableLock();
            }
            _provider = new SingleCellProvider(new InterfaceFake<IRobotProvider>().Object, _gpio.Object, null);
        }

        /// <summary>
        /// The power-on pings the tool once after its boot wait, with a 500 ms timeout; a first request in this process
        /// takes about that long under Mono (JIT of the HTTP and JSON paths), so one ping to the powered stand-in runs first.
        /// </summary>
        internal static void WarmUp(ToolServer tool, SingleCellProvider provider, CancellationToken ct)
        {
            tool.Powered = true;
            provider.TryPingAsync(ct).Wait();
            tool.Powered = false;
        }

        [Fact]
        public void PowerInitialiseAspirateDispenseMetricsAndPowerOff()
        {
            var ct = CancellationToken.None;
            bool? poweredOn = null, poweredOff = null;
            _provider.PowerOnComplete += (s, on) => poweredOn = on;
            _provider.PowerOffComplete += (s, off) => poweredOff = off;
            // The impedance metrics are played back from the template beside the program.
            File.WriteAllLines(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + "\\unexported_calibration_file.txt", new[] { "150", "x", "260" });

            WarmUp(_tool, _provider, ct);
            // Power on waits the tool's 65 s boot before it pings.
            _provider.InitializeAsync(new InterfaceFake<IPhysicalProvider>().Object, ct).Wait();
            Assert.True(_tool.Powered);
            Assert.True(_provider.PowerState());
            Assert.True(poweredOn);

            _provider.SetInitializationRequest(ct, 2, 100, 300, false, 15f).Wait();
            Assert.Equal(new int?[] { 2, 100, 300 }, new[] { _provider.NumberOfEvents, _provider.LowerEventThreshold, _provider.UpperEventThreshold });

            var start = DateTime.UtcNow;
            var aspirate = _provider.TryAspirateAsync(ct, 2.0, true, start).Result;
            Assert.True(aspirate.HardwareAspiratedSuccessfully, aspirate.HumanReadableError);
            Assert.Equal(4, aspirate.NumEvents);
            Assert.Equal(4, _tool.CellsInTip);

            // A running dispense keeps the tool busy: the aspirate is refused, the idle wait waits it out.
            Assert.True(_provider.TryDispenseAsync(ct, 1.0, 10f).Result);
            var refused = _provider.TryAspirateAsync(ct, 1.0, true, start).Result;
            Assert.False(refused.HardwareAspiratedSuccessfully);
            Assert.Contains("already running", refused.HumanReadableError);
            var idle = Stopwatch.StartNew();
            Assert.True(_provider.TryWaitForIdleAsync(ct).Result);
            Assert.InRange(idle.ElapsedMilliseconds, 300, 3000);

            var dispense = _provider.TryDispenseMaterialAsync(ct, Guid.NewGuid(), 12f, start, false, AspirateOrDispenseLocation.Well, 1, 2, "B2").Result;
            Assert.True(dispense.DispenseSuccess);
            Assert.Equal(new[] { 200, 200 }, dispense.DispenseEventResponse.LatestCellDispenses.Select(e => e.Event.ImpedanceValue));
            // The tip is empty now: the tool pumps until its timeout and the dispense fails as timed out.
            var empty = _provider.TryDispenseMaterialAsync(ct, Guid.NewGuid(), 12f, start, false, AspirateOrDispenseLocation.Well, 2, 2, "B3").Result;
            Assert.False(empty.DispenseSuccess);
            Assert.Equal(DispenseFailureType.SingleCellServiceEndpointTimedOut, empty.DispenseFailureType);

            var pressure = _provider.GetPumpPressureDataAsync(ct, start, false).Result;
            Assert.Contains(pressure.Entries, e => e.Pressure == 12f);
            Assert.Contains(pressure.Entries, e => e.Pressure == -20f);
            var impedance = _provider.GetImpedanceDataAsync(ct, start).Result;
            Assert.Equal(new[] { 150, 260 }, impedance.Entries.Select(e => e.Impedance));
            Assert.True(impedance.Entries[1].TimeStamp > impedance.Entries[0].TimeStamp);

            _provider.PowerOffAsync().Wait();
            Assert.False(_tool.Powered);
            Assert.False(_provider.PowerState());
            Assert.True(poweredOff);
            Assert.False(_provider.TryPingAsync(ct).Result);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PowerOffDuringTheBootCancelsThePowerOn(bool poweredBefore)
        {
            // a tool already powered is switched off, and answers no more, before it is switched on again
            var switched = new List<bool>();
            _gpio.On["SetDigitalOutput"] = a => { switched.Add((bool)a[1]); _tool.Powered = (bool)a[1]; return true; };
            _tool.Powered = poweredBefore;
            bool? poweredOn = null;
            _provider.PowerOnComplete += (s, on) => poweredOn = on;
            var powerOn = _provider.PowerOnAsync(CancellationToken.None);
            SpinWait.SpinUntil(() => switched.Contains(true), 5000);
            _provider.PowerOffAsync().Wait();
            Assert.True(powerOn.Wait(5000));
            Assert.Equal(poweredBefore ? new[] { false, true, false } : new[] { true, false }, switched);
            Assert.False(poweredOn);
            Assert.False(_provider.PowerState());
            Assert.False(_tool.Powered);
        }

        [Fact]
        public void APowerCycleWhoseToolDoesNotComeBackLeavesItUnpowered()
        {
            // the tool answers until it is switched off, and stays silent once switched on again
            _gpio.On["SetDigitalOutput"] = a => { _tool.Powered &= (bool)a[1]; return true; };
            _tool.Powered = true;
            Assert.ThrowsAny<Exception>(() => _provider.PowerOnAsync(CancellationToken.None).GetAwaiter().GetResult());
            Assert.False(_provider.PowerState());
        }

        [Fact]
        public void SimulatedToolNeedsNoService()
        {
            _tool.Dispose();
            _provider.SetHardwareSimulated(true);
            var ct = CancellationToken.None;
            Assert.True(_provider.TryPingAsync(ct).Result);
            var (calibrated, response) = _provider.TryDispenseCalibrateAsync(0.2f, 10f, 20, ct).Result;
            Assert.True(calibrated);
            Assert.NotNull(response);

            _provider.SetHardwareSimulated(false);
            Assert.False(_provider.TryPingAsync(ct).Result);
        }

        public void Dispose()
        {
            _tool.Dispose();
        }
    }
}
