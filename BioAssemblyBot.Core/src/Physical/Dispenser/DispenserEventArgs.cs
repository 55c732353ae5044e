using BioAssemblyBot.Core.Calibration.Gpio;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.Physical.Dispenser
{
    /// <summary>Represents information about the current dispenser state.</summary>
    public class DispenserEventArgs : EventArgs
    {
        /// <summary>The target pressure of each dispensing channel, in kPa.</summary>
        public readonly IEnumerable<double> PressureSettings;
        
        /// <summary>The current output pressure of each dispensing channel, in kPa.</summary>
        public readonly IEnumerable<double> Pressures;

        /// <summary>The maximum allowed pressure, in kPa.</summary>
        public readonly double MaxPressure;

        /// <summary>The minimum allowed pressure, in kPa.</summary>
        public readonly double MinPressure;

        /// <summary>The current state of the dispenser.</summary>
        public readonly DispenserState State;

        /// <summary>The current state of the dispense command outputs.</summary>
        public readonly IEnumerable<OutputDigitalChannel> OutputChannels;

        /// <summary>Creates a new <see cref="DispenserEventArgs"/> with the provided values.</summary>
        /// <param name="pressureSettings">The target pressure of each dispensing channel, in kPa.</param>
        /// <param name="pressures">The current output pressure of each dispensing channel, in kPa.</param>
        /// <param name="maxPressure">The maximum allowed pressure, in kPa.</param>
        /// <param name="minPressure">The minimum allowed pressure, in kPa.</param>
        /// <param name="state">The current state of the dispenser.</param>
        /// <param name="channels">The current state of the dispense command outputs.</param>
        public DispenserEventArgs(
            IEnumerable<double> pressureSettings,
            IEnumerable<double> pressures,
            double maxPressure,
            double minPressure,
            DispenserState state,
            IEnumerable<OutputDigitalChannel> channels)
        {
            // Validation
            if (pressureSettings == null)
                throw new ArgumentNullException(nameof(pressureSettings));
            // Settings are checked before pressures, so when both are null or empty the exception
            // names pressureSettings.
            if (pressures == null)
                throw new ArgumentNullException(nameof(pressures));
            if (channels == null)
                throw new ArgumentNullException(nameof(channels));
            // Each input is enumerated several times here and once more by ToArray below, so a
            // lazy sequence runs its query again on every pass.
            if (!pressureSettings.Any())
                throw new ArgumentException("Pressures must be provided", nameof(pressureSettings));
            // Zero is allowed and only negative values are rejected; the two sequences are never
            // checked against each other for length or against the min and max limits.
            if (pressureSettings.Any(ps => ps < 0))
                throw new ArgumentException("Pressures must be greater than or equal to zero.", nameof(pressureSettings));
            if (!pressures.Any())
                throw new ArgumentException("Pressures must be provided", nameof(pressures));
            if (pressures.Any(ps => ps < 0))
                throw new ArgumentException("Pressures must be greater than or equal to zero.", nameof(pressures));
            if (minPressure < 0)
                throw new ArgumentException("Minimum pressure must be greater than or equal to zero.", nameof(minPressure));
            // Equal limits are rejected, so a range such as min 0, max 0 fails while min 0, max
            // 0.1 passes.
            if (maxPressure <= minPressure)
                throw new ArgumentException("Maximum pressure must be greater than minimum pressure.", nameof(maxPressure));
            if (!channels.Any())
                throw new ArgumentException("Channels must be provided", nameof(channels));
            // A null element throws ArgumentNullException rather than ArgumentException, so
            // callers that catch only the latter will miss it.
            if (channels.Any(ch => ch == null))
                throw new ArgumentNullException(nameof(channels), "Cannot have null channels.");

            // Assignments.
            Pressures = pressures.ToArray();
            PressureSettings = pressureSettings.ToArray();
            OutputChannels = channels.ToArray();
            MaxPressure = maxPressure;
            MinPressure = minPressure;
            State = state;
        }
    }
}
