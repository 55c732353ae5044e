/*
 * Routes each dispenser call to one of three devices based on the tool the robot currently holds.
 * With the mechanical dispense tool, calls go to the AllMotion dispenser. With Puredyne kit B, the
 * Festo regulator handles pressure and dispensing while the Puredyne tool gets parameters and
 * cycle completion. Any other tool, no tool, or no provider yet falls to the Festo. The tool is
 * read again on every call, so the route can change between calls. StartCommunicationThread
 * supplies the provider that this routing reads, and events from both the Festo and AllMotion are
 * forwarded to this class's subscribers whatever tool is held.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.DispensingTool;

namespace BioAssemblyBot.Core.Physical.Dispenser
{
    /// <summary>
    /// Festo dispenser with AllMotion Mechanical Dispenser and Ambient Puredyne (with appropriate tip kit) for the Ambient Viprohead.
    /// </summary>
    public sealed class FestoAllMotionPuredyneDispenser : IDispenserProvider
    {
        /// <summary>
        /// Set once in the constructor and never null afterwards, because the constructor throws
        /// ArgumentNullException for any null argument.
        /// </summary>
        private readonly FestoRegulatorController    _festo;
        private readonly AllMotionMechanicalDispenser _allMotion;
        private readonly AmbientPuredyneDispensingTool _puredyne;
        /// <summary>
        /// Null until StartCommunicationThread runs; every routing member reads the robot's current
        /// tool through it.
        /// </summary>
        private IPhysicalProvider                    _physicalProvider;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="festo"></param>
        /// <param name="allMotion"></param>
        /// <param name="puredyne"></param>
        public FestoAllMotionPuredyneDispenser(
            FestoRegulatorController      festo,
            AllMotionMechanicalDispenser  allMotion,
            AmbientPuredyneDispensingTool puredyne)
        {
            _festo     = festo     ?? throw new ArgumentNullException(nameof(festo));
            _allMotion = allMotion ?? throw new ArgumentNullException(nameof(allMotion));
            _puredyne  = puredyne  ?? throw new ArgumentNullException(nameof(puredyne));

            // Both devices' events go to the same forwarders with the original sender passed on,
            // so subscribers can tell which device raised them.
            _festo.PressureChanged     += OnPressureChanged;
            _festo.StateChanged        += OnStateChanged;
            AllMotion.PressureChanged  += OnPressureChanged;
            AllMotion.StateChanged     += OnStateChanged;
        }

        public AllMotionMechanicalDispenser AllMotion => _allMotion;
        public AmbientPuredyneDispensingTool Puredyne  => _puredyne;

        public event EventHandler<DispenserEventArgs> PressureChanged;
        public event EventHandler<DispenserEventArgs> StateChanged;

        /// <summary>
        /// For kit B the ceiling is capped at 7.25 even if the Festo allows more: a Festo maximum
        /// of 10 gives 7.25, while a maximum of 5 gives 5.
        /// </summary>
        public double MaximumPressure =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.MaximumPressure,
                ToolType.AmbientPuredyneKitB       => Math.Min(7.25, _festo.MaximumPressure),
                _                                  => _festo.MaximumPressure
            };

        /// <summary>
        /// For kit B the floor is raised to at least 0.0: a Festo minimum of -1 gives 0, and one of
        /// 0.5 gives 0.5.
        /// </summary>
        public double MinimumPressure =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.MinimumPressure,
                ToolType.AmbientPuredyneKitB       => Math.Max(0.0,  _festo.MinimumPressure),
                _                                  => _festo.MinimumPressure
            };

        /// <summary>
        /// Kit B reports one air line regardless of how many the Festo itself reports.
        /// </summary>
        public int AirLineCount =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.AirLineCount,
                ToolType.AmbientPuredyneKitB       => 1,
                _                                  => _festo.AirLineCount
            };

        /// <summary>
        /// Kit B has no arm of its own here, so it takes the Festo's settings through the default
        /// arm.
        /// </summary>
        public IEnumerable<double> PressureSettings =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.PressureSettings,
                _                                  => _festo.PressureSettings
            };

        public DispenserState DispenserState =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.DispenserState,
                _                                  => _festo.DispenserState
            };

        public IEnumerable<OutputDigitalChannel> OutputChannels =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.OutputChannels,
                _                                  => _festo.OutputChannels
            };

        /// <summary>
        /// Unlike most members, this one dereferences _physicalProvider and Robot without null
        /// checks, so it needs StartCommunicationThread to have run with a provider that has a
        /// robot; only a null tool falls through to the Festo log.
        /// </summary>
        public PressureMonitoringLogEntry[,] PressureMonitoringLog =>
            _physicalProvider.Robot.CurrentTool()?.ToolType == ToolType.AmbientMechanicalDispense
                ? AllMotion.PressureMonitoringLog
                : _festo.PressureMonitoringLog;

        public void StartCommunicationThread(IPhysicalProvider physicalProvider)
        {
            // The provider is stored before the devices are started, so routing sees it as soon as
            // any device begins; all three devices receive the same provider.
            _physicalProvider = physicalProvider;
            _festo.StartCommunicationThread(physicalProvider);
            AllMotion.StartCommunicationThread(physicalProvider);
            Puredyne.StartCommunicationThread(physicalProvider);
        }

        /// <summary>
        /// A null provider, robot or tool makes the switch input null, which matches the discard
        /// arm and so goes to the Festo.
        /// </summary>
        public Task<bool> SetPressureAsync(double pressure, int dispenserIndex) =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.SetPressureAsync(pressure, dispenserIndex),
                _                                  => _festo.SetPressureAsync(pressure,   dispenserIndex)
            };

        /// <inheritdoc />
        public Task SetMechanicalDispensingParametersAsync(
            double extendLength,
            double extendRate,
            double dispenseRate,
            double retractLength,
            double retractRate)
        {
            // Tools other than these two get an already completed task, so the parameters are
            // dropped without reaching any device.
            return _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.SetMechanicalDispensingParametersAsync(
                                                          extendLength,
                                                          extendRate,
                                                          dispenseRate,
                                                          retractLength,
                                                          retractRate),
                // Only used for dispensing
                ToolType.AmbientPuredyneKitB => Puredyne.SetMechanicalDispensingParametersAsync(
                                                    extendLength,
                                                    extendRate,
                                                    dispenseRate,
                                                    retractLength,
                                                    retractRate),
                _ => Task.CompletedTask
            };
        }

        public Task<double> GetPressureAsync(int dispenserIndex) =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.GetPressureAsync(dispenserIndex),
                _                                  => _festo.GetPressureAsync(dispenserIndex)
            };

        /// <summary>
        /// Kit B dispenses through the Festo; the Puredyne takes part only through its parameters
        /// beforehand and its cycle completion in StopDispensingAsync.
        /// </summary>
        public Task DispenseAsync(int dispenserIndex) =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.DispenseAsync(dispenserIndex),
                _                                  => _festo.DispenseAsync(dispenserIndex)
            };

        public Task StopDispensingAsync(int dispenserIndex) =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.StopDispensingAsync(dispenserIndex),
                // Still need to call Puredyne.CompleteDispensingCycle
                ToolType.AmbientPuredyneKitB => Task.WhenAll(_festo.StopDispensingAsync(dispenserIndex),
                                                             Puredyne.CompleteDispensingCycle()),
                _ => _festo.StopDispensingAsync(dispenserIndex)
            };

        /// <summary>
        /// The Puredyne is never reset here; kit B and all non-mechanical tools reset only the
        /// Festo, and ResetAsync below routes the same way.
        /// </summary>
        public Task ResetPressureAsync() =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.ResetPressureAsync(),
                _                                  => _festo.ResetPressureAsync()
            };

        public Task ResetAsync() =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.ResetAsync(),
                _                                  => _festo.ResetAsync()
            };

        public void SetNextDispenseDuration(double dispenseDurationMilliseconds)
        {
            // Like PressureMonitoringLog, this reads the provider and robot without null checks,
            // so StartCommunicationThread must have run first; a null tool goes to the Festo.
            if (_physicalProvider.Robot.CurrentTool()?.ToolType is ToolType.AmbientMechanicalDispense)
            {
                AllMotion.SetNextDispenseDuration(dispenseDurationMilliseconds);
                return;
            }

            _festo.SetNextDispenseDuration(dispenseDurationMilliseconds);
        }

        /// <summary>
        /// Forwards the device's own sender rather than this wrapper, and does nothing when no one
        /// has subscribed.
        /// </summary>
        private      void OnPressureChanged(object sender, DispenserEventArgs e) => PressureChanged?.Invoke(sender, e);

        private      void OnStateChanged(object sender, DispenserEventArgs e)    => StateChanged?.Invoke(sender, e);
    }
}
