/*
 * Constant-speed motion command. The constructor range-checks rates, currents, delay and step
 * mode, then writes all eleven values, in parameter order and separated by commas, after the
 * symbol on one line. The three speeds are passed through without checks. The command counts 28
 * bytes toward program addresses.
 */
using System;
using System.Linq;

namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
    public sealed class IdeaCommandGoAtSpeed : IdeaCommand
    {
        private const string _symbol = "Q";

        /// <summary>
        /// The accepted step modes are the powers of two from 1 through 64.
        /// </summary>
        private static readonly byte[] _validStepModes = { 1, 2, 4, 8, 16, 32, 64 };

        public IdeaCommandGoAtSpeed(int runSpeed, int startSpeed, int endSpeed,
                                        uint accelRate, uint decelRate,
                                        ushort runCurrent, ushort holdCurrent, ushort accelCurrent, ushort decelCurrent,
                                        ushort delay, byte stepMode)
        {
            #region Parameter validation

            // Zero skips the range check. Any other rate must lie between 500 and 16777215
            // inclusive, the largest unsigned 24-bit value.
            if (accelRate != 0 && (accelRate < 500 || accelRate > 16777215))
            {
                throw new ArgumentException($"Invalid accel rate '{accelRate}'.", nameof(accelRate));
            }

            // Deceleration rate follows the same rule: zero, or 500 to 16777215.
            if (decelRate != 0 && (decelRate < 500 || decelRate > 16777215))
            {
                throw new ArgumentException($"Invalid decel rate '{decelRate}'.", nameof(decelRate));
            }

            // The parameters are unsigned, so only upper limits need checking: 3850 for run and
            // hold current, 5005 for accel and decel current.
            if (runCurrent > 3850) { throw new ArgumentException($"Invalid run current '{runCurrent}'.", nameof(runCurrent)); }
            if (holdCurrent > 3850) { throw new ArgumentException($"Invalid hold current '{holdCurrent}'.", nameof(holdCurrent)); }
            if (accelCurrent > 5005) { throw new ArgumentException($"Invalid accel current '{accelCurrent}'.", nameof(accelCurrent)); }
            if (decelCurrent > 5005) { throw new ArgumentException($"Invalid decel current '{decelCurrent}'.", nameof(decelCurrent)); }

            // Delay must be between 50 and 300 inclusive. Zero is not allowed here.
            if (delay < 50 || delay > 300)
            {
                throw new ArgumentException($"Invalid delay '{delay}'.", nameof(delay));
            }

            // All() is true only when no valid mode matches. Example: a step mode of 3 throws, and
            // 8 passes.
            if (_validStepModes.All(validMode => validMode != stepMode))
            {
                throw new ArgumentException($"Invalid step mode '{stepMode}'.", nameof(stepMode));
            }

            #endregion

            // Example: speeds 1000, 100 and 100 with both rates 0 produce a line that starts
            // "Q1000,100,100,0,0,".
            this.Command = new[]
            {
                $"{_symbol}{runSpeed},{startSpeed},{endSpeed},{accelRate},{decelRate},{runCurrent},{holdCurrent},{accelCurrent},{decelCurrent},{delay},{stepMode}"
            };
        }

        public override string Symbol => _symbol;

        public override string[] Command { get; }

        public override byte Length => 28;
    }
}
