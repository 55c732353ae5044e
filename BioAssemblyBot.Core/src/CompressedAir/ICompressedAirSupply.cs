/*
 * Contract for a compressed-air supply with several regulated lines, each addressed by an integer
 * line index. Its properties give the pressure range, line count, saved per-line settings, current
 * state and the robot digital outputs tied to the air. Events report setting changes and state
 * changes. The communication thread is started with a physical provider. Async methods then set,
 * read, dispense or stop per line, or reset the whole supply.
 */
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Physical;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.CompressedAir
{
    public interface ICompressedAirSupply
    {
        #region Events
        event EventHandler<PressureSettingChangedEventArgs> CompressedAirPressureSettingChanged;

        event EventHandler<EventArgs> CompressedAirSupplyStateChanged;
        #endregion

        /// <summary>
        /// Pressure bounds; ResetCompressedAirPressureAsync brings every regulator back to the
        /// minimum.
        /// </summary>
        double CompressedAirMaximumPressure { get; }
        double CompressedAirMinimumPressure { get; }

        /// <summary>
        /// CM-5 has 2 ports. CM-5EX has 5 ports.
        /// </summary>
        int CompressedAirLineCount { get; }

        /// <summary>
        /// Persisted pressure setting for each compressed air line.
        /// </summary>
        IEnumerable<double> CompressedAirPressureSettings { get; }

        CompressedAirSupplyState CompressedAirSupplyState { get; }

        IEnumerable<OutputDigitalChannel> CompressedAirRobotOutputChannels { get; }

        #region Methods
        void StartCompressedAirSupplyCommunicationThread(IPhysicalProvider physicalProvider);

        /// <summary>
        /// The returned bool reports whether the pressure was applied to the line at airLineIndex.
        /// </summary>
        Task<bool> SetCompressedAirPressureAsync(double pressure, int airLineIndex);
        Task<double> GetCompressedAirPressureAsync(int airLineIndex);

        /// <summary>
        /// Dispense and stop each act on a single line by index.
        /// </summary>
        Task DispenseCompressedAirAsync(int airLineIndex);
        Task StopDispensingCompressedAirAsync(int airLineIndex);

        /// <summary> Reset all regulators to the baseline of <see cref="CompressedAirMinimumPressure"/>. </summary>
        Task ResetCompressedAirPressureAsync();
        /// <summary>
        /// Resets the supply itself, apart from ResetCompressedAirPressureAsync, which only lowers
        /// pressures to the minimum.
        /// </summary>
        Task ResetCompressedAirSupplyAsync();
        #endregion
    }
}
