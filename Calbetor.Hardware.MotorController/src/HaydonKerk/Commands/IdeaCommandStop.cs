/*
 * Controlled stop command. The constructor checks end speed, deceleration rate, currents, delay
 * and step mode, then writes seven values, in parameter order and separated by commas, after the
 * symbol. The command counts 16 bytes toward program addresses.
 */
using System;
using System.Linq;

namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
    public sealed class IdeaCommandStop : IdeaCommand
    {
        private const string _symbol = "H";

        /// <summary>
        /// The accepted step modes are the powers of two from 1 through 64.
        /// </summary>
        private static readonly byte[] _validStepModes = { 1, 2, 4, 8, 16, 32, 64 };

        public IdeaCommandStop(int endSpeed, uint decelRate, ushort runCurrent, ushort holdCurrent, ushort decelCurrent,
                                        ushort delay, byte stepMode)
        {
            #region Parameter validation

            // End speed may be 0, or from 50 to 75000. Example: 40 throws, and 0 and 50 pass.
            // Negative values other than zero also throw.
            if (endSpeed != 0 && (endSpeed < 50 || endSpeed > 75000))
            {
                throw new ArgumentException($"Invalid end speed '{endSpeed}'.", nameof(endSpeed));
            }

            // A deceleration rate of zero skips the check. Otherwise it must be between 500 and
            // 16777215.
            if (decelRate != 0 && (decelRate < 500 || decelRate > 16777215))
            {
                throw new ArgumentException($"Invalid decel rate '{decelRate}'.", nameof(decelRate));
            }

            // Run and hold current may not exceed 3850. Decel current may go up to 5005.
            if (runCurrent > 3850) { throw new ArgumentException($"Invalid run current '{runCurrent}'.", nameof(runCurrent)); }
            if (holdCurrent > 3850) { throw new ArgumentException($"Invalid hold current '{holdCurrent}'.", nameof(holdCurrent)); }
            if (decelCurrent > 5005) { throw new ArgumentException($"Invalid decel current '{decelCurrent}'.", nameof(decelCurrent)); }

            // Delay must be between 50 and 300 inclusive.
            if (delay < 50 || delay > 300)
            {
                throw new ArgumentException($"Invalid delay '{delay}'.", nameof(delay));
            }

            // The step mode must be one of the listed powers of two.
            if (_validStepModes.All(validMode => validMode != stepMode))
            {
                throw new ArgumentException($"Invalid step mode '{stepMode}'.", nameof(stepMode));
            }

            #endregion

            this.Command = new[] { $"{_symbol}{endSpeed},{decelRate},{runCurrent},{holdCurrent},{decelCurrent},{delay},{stepMode}" };
        }

        public override string Symbol => _symbol;

        public override string[] Command { get; }

        public override byte Length => 16;
    }
}
