/*
 * Declares a pressure dispenser: events for pressure and state changes, pressure limits and
 * settings, an air line count, and output channels. Callers get and set pressure, dispense and
 * stop by dispenser index, with two reset calls. A two-dimensional array holds pressure log
 * entries. StartCommunicationThread takes an IPhysicalProvider.
 */
using BioAssemblyBot.Core.Calibration.Gpio;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Physical.Dispenser
{
    public interface IDispenserProvider
    {
        event EventHandler<DispenserEventArgs> PressureChanged;
        event EventHandler<DispenserEventArgs> StateChanged;

        double MaximumPressure { get; }
        double MinimumPressure { get; }
        int AirLineCount { get; }
        IEnumerable<double> PressureSettings { get; }
        DispenserState DispenserState { get; }
        IEnumerable<OutputDigitalChannel> OutputChannels { get; }

        void StartCommunicationThread(IPhysicalProvider physicalProvider);

        Task<bool> SetPressureAsync(double pressure, int dispenserIndex);
        Task SetMechanicalDispensingParametersAsync(double extendLength, double extendRate, double dispenseRate, double retractLength, double retractRate);

        Task<double> GetPressureAsync(int dispenserIndex);
        Task DispenseAsync(int dispenserIndex);
        Task StopDispensingAsync(int dispenserIndex);
        Task ResetPressureAsync();
        Task ResetAsync();

        PressureMonitoringLogEntry[,] PressureMonitoringLog { get; }

        /// <summary>
        /// DispenseAsync takes only an index, so the dispense duration in milliseconds is passed
        /// through this separate setter.
        /// </summary>
        void SetNextDispenseDuration(double dispenseDurationMilliseconds);
    }
}
