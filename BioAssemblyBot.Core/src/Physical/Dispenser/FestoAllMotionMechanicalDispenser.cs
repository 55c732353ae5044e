/*
 * Puts a pressure regulator and a mechanical dispenser behind one IDispenserProvider and sends
 * each call to one of them, chosen by the tool the robot has mounted. Each routed member looks up
 * the current tool through the stored physical provider. AmbientMechanicalDispense and
 * AmbientViproHead500 go to the mechanical dispenser; any other tool, a null tool, or a provider
 * that is not yet set goes to the regulator. SetMechanicalDispensingParametersAsync always goes to
 * the mechanical dispenser. Events from both devices are passed on to this object's listeners.
 * StartCommunicationThread must run first to store the provider and start both devices.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration.Gpio;

namespace BioAssemblyBot.Core.Physical.Dispenser
{
    /// <summary>
    /// Festo Dispenser with AllMotion Mechanical Dispenser for Ambient Viprohead
    /// </summary>
    public sealed class FestoAllMotionMechanicalDispenser : IDispenserProvider
    {
        /// <summary>
        /// Calls go to the regulator unless the mounted tool is one that the mechanical dispenser
        /// drives.
        /// </summary>
        private readonly FestoRegulatorController _festo;
        /// <summary>
        /// Receives the routed calls for the two mechanical tool types and is also exposed directly
        /// through AllMotion.
        /// </summary>
        private readonly AllMotionMechanicalDispenser _allMotion;
        /// <summary>
        /// Null until StartCommunicationThread assigns it, which is why it cannot be readonly.
        /// Every routed call reads the current tool through it.
        /// </summary>
        private IPhysicalProvider _physicalProvider;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="festo"></param>
        /// <param name="ideaDrive"></param>
        public FestoAllMotionMechanicalDispenser(
            FestoRegulatorController festo,
            AllMotionMechanicalDispenser ideaDrive)
        {
            // Both arguments are checked before any event subscription, so a null argument fails
            // here with ArgumentNullException and not later with a NullReferenceException.
            _festo = festo ?? throw new ArgumentNullException(nameof(festo));
            _allMotion = ideaDrive ?? throw new ArgumentNullException(nameof(ideaDrive));

            // Both devices stay subscribed whatever tool is mounted, so listeners get events from
            // either one; the sender tells them apart.
            _festo.PressureChanged += OnPressureChanged;
            _festo.StateChanged += OnStateChanged;

            // Goes through the AllMotion property, which returns the _allMotion field assigned
            // just above.
            AllMotion.PressureChanged += OnPressureChanged;
            AllMotion.StateChanged += OnStateChanged;
        }

        /// <summary>
        /// Gives callers direct access to the mechanical dispenser, bypassing tool-based routing.
        /// </summary>
        public AllMotionMechanicalDispenser AllMotion => _allMotion;

        /// <summary>
        /// Raised with the originating device as sender, not this wrapper.
        /// </summary>
        public event EventHandler<DispenserEventArgs> PressureChanged;

        public event EventHandler<DispenserEventArgs> StateChanged;

        /// <summary>
        /// Before StartCommunicationThread sets the provider, the null-conditional chain yields
        /// null and every switch like this one falls through to the regulator.
        /// </summary>
        public double MaximumPressure =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.MaximumPressure,
                ToolType.AmbientViproHead500       => AllMotion.MaximumPressure,
                _                                  => _festo.MaximumPressure
            };

        /// <summary>
        /// Routed like MaximumPressure. With AmbientViproHead500 mounted it returns the mechanical
        /// dispenser's minimum; with no tool (CurrentTool returns null) it returns the regulator's
        /// minimum.
        /// </summary>
        public double MinimumPressure =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.MinimumPressure,
                ToolType.AmbientViproHead500       => AllMotion.MinimumPressure,
                _                                  => _festo.MinimumPressure
            };

        /// <summary>
        /// Gives the count of the selected device only; the other device's lines are not added.
        /// </summary>
        public int AirLineCount =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.AirLineCount,
                ToolType.AmbientViproHead500       => AllMotion.AirLineCount,
                _                                  => _festo.AirLineCount
            };

        /// <summary>
        /// Returns the selected device's own sequence. Which device that is depends on the tool
        /// mounted when the property is read.
        /// </summary>
        public IEnumerable<double> PressureSettings =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.PressureSettings,
                ToolType.AmbientViproHead500       => AllMotion.PressureSettings,
                _                                  => _festo.PressureSettings
            };

        /// <summary>
        /// Reports only the selected device, so the other device may be busy while this reads idle.
        /// </summary>
        public DispenserState DispenserState =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.DispenserState,
                ToolType.AmbientViproHead500       => AllMotion.DispenserState,
                _                                  => _festo.DispenserState
            };

        /// <summary>
        /// Channels come from one device only, never from both combined.
        /// </summary>
        public IEnumerable<OutputDigitalChannel> OutputChannels =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.OutputChannels,
                ToolType.AmbientViproHead500       => AllMotion.OutputChannels,
                _                                  => _festo.OutputChannels
            };

        /// <summary>
        /// Unlike the other members, this one dereferences the provider and Robot without a null
        /// check, so reading it before StartCommunicationThread throws.
        /// </summary>
        public PressureMonitoringLogEntry[,] PressureMonitoringLog
        {
            get
            {
                // The tool itself may be null; the ?. below then gives a non-matching pattern, so
                // the regulator's log is returned.
                var tool = _physicalProvider.Robot.CurrentTool();

                // AmbientMechanicalDispense and AmbientViproHead500 read the mechanical log,
                // matching where pressure calls go.
                return tool?.ToolType is ToolType.AmbientMechanicalDispense
                    or ToolType.AmbientViproHead500
                    ? AllMotion.PressureMonitoringLog
                    : _festo.PressureMonitoringLog;
            }
        }

        /// <summary>
        /// The provider must be stored before any routed call. Until then, routing falls back to
        /// the regulator.
        /// </summary>
        public void StartCommunicationThread(IPhysicalProvider physicalProvider)
        {
            // Stored before either device starts. Both devices get the same provider.
            _physicalProvider = physicalProvider;
            // Both devices are started whatever tool is mounted, regulator first, so either can
            // serve calls after a later tool change.
            _festo.StartCommunicationThread(physicalProvider);
            AllMotion.StartCommunicationThread(physicalProvider);
        }

        /// <summary>
        /// The tool is looked up again on every call, so a tool change between calls changes the
        /// target device.
        /// </summary>
        public Task<bool> SetPressureAsync(double pressure, int dispenserIndex) =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.SetPressureAsync(pressure, dispenserIndex),
                ToolType.AmbientViproHead500       => AllMotion.SetPressureAsync(pressure, dispenserIndex),
                _                                  => _festo.SetPressureAsync(pressure, dispenserIndex)
            };

        /// <inheritdoc />
        public Task SetMechanicalDispensingParametersAsync(
            double extendLength,
            double extendRate,
            double dispenseRate,
            double retractLength,
            double retractRate) =>
            AllMotion.SetMechanicalDispensingParametersAsync(extendLength, extendRate, dispenseRate, retractLength, retractRate);

        /// <summary>
        /// Reads from the device selected at call time. After a tool change, a read can come from a
        /// different device than the one an earlier SetPressureAsync reached.
        /// </summary>
        public Task<double> GetPressureAsync(int dispenserIndex) =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.GetPressureAsync(dispenserIndex),
                ToolType.AmbientViproHead500       => AllMotion.GetPressureAsync(dispenserIndex),
                _                                  => _festo.GetPressureAsync(dispenserIndex)
            };

        /// <summary>
        /// dispenserIndex is passed through unchanged; its valid range is whatever the selected
        /// device accepts.
        /// </summary>
        public Task DispenseAsync(int dispenserIndex) =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.DispenseAsync(dispenserIndex),
                ToolType.AmbientViproHead500       => AllMotion.DispenseAsync(dispenserIndex),
                _                                  => _festo.DispenseAsync(dispenserIndex)
            };

        /// <summary>
        /// The target is chosen at stop time. If the tool changed after DispenseAsync, the stop
        /// reaches the other device and the first one keeps dispensing.
        /// </summary>
        public Task StopDispensingAsync(int dispenserIndex) =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.StopDispensingAsync(dispenserIndex),
                ToolType.AmbientViproHead500       => AllMotion.StopDispensingAsync(dispenserIndex),
                _                                  => _festo.StopDispensingAsync(dispenserIndex)
            };

        /// <summary>
        /// Resets the pressure of the selected device only; the other keeps its settings.
        /// </summary>
        public Task ResetPressureAsync() =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.ResetPressureAsync(),
                ToolType.AmbientViproHead500       => AllMotion.ResetPressureAsync(),
                _                                  => _festo.ResetPressureAsync()
            };

        /// <summary>
        /// Only the selected device is reset.
        /// </summary>
        public Task ResetAsync() =>
            _physicalProvider?.Robot?.CurrentTool()?.ToolType switch
            {
                ToolType.AmbientMechanicalDispense => AllMotion.ResetAsync(),
                ToolType.AmbientViproHead500       => AllMotion.ResetAsync(),
                _                                  => _festo.ResetAsync()
            };

        public void SetNextDispenseDuration(double dispenseDurationMilliseconds)
        {
            // The provider is used without a null check, so this throws if called before
            // StartCommunicationThread.
            if (_physicalProvider.Robot.CurrentTool()?.ToolType is ToolType.AmbientMechanicalDispense
                or ToolType.AmbientViproHead500)
            {
                // The return keeps the duration from also being sent to the regulator.
                AllMotion.SetNextDispenseDuration(dispenseDurationMilliseconds);
                return;
            }

            // Reached for any other tool type and when CurrentTool returns null.
            _festo.SetNextDispenseDuration(dispenseDurationMilliseconds);
        }

        /// <summary>
        /// Shared by both devices' PressureChanged subscriptions.
        /// </summary>
        private void OnPressureChanged(object sender, DispenserEventArgs e)
        {
            // Does nothing when no listener is attached. The sender is passed through, so
            // listeners can tell which device raised the event.
            PressureChanged?.Invoke(sender, e);
        }

        private void OnStateChanged(object sender, DispenserEventArgs e)
        {
            // Forwards the state change unchanged. A state change from the device that is not
            // selected still reaches listeners.
            StateChanged?.Invoke(sender, e);
        }
    }
}
