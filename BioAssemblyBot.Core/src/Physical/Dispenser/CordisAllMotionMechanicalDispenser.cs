/*
 * Combines a Clippard Cordis dispenser and an AllMotion mechanical dispenser behind one
 * IDispenserProvider, and picks which one serves each call from the tool type the robot currently
 * reports. Every routed property and method reads that tool type again on each access, so routing
 * follows tool changes without storing any choice. The only stored state is the provider captured
 * by StartCommunicationThread. Until that method runs the provider is null, the switch input is
 * null, and every routed call lands in the discard arm, which is the Cordis dispenser.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration.Gpio;

namespace BioAssemblyBot.Core.Physical.Dispenser
{
    public sealed class CordisAllMotionMechanicalDispenser : IDispenserProvider
    {
        readonly ClippardCordisDispenser _cordisDispenser;
        /// <summary>
        /// Not readonly because only StartCommunicationThread assigns it; while it is null, every
        /// routed member below falls through to the Cordis dispenser.
        /// </summary>
        IPhysicalProvider _physicalProvider;
        readonly AllMotionMechanicalDispenser _allMotion;

        /// <summary>
        /// Both dispensers are required, and their handlers are attached here, so events from
        /// either dispenser are forwarded from construction on, even before
        /// StartCommunicationThread.
        /// </summary>
        public CordisAllMotionMechanicalDispenser(
            ClippardCordisDispenser cordisDispenser, AllMotionMechanicalDispenser ideaDrive)
        {
            _cordisDispenser = cordisDispenser ?? throw new ArgumentNullException(nameof(cordisDispenser));
            _allMotion = ideaDrive ?? throw new ArgumentNullException(nameof(ideaDrive));

            _cordisDispenser.PressureChanged += _cordisDispenser_PressureChanged;
            _cordisDispenser.StateChanged += _cordisDispenser_StateChanged;
            _allMotion.PressureChanged += _allMotion_PressureChanged;
            _allMotion.StateChanged += _allMotion_StateChanged;
        }

        /// <summary>
        /// Gives callers the AllMotion dispenser itself, bypassing the tool-type routing.
        /// </summary>
        public AllMotionMechanicalDispenser AllMotion => _allMotion;

        public event EventHandler<DispenserEventArgs> PressureChanged;

        public event EventHandler<DispenserEventArgs> StateChanged;

        /// <summary>
        /// The null-conditional chain yields a null ToolType when the provider, the robot or the
        /// current tool is missing, and null matches only the discard arm; for example, with no
        /// tool reported the Cordis maximum is returned. The same pattern governs the other routed
        /// members below.
        /// </summary>
        public double MaximumPressure => _physicalProvider?.Robot?.CurrentTool(false)?.ToolType switch
        {
            ToolType.AmbientMechanicalDispense or ToolType.AmbientViproHead500 =>
                _allMotion.MaximumPressure,
            _ => _cordisDispenser.MaximumPressure,
        };

        public double MinimumPressure => _physicalProvider?.Robot?.CurrentTool(false)?.ToolType switch
        {
            ToolType.AmbientMechanicalDispense or ToolType.AmbientViproHead500 =>
                _allMotion.MinimumPressure,
            _ => _cordisDispenser.MinimumPressure,
        };

        public int AirLineCount => _physicalProvider?.Robot?.CurrentTool(false)?.ToolType switch
        {
            ToolType.AmbientMechanicalDispense or ToolType.AmbientViproHead500 =>
                _allMotion.AirLineCount,
            _ => _cordisDispenser.AirLineCount,
        };

        public IEnumerable<double> PressureSettings => _physicalProvider?.Robot?.CurrentTool(false)?.ToolType switch
        {
            ToolType.AmbientMechanicalDispense or ToolType.AmbientViproHead500 =>
                _allMotion.PressureSettings,
            _ => _cordisDispenser.PressureSettings,
        };

        public DispenserState DispenserState => _physicalProvider?.Robot?.CurrentTool(false)?.ToolType switch
        {
            ToolType.AmbientMechanicalDispense or ToolType.AmbientViproHead500 =>
                _allMotion.DispenserState,
            _ => _cordisDispenser.DispenserState,
        };

        public IEnumerable<OutputDigitalChannel> OutputChannels => _physicalProvider?.Robot?.CurrentTool(false)?.ToolType switch
        {
            ToolType.AmbientMechanicalDispense or ToolType.AmbientViproHead500 =>
                _allMotion.OutputChannels,
            _ => _cordisDispenser.OutputChannels,
        };

        /// <summary>
        /// Here only AmbientMechanicalDispense reads the AllMotion log; with AmbientViproHead500
        /// fitted, the Cordis log is returned.
        /// </summary>
        public PressureMonitoringLogEntry[,] PressureMonitoringLog => _physicalProvider?.Robot?.CurrentTool(false)?.ToolType switch
        {
            ToolType.AmbientMechanicalDispense => _allMotion.PressureMonitoringLog,
            _ => _cordisDispenser.PressureMonitoringLog,
        };

        /// <summary>
        /// Stores the provider before starting either dispenser, and starts both whatever tool is
        /// fitted, so either one can serve calls once a tool change routes to it.
        /// </summary>
        public void StartCommunicationThread(IPhysicalProvider physicalProvider)
        {
            _physicalProvider = physicalProvider;
            _cordisDispenser.StartCommunicationThread(physicalProvider);
            _allMotion.StartCommunicationThread(physicalProvider);
        }

        public Task<bool> SetPressureAsync(double pressure, int dispenserIndex) =>
            _physicalProvider?.Robot?.CurrentTool(false)?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense or ToolType.AmbientViproHead500 =>
                    _allMotion.SetPressureAsync(pressure, dispenserIndex),
                _ => _cordisDispenser.SetPressureAsync(pressure, dispenserIndex),
            };

        /// <summary>
        /// Not routed by tool type: the parameters always go to the AllMotion dispenser, even while
        /// the Cordis dispenser is the active one.
        /// </summary>
        public Task SetMechanicalDispensingParametersAsync(
            double extendLength, double extendRate, double dispenseRate,
            double retractLength, double retractRate)
        {
            return _allMotion.SetMechanicalDispensingParametersAsync(
                extendLength, extendRate, dispenseRate, retractLength, retractRate);
        }

        public Task<double> GetPressureAsync(int dispenserIndex) =>
            _physicalProvider?.Robot?.CurrentTool(false)?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense or ToolType.AmbientViproHead500 =>
                    _allMotion.GetPressureAsync(dispenserIndex),
                _ => _cordisDispenser.GetPressureAsync(dispenserIndex),
            };

        public Task DispenseAsync(int dispenserIndex) =>
            _physicalProvider?.Robot?.CurrentTool(false)?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense or ToolType.AmbientViproHead500 =>
                    _allMotion.DispenseAsync(dispenserIndex),
                _ => _cordisDispenser.DispenseAsync(dispenserIndex),
            };

        public Task StopDispensingAsync(int dispenserIndex) =>
            _physicalProvider?.Robot?.CurrentTool(false)?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense or ToolType.AmbientViproHead500 =>
                _allMotion.StopDispensingAsync(dispenserIndex),
                _ => _cordisDispenser.StopDispensingAsync(dispenserIndex),
            };

        public Task ResetPressureAsync() =>
            _physicalProvider?.Robot?.CurrentTool(false)?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense or ToolType.AmbientViproHead500 =>
                    _allMotion.ResetPressureAsync(),
                _ => _cordisDispenser.ResetPressureAsync(),
            };

        public Task ResetAsync() =>
            _physicalProvider?.Robot?.CurrentTool(false)?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense or ToolType.AmbientViproHead500 =>
                    _allMotion.ResetAsync(),
                _ => _cordisDispenser.ResetAsync(),
            };

        /// <summary>
        /// Same routing as the async members, but synchronous: the duration goes to whichever
        /// dispenser matches the tool type at the moment of the call.
        /// </summary>
        public void SetNextDispenseDuration(double dispenseDurationMilliseconds)
        {
            switch (_physicalProvider?.Robot?.CurrentTool(false)?.ToolType)
            {
                case ToolType.AmbientMechanicalDispense or ToolType.AmbientViproHead500:
                    _allMotion.SetNextDispenseDuration(dispenseDurationMilliseconds);
                    break;
                default:
                    _cordisDispenser.SetNextDispenseDuration(dispenseDurationMilliseconds);
                    break;
            }
        }

        /// <summary>
        /// The original sender is passed through, so subscribers see the individual dispenser as
        /// sender rather than this combined provider.
        /// </summary>
        void _cordisDispenser_PressureChanged(object sender, DispenserEventArgs e)
        { PressureChanged?.Invoke(sender, e); }

        void _cordisDispenser_StateChanged(object sender, DispenserEventArgs e)
        { StateChanged?.Invoke(sender, e); }

        void _allMotion_PressureChanged(object sender, DispenserEventArgs e)
        { PressureChanged?.Invoke(sender, e); }

        void _allMotion_StateChanged(object sender, DispenserEventArgs e)
        { StateChanged?.Invoke(sender, e); }
    }
}
