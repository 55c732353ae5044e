/*
 * Implements IDispenserProvider for a single air line with no hardware behind it, keeping one
 * in-memory pressure value at index 0 as its only state. Pressure can be set within 0 to 100, read
 * back and reset to zero, while dispensing, stopping and mechanical parameter calls finish at once
 * with no effect. Setting pressure raises PressureChanged, and starting the communication thread
 * raises StateChanged once. Both events are fired on the thread pool without being awaited.
 */
namespace BioAssemblyBot.Core.Physical.Dispenser
{
    using BioAssemblyBot.Core.Calibration.Gpio;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public sealed class NoDispenser : IDispenserProvider
    {
        private readonly ILog _logger = LogManager.GetLogger(
            typeof(NoDispenser));

        /// <summary>
        /// One slot to match AirLineCount; PressureSettings exposes this same array, so readers see
        /// later changes to it.
        /// </summary>
        private readonly double[] pressureSettings = new double[1];
        private readonly OutputDigitalChannel[] outputChannels;

        public NoDispenser(OutputDigitalChannel[] outputChannels)
        {
            this.outputChannels = outputChannels
                ?? throw new ArgumentNullException(nameof(outputChannels));
        }

        public double MaximumPressure => 100d;

        public double MinimumPressure => 0d;

        public int AirLineCount => 1;

        public IEnumerable<double> PressureSettings => this.pressureSettings;

        public DispenserState DispenserState
            => DispenserState.Good;

        public IEnumerable<OutputDigitalChannel> OutputChannels
            => outputChannels;

        /// <summary>
        /// Each read builds a new empty 0-by-0 array, so there are never entries to report.
        /// </summary>
        public PressureMonitoringLogEntry[,] PressureMonitoringLog
            => new PressureMonitoringLogEntry[0, 0];

        public event EventHandler<DispenserEventArgs> PressureChanged;

        public event EventHandler<DispenserEventArgs> StateChanged;

        public Task DispenseAsync(int dispenserIndex)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only index 0 is valid; the method is not async, so a bad index throws at call time
        /// rather than inside the returned task.
        /// </summary>
        public Task<double> GetPressureAsync(int dispenserIndex)
        {
            return dispenserIndex != 0
                ? throw new ArgumentOutOfRangeException(nameof(dispenserIndex))
                : Task.FromResult(this.pressureSettings[dispenserIndex]);
        }

        /// <summary>
        /// Both resets only zero the stored pressure and do not raise PressureChanged.
        /// </summary>
        public Task ResetAsync()
        {
            this.pressureSettings[0] = 0;

            return Task.CompletedTask;
        }

        public Task ResetPressureAsync()
        {
            this.pressureSettings[0] = 0;

            return Task.CompletedTask;
        }

        public Task SetMechanicalDispensingParametersAsync(
            double extendLength,
            double extendRate,
            double dispenseRate,
            double retractLength,
            double retractRate)
        {
            return Task.CompletedTask;
        }

        public Task<bool> SetPressureAsync(double pressure, int dispenserIndex)
        {
            // Pressure is checked before the index, so SetPressureAsync(150, 1) reports the upper
            // pressure limit, not the bad index.
            if (pressure < this.MinimumPressure)
            {
                throw new ArgumentOutOfRangeException(
                    $"cannot set pressure below {this.MinimumPressure}");
            }

            if (pressure > this.MaximumPressure)
            {
                throw new ArgumentOutOfRangeException(
                    $"cannot set pressure above {this.MaximumPressure}");
            }

            if (dispenserIndex != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(dispenserIndex));
            }

            this.pressureSettings[dispenserIndex] = pressure;

            // The event runs on the thread pool and is not awaited, so the returned true does not
            // mean handlers have finished.
            Task.Run(this.PressureChanged_Invoke);

            return Task.FromResult(true);
        }

        public void StartCommunicationThread(
            IPhysicalProvider physicalProvider)
        {
            // Nothing is started beyond one StateChanged notification on the thread pool;
            // physicalProvider is not used.
            Task.Run(this.DispenserStateChanged_Invoke);
        }

        public Task StopDispensingAsync(int dispenserIndex)
        {
            if (dispenserIndex != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(dispenserIndex));
            }

            return Task.CompletedTask;
        }

        public void SetNextDispenseDuration(
            double dispenseDurationMilliseconds)
        {
            // no change.
        }

        /// <summary>
        /// Runs on a thread pool task that nobody observes, so handler exceptions are caught and
        /// logged here instead of being lost. The current settings are passed as both of the first
        /// two DispenserEventArgs arguments.
        /// </summary>
        private void PressureChanged_Invoke()
        {
            try
            {
                this.PressureChanged?.Invoke(
                    this,
                    new DispenserEventArgs(
                        this.PressureSettings,
                        this.PressureSettings,
                        this.MaximumPressure,
                        this.MinimumPressure,
                        this.DispenserState,
                        this.OutputChannels));
            }
            catch (Exception exception)
            {
                _logger.Error(
                    "Exception in Pressure_Changed()",
                    exception);
            }
        }

        private void DispenserStateChanged_Invoke()
        {
            try
            {
                this.StateChanged?.Invoke(
                    this,
                    new DispenserEventArgs(
                        this.PressureSettings,
                        this.PressureSettings,
                        this.MaximumPressure,
                        this.MinimumPressure,
                        this.DispenserState,
                        this.OutputChannels));
            }
            catch (Exception exception)
            {
                _logger.Error(
                    "Exception in Pressure_Changed()",
                    exception);
            }
        }
    }
}
