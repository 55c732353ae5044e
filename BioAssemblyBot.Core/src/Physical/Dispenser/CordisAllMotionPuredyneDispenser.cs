/*
 * Routes IDispenserProvider calls among a Clippard Cordis dispenser, an AllMotion mechanical
 * dispenser and a Puredyne dispensing tool, choosing on each call from the robot's current tool
 * type. AmbientMechanicalDispense goes to AllMotion. AmbientPuredyneKitB uses the Cordis dispenser
 * for pressure but narrows its limits and air-line count, sends mechanical parameters to the
 * Puredyne tool, and completes a Puredyne dispensing cycle on stop. Every other type, and the null
 * type seen before StartCommunicationThread stores the provider, falls to the Cordis dispenser.
 * Pressure and state events from the Cordis and AllMotion dispensers are forwarded with their
 * original sender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.DispensingTool;

namespace BioAssemblyBot.Core.Physical.Dispenser
{
    public sealed class CordisAllMotionPuredyneDispenser : IDispenserProvider
    {
        readonly ClippardCordisDispenser _cordisDispenser;
        /// <summary>
        /// Assigned only by StartCommunicationThread; while it is null, every switch below sees a
        /// null tool type and takes its default branch.
        /// </summary>
        IPhysicalProvider _physicalProvider;
        readonly AllMotionMechanicalDispenser _allMotion;
        AmbientPuredyneDispensingTool _puredyne;

        /// <summary>
        /// All three collaborators are required, but handlers are attached only to the Cordis and
        /// AllMotion events.
        /// </summary>
        public CordisAllMotionPuredyneDispenser(
            ClippardCordisDispenser cordisDispenser, AllMotionMechanicalDispenser allMotion,
            AmbientPuredyneDispensingTool puredyne)
        {
            _cordisDispenser = cordisDispenser ?? throw new ArgumentNullException(nameof(cordisDispenser));
            _allMotion = allMotion ?? throw new ArgumentNullException(nameof(allMotion));
            Puredyne = puredyne ?? throw new ArgumentNullException(nameof(puredyne));

            _cordisDispenser.PressureChanged += _cordisDispenser_PressureChanged;
            _cordisDispenser.StateChanged += _cordisDispenser_StateChanged;
            _allMotion.PressureChanged += _allMotion_PressureChanged;
            _allMotion.StateChanged += _allMotion_StateChanged;
        }

        public AllMotionMechanicalDispenser AllMotion => _allMotion;

        /// <summary>
        /// The public setter lets the Puredyne tool be replaced after construction; the replacement
        /// is used from the next call that reaches it, including StartCommunicationThread.
        /// </summary>
        public AmbientPuredyneDispensingTool Puredyne { get => _puredyne; set => _puredyne = value; }

        public event EventHandler<DispenserEventArgs> PressureChanged;

        public event EventHandler<DispenserEventArgs> StateChanged;

        public double MaximumPressure
        {
            get
            {
                switch (_physicalProvider?.Robot?.CurrentTool(false)?.ToolType)
                {
                    case ToolType.AmbientMechanicalDispense:
                        return _allMotion.MaximumPressure;
                    case ToolType.AmbientPuredyneKitB:
                        // For KitB the Cordis maximum is capped at 7.25: a Cordis maximum of 10
                        // reports 7.25, while 5 reports 5.
                        return Math.Min(7.25, _cordisDispenser.MaximumPressure);
                    default:
                        return _cordisDispenser.MaximumPressure;
                }
            }
        }

        public double MinimumPressure
        {
            get
            {
                switch (_physicalProvider?.Robot?.CurrentTool(false)?.ToolType)
                {
                    case ToolType.AmbientMechanicalDispense:
                        return _allMotion.MinimumPressure;
                    case ToolType.AmbientPuredyneKitB:
                        // For KitB the floor is clamped at zero: a Cordis minimum of -2 reports 0,
                        // while 1.5 is reported unchanged.
                        return Math.Max(0, _cordisDispenser.MinimumPressure);
                    default:
                        return _cordisDispenser.MinimumPressure;
                }
            }
        }

        public int AirLineCount
        {
            get
            {
                switch (_physicalProvider?.Robot?.CurrentTool(false)?.ToolType)
                {
                    case ToolType.AmbientMechanicalDispense:
                        return _allMotion.AirLineCount;
                    case ToolType.AmbientPuredyneKitB:
                        // KitB reports a single air line, whatever count the Cordis dispenser has.
                        return 1;
                    default:
                        return _cordisDispenser.AirLineCount;
                }
            }
        }

        public IEnumerable<double> PressureSettings
        {
            get
            {
                // Only the mechanical tool switches source here; KitB, like any other
                // non-mechanical tool, reads the Cordis settings.
                switch (_physicalProvider?.Robot?.CurrentTool(false)?.ToolType)
                {
                    case ToolType.AmbientMechanicalDispense:
                        return _allMotion.PressureSettings;
                    default:
                        return _cordisDispenser.PressureSettings;
                }
            }
        }

        public DispenserState DispenserState
        {
            get
            {
                switch (_physicalProvider?.Robot?.CurrentTool(false)?.ToolType)
                {
                    case ToolType.AmbientMechanicalDispense:
                        return _allMotion.DispenserState;
                    default:
                        return _cordisDispenser.DispenserState;
                }
            }
        }

        public IEnumerable<OutputDigitalChannel> OutputChannels
        {
            get
            {
                switch (_physicalProvider?.Robot?.CurrentTool(false)?.ToolType)
                {
                    case ToolType.AmbientMechanicalDispense:
                        return _allMotion.OutputChannels;
                    default:
                        return _cordisDispenser.OutputChannels;
                }
            }
        }

        public PressureMonitoringLogEntry[,] PressureMonitoringLog
        {
            get
            {
                switch (_physicalProvider?.Robot?.CurrentTool(false)?.ToolType)
                {
                    case ToolType.AmbientMechanicalDispense:
                        return _allMotion.PressureMonitoringLog;
                    default:
                        return _cordisDispenser.PressureMonitoringLog;
                }
            }
        }

        /// <summary>
        /// Stores the provider first, then starts all three collaborators regardless of the fitted
        /// tool, so each one is ready when a tool change routes calls to it.
        /// </summary>
        public void StartCommunicationThread(IPhysicalProvider physicalProvider)
        {
            _physicalProvider = physicalProvider;
            _cordisDispenser.StartCommunicationThread(physicalProvider);
            _allMotion.StartCommunicationThread(physicalProvider);
            Puredyne.StartCommunicationThread(physicalProvider);
        }

        /// <summary>
        /// KitB pressure is set through the Cordis dispenser, the same dispenser its clamped limits
        /// are derived from.
        /// </summary>
        public Task<bool> SetPressureAsync(double pressure, int dispenserIndex)
        {
            switch (_physicalProvider?.Robot?.CurrentTool(false)?.ToolType)
            {
                case ToolType.AmbientMechanicalDispense:
                    return _allMotion.SetPressureAsync(pressure, dispenserIndex);
                default:
                    return _cordisDispenser.SetPressureAsync(pressure, dispenserIndex);
            }
        }

        public Task SetMechanicalDispensingParametersAsync(
            double extendLength, double extendRate, double dispenseRate,
            double retractLength, double retractRate)
        {
            // KitB parameters go to the Puredyne tool; any other non-mechanical tool gets an
            // already completed task, so the call succeeds without sending anything.
            switch (_physicalProvider?.Robot?.CurrentTool(false)?.ToolType)
            {
                case ToolType.AmbientMechanicalDispense:
                    return _allMotion.SetMechanicalDispensingParametersAsync(
                        extendLength, extendRate, dispenseRate, retractLength, retractRate);
                case ToolType.AmbientPuredyneKitB:
                    return Puredyne.SetMechanicalDispensingParametersAsync(
                        extendLength, extendRate, dispenseRate, retractLength, retractRate);
                default:
                    return Task.CompletedTask;
            }
        }

        public Task<double> GetPressureAsync(int dispenserIndex)
        {
            switch (_physicalProvider?.Robot?.CurrentTool(false)?.ToolType)
            {
                case ToolType.AmbientMechanicalDispense:
                    return _allMotion.GetPressureAsync(dispenserIndex);
                default:
                    return _cordisDispenser.GetPressureAsync(dispenserIndex);
            }
        }

        /// <summary>
        /// For KitB, dispensing starts through the Cordis dispenser; in this class the Puredyne
        /// tool is involved only at stop, through CompleteDispensingCycle.
        /// </summary>
        public Task DispenseAsync(int dispenserIndex)
        {
            switch (_physicalProvider?.Robot?.CurrentTool(false)?.ToolType)
            {
                case ToolType.AmbientMechanicalDispense:
                    return _allMotion.DispenseAsync(dispenserIndex);
             
                default:
                    return _cordisDispenser.DispenseAsync(dispenserIndex);
            }
        }

        public Task StopDispensingAsync(int dispenserIndex)
        {
            switch (_physicalProvider?.Robot?.CurrentTool(false)?.ToolType)
            {
                case ToolType.AmbientMechanicalDispense:
                    return _allMotion.StopDispensingAsync(dispenserIndex);
                
                case ToolType.AmbientPuredyneKitB:
                    // Both calls start at once and run side by side; the returned task finishes
                    // only after both are done, and it faults if either of them faults.
                    return Task.WhenAll(new[]
                    {
                        _cordisDispenser.StopDispensingAsync(dispenserIndex),
                        Puredyne.CompleteDispensingCycle(),
                    });
                
                
                default:
                    return _cordisDispenser.StopDispensingAsync(dispenserIndex);
            }
        }

        /// <summary>
        /// Only the mechanical tool resets through AllMotion; KitB and every other tool reset the
        /// Cordis pressure.
        /// </summary>
        public Task ResetPressureAsync()
        {
            switch (_physicalProvider?.Robot?.CurrentTool(false)?.ToolType)
            {
                case ToolType.AmbientMechanicalDispense:
                    return _allMotion.ResetPressureAsync();
                
                
                default:
                    return _cordisDispenser.ResetPressureAsync();
            }
        }

        /// <summary>
        /// Routed the same way as ResetPressureAsync.
        /// </summary>
        public Task ResetAsync()
        {
            switch (_physicalProvider?.Robot?.CurrentTool(false)?.ToolType)
            {
                case ToolType.AmbientMechanicalDispense:
                    return _allMotion.ResetAsync();
             
                default:
                    return _cordisDispenser.ResetAsync();
            }
        }

        /// <summary>
        /// Synchronous counterpart of the routing above; KitB durations go to the Cordis dispenser.
        /// </summary>
        public void SetNextDispenseDuration(double dispenseDurationMilliseconds)
        {
            switch (_physicalProvider?.Robot?.CurrentTool(false)?.ToolType)
            {
                case ToolType.AmbientMechanicalDispense:
                    _allMotion.SetNextDispenseDuration(dispenseDurationMilliseconds);
                    break;
                
                default:
                    _cordisDispenser.SetNextDispenseDuration(dispenseDurationMilliseconds);
                    break;
            }
        }



        /// <summary>
        /// The sender is passed through unchanged, so subscribers see which underlying dispenser
        /// raised the event.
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
