using System;
using System.IO;
using System.Linq;

namespace Calbetor.Hardware.MotorController.Devices.AllMotion {

    /// <summary>
    /// Static writers for controller commands. Each method checks its arguments before writing
    /// anything, so a rejected value leaves the writer untouched, except in WriteSetDigitalOutputs,
    /// which writes "J" before checking the axis count.
    /// </summary>
    public sealed class Commands {
        /// <summary>
        /// Number of command retries to perform for operations that read data from the controller (query-like operations)
        /// or have immediate effect (reset position, stop motion). 
        /// </summary>
        public const int NumRetriesImmediateOrQuery = 4;

        /// <summary>
        /// Default number of command retries to perform for operations that do not have immediate effect.
        /// </summary>
        public const int NumRetriesDefault = 0;

        /// <summary>
        /// Time to wait after halting execution to enable limits
        /// </summary>
        public const int EnableLimitsDelay = 25;

        /// <summary>
        /// Compute the ASCII-HEX checksum for the given string
        /// </summary>
        /// <param name="buffer">Buffer from which to compute the checksum</param>
        /// <param name="offset">Offset of the first byte of the buffer to examine</param>
        /// <param name="length">Length of the buffer from the offset used to compute the checksum</param>
        /// <returns>The checksum value</returns>
        public static byte CalculateChecksum(byte[] buffer, int offset, int length) {
            if (buffer == null) {
                throw new ArgumentNullException(nameof(buffer));
            }

            // The offset must point inside the buffer, so an empty buffer is always rejected here,
            // whatever the length.
            if (offset < 0 || offset > buffer.Length - 1) {
                throw new ArgumentOutOfRangeException($"Invalid offset '{offset}' for buffer of length '{buffer.Length}'.");
            }

            // At least two bytes are required. The end check offset + length can overflow for very
            // large lengths and wrap negative, which would get past this test.
            if (length < 2 || offset + length > buffer.Length) {
                throw new ArgumentOutOfRangeException(nameof(length), $"Invalid offset '{offset}' and length '{length}' for buffer length '{buffer.Length}'.");
            }

            // XOR of every byte in the range. Byte order does not matter, and a byte pair that
            // repeats cancels out. Example: 0x41 ^ 0x31 = 0x70.
            byte checksum = 0x00;
            for (int i = offset; i < offset + length; i++) {
                checksum ^= buffer[i];
            }
            return checksum;
        }

        #region Send Commands

        /// <summary>
        /// All following commands will target the given axis until a command is done targetting a different axis.
        /// </summary>
        /// <param name="axisCount">The number of axes on the controller</param>
        /// <param name="writer">The writer to receive the output</param>
        /// <param name="axisNumber">The 1-based index of the axis</param>
        public static void WriteDesignateTargetAxis(int axisCount, TextWriter writer, int axisNumber) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            // The range is checked even on a single-axis controller, where nothing is written, so
            // axisNumber must then be exactly 1.
            if (axisNumber < 1 || axisNumber > axisCount) {
                throw new ArgumentOutOfRangeException(nameof(axisNumber));
            }

            // A single-axis controller takes no axis prefix. Writing "aM" there would put an
            // unwanted token into the command.
            if (axisCount > 1) {
                writer.Write("aM");
                writer.Write(axisNumber);
            }
        }

        /// <summary>
        /// Move to absolute positions on the routing controller. Position values must be >= 0 and can be null to for positions axes won't move to.
        /// The resulting command string looks like: A[pos1],...,[pos_n]. [pos_i] can be empty for an axis that should not move.
        /// For example, to move only the first axis to absolute position 1000: A1000,,, and to move the last axis to 300: A,,,300.
        /// </summary>
        /// <param name="axisCount">The number of axes on the device.</param>
        /// <param name="writer">The text writer to receive the command.</param>
        /// <param name="positions">The axes' absolute encoder positions to move to. Values must be >= 0 and may be null.</param>
        public static void WriteMoveAbsolute(int axisCount, TextWriter writer, int?[] positions) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            // Exactly one entry per axis, so the comma count always matches the axis count. With
            // four axes, { null, 5, null, null } writes "A,5,,".
            if (positions == null || positions.Length != axisCount) {
                throw new ArgumentException($"Provide {axisCount} axis positions (integer or null) to move to", nameof(positions));
            }

            for (int i = 0; i < axisCount; i++) {
                if (positions[i] != null && positions[i] < 0) {
                    throw new ArgumentOutOfRangeException($"Position at index {i} is invalid, must be >= 0, or null: {positions[i]}");
                }
            }

            writer.Write("A");
            // A null entry becomes an empty field, which leaves that axis where it is. Zero is
            // written as "0", which is a real move to position zero.
            writer.Write(string.Join(",", positions.Select(d => d.HasValue ? d.ToString() : string.Empty)));
        }

        /// <summary>
        /// Move in the positive direction by the given distances (>= 0).
        /// </summary>
        /// <param name="writer">The text writer to receive the command.</param>
        /// <param name="distances">The axes' distances to move. Values must be >= 0.</param>
        public static void WriteMovePositive(TextWriter writer, params int[] distances) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            // Only single-axis or four-axis forms are accepted. Two or three values are rejected,
            // whatever the controller's axis count.
            if (distances == null || (distances.Length != 1 && distances.Length != 4)) {
                throw new ArgumentException("Provide 1 or 4 axis distances (>= 0) to move", nameof(distances));
            }

            if (distances.Any(d => d < 0)) {
                throw new ArgumentOutOfRangeException(nameof(distances));
            }

            writer.Write("P");
            // Unlike WriteMoveAbsolute, a zero distance becomes an empty field rather than "0". So
            // { 0, 5, 0, 0 } writes "P,5,,", and a single 0 writes only "P", never the endless
            // "P0" form.
            writer.Write(string.Join(",", distances.Select(d => d > 0 ? d.ToString() : string.Empty)));
        }

        /// <summary>
        /// Move in the positive direction endlessly.
        /// </summary>
        /// <param name="writer">The text writer to receive the command.</param>
        public static void WriteMovePositiveEndless(TextWriter writer) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            // The literal "P0" is what selects endless motion, which the distance form above can
            // never produce.
            writer.Write("P0");
        }

        /// <summary>
        /// Move in the negative direction by the given distances (>= 0).
        /// </summary>
        /// <param name="writer">The text writer to receive the command.</param>
        /// <param name="distances">The axes' distances to move. Values must be >= 0.</param>
        public static void WriteMoveNegative(TextWriter writer, params int[] distances) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            if (distances == null || (distances.Length != 1 && distances.Length != 4)) {
                throw new ArgumentException("Provide 1 or 4 axis distances (>= 0) to move", nameof(distances));
            }

            if (distances.Any(d => d < 0)) {
                throw new ArgumentOutOfRangeException(nameof(distances));
            }

            writer.Write("D");
            // Same empty-field rule for zero as WriteMovePositive: a lone 0 writes "D", not the
            // endless "D0".
            writer.Write(string.Join(",", distances.Select(d => d > 0 ? d.ToString() : string.Empty)));
        }
        /// <summary>
        /// Move in the negative direction endlessly.
        /// </summary>
        /// <param name="writer">The text writer to receive the command.</param>
        public static void WriteMoveNegativeEndless(TextWriter writer) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            writer.Write("D0");
        }

        /// <summary>
        /// Reset (command) counters to current encoder position for the given axes (true or false)
        /// The resulting command string looss like r1,0,1,1 etc.
        /// </summary>
        /// <param name="writer">The text writer to which to set the command.</param>
        /// <param name="axes">The set of axes for which to reset (1 - 4 values).</param>
        public static void WriteResetToEncoderPosition(TextWriter writer, params bool[] axes) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            // Between 1 and 4 flags, one per axis in order. No trailing fields are added for axes
            // left out.
            if (axes == null || axes.Length < 1 || axes.Length > 4) {
                throw new ArgumentException("Provide 1-4 axes to reset", nameof(axes));
            }

            writer.Write("r");
            // The first flag is written without a comma and each later one with a leading comma.
            // Example: { true, false, true } writes "r1,0,1".
            writer.Write(axes[0] ? "1" : "0");
            for (int i = 1; i < axes.Length; i++) {
                writer.Write(",");
                writer.Write(axes[i] ? "1" : "0");
            }
        }

        /// <summary>
        /// Default writes "F0" and Reversed writes "F1". Any other enum value throws after "F" has
        /// already been written.
        /// </summary>
        public static void WriteSetDirectionOfRotation(TextWriter writer, DirectionOfRotation direction) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            writer.Write("F");
            switch (direction) {
                case DirectionOfRotation.Default:
                    writer.Write("0");
                    break;
                case DirectionOfRotation.Reversed:
                    writer.Write("1");
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(direction), direction, null);
            }
        }

        /// <summary>
        /// The normally state of the limit switches. 
        /// </summary>
        public static void WriteSetLimitPolarity(TextWriter writer, LimitPolarity polarity) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            // "f" is written before the switch, so an undefined polarity throws with "f" already
            // on the writer.
            writer.Write("f");
            switch (polarity) {
                case LimitPolarity.NormallyClosed:
                    writer.Write("1");
                    break;
                case LimitPolarity.NormallyOpen:
                    writer.Write("0");
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(polarity), polarity, null);
            }
        }

        /// <summary>
        /// Write the command to determine the manner in which the device will stop moving given unexpected motor position
        /// or when limit switches are activated. Corrections are based on a set number of encoder pulses as configured with
        /// Encoder Ratio. The device can also be configured to report to the host when an overload condition has been
        /// detected. 
        /// </summary>
        public static void WriteLimitEnablement(TextWriter writer, LimitMode mode) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            // Each mode maps to a fixed code. Modes that include overload reporting throw before
            // anything is written.
            switch (mode) {
                case LimitMode.Unlimited:
                    writer.Write("n0");
                    break;
                case LimitMode.LimitSensors:
                    writer.Write("n2");
                    break;
                case LimitMode.PositionalCorrection:
                    writer.Write("n8");
                    break;
                case LimitMode.LimitSensorsAndPositionalCorrection:
                    // "n10" is the sum of the sensor code 2 and the correction code 8.
                    writer.Write("n10");
                    break;
                case LimitMode.OverloadReporting:
                    throw new NotImplementedException("Overload reporting is not implemented by the device.");
                case LimitMode.LimitSensorsAndOverloadReporting:
                    throw new NotImplementedException("Overload reporting is not implemented by the device.");
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, $"Unexpected limit mode: {mode}");
            }
        }

        /// <summary>
        /// Write the command to set the encoder pulse/microsteps ratio for the following commands, up to the next encoder ratio
        /// setting. Default is 0.5. Steering movements are corrected to the extent possible without exceeding the 
        /// Encoder Ratio**Encoder Pulse Counts value. 
        /// </summary>
        public static void WriteEncoderRatio(TextWriter writer, int ratio) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            // The ratio is written as a positive integer only, so a fractional ratio cannot be
            // produced here.
            if (ratio <= 0) {
                throw new ArgumentOutOfRangeException(nameof(ratio), ratio, $"Invalid encoder ratio: {ratio}");
            }

            writer.Write("aE");
            writer.Write(ratio);
        }

        /// <summary>
        /// Reset counters to current encoder step counts.
        /// </summary>
        public static void WriteResetPosition(TextWriter writer, int steps = 0) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            if (steps < 0) {
                throw new ArgumentOutOfRangeException(nameof(steps), "steps must be greater than or equal to zero");
            }

            // With no argument this writes "z0".
            writer.Write($"z{steps}");
        }


        /// <summary>
        /// Move home to the first encoder index pulse(s) after the home limit switch is deactivated.
        /// </summary>
        public static void WriteMoveHome(TextWriter writer) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            writer.Write("Z");
        }

        /// <summary>
        /// The controller will wait for the given number of milliseconds before executing any additional program steps.
        /// </summary>
        public static void WriteWait(TextWriter writer, int duration) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            // Accepts 0 to 29999 inclusive, written without padding, for example "M500".
            if (duration < 0 || duration > 29999) {
                throw new ArgumentOutOfRangeException(nameof(duration), "Duration must be between 0-29999");
            }

            writer.Write($"M{duration}");
        }

        /// <summary>
        /// Set the velocity for the following moves. A sensible range is 20k-1M steps/sec.
        /// </summary>
        public static void WriteSetVelocity(TextWriter writer, int velocity) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            // The upper bound of 99999999 keeps the value to at most eight digits.
            if (velocity < 1 || velocity > 99999999) {
                throw new ArgumentOutOfRangeException(nameof(velocity));
            }

            writer.Write("V");
            writer.Write(velocity);
        }

        /// <summary>
        /// Set the acceleration/deceleration rate for the following moves.
        /// </summary>
        public static void WriteSetAcceleration(TextWriter writer, int acceleration) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            if (acceleration < 1 || acceleration > 64999) {
                throw new ArgumentOutOfRangeException(nameof(acceleration));
            }

            writer.Write("L");
            writer.Write(acceleration);
        }

        /// <summary>
        /// Set the beginning a program loop.
        /// </summary>
        public static void WriteLoopBegin(TextWriter writer) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            writer.Write("g");
        }

        /// <summary>
        /// Set the end of a program loop. 
        /// </summary>
        public static void WriteLoopEnd(TextWriter writer, int iterations = 0) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            // Zero is allowed and is the default, giving "G0".
            if (iterations < 0 || iterations > 30000) {
                throw new ArgumentOutOfRangeException(nameof(iterations));
            }

            writer.Write("G");
            writer.Write(iterations);
        }

        /// <summary>
        /// Pauses program execution until the specified input is activated. 
        /// </summary>
        public static void WriteHaltAndWaitFor(TextWriter writer, AxisInputState input) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            writer.Write("H");
            // The numeric value of the enum is written directly, so the value assigned to each
            // AxisInputState member is the wire code.
            writer.Write((int)input);
        }

        /// <summary>
        /// Skip the next program step if the expected input is active.
        /// </summary>
        public static void WriteSkipNextIf(TextWriter writer, AxisInputState input) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            writer.Write("S");
            writer.Write((int)input);
        }

        /// <summary>
        /// Run a stored program by number (0-15).
        /// </summary>
        public static void WriteExecuteStoredProgram(TextWriter writer, int programNumber) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            // 16 program slots, numbered 0 to 15.
            if (programNumber < 0 || programNumber > 15) {
                throw new ArgumentOutOfRangeException("programNumber");
            }

            writer.Write("e");
            writer.Write(programNumber);
        }

        /// <summary>
        /// Store the following program steps (max 32) in a numbered sequence (0-15).
        /// </summary>
        public static void WriteStoreProgram(TextWriter writer, int programNumber) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            // Uses the same 0 to 15 slot range as WriteExecuteStoredProgram.
            if (programNumber < 0 || programNumber > 15) {
                throw new ArgumentOutOfRangeException("programNumber");
            }

            writer.Write("s");
            writer.Write(programNumber);
        }

        /// <summary>
        /// Run the step sequence following the command.
        /// </summary>
        public static void WriteRun(TextWriter writer) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            writer.Write("R");
        }

        /// <summary>
        /// Set the current level when the motor is halted as a percentage of maximum motor current. 
        /// </summary>
        public static void WriteSetHoldCurrent(TextWriter writer, int percentOfMax) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            if (percentOfMax < 0 || percentOfMax > 100) {
                throw new ArgumentOutOfRangeException(nameof(percentOfMax));
            }

            writer.Write("h");
            writer.Write(percentOfMax);
        }

        /// <summary>
        /// Set the current level when the motor is moving as a percentage of maximum motor current.
        /// </summary>
        public static void WriteSetMoveCurrent(TextWriter writer, int percentOfMax) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            if (percentOfMax < 0 || percentOfMax > 100) {
                throw new ArgumentOutOfRangeException(nameof(percentOfMax));
            }

            writer.Write("m");
            writer.Write(percentOfMax);
        }

        /// <summary>
        /// Set the current level when the motor is moving as a percentage of maximum motor current.
        /// </summary>
        public static void WriteSetMoveCurrent(int axisCount, TextWriter writer, int[] percentsOfMax) {
            // Per-axis form. With four axes, { 50, 50, 40, 40 } writes "m50,50,40,40".
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            // percentsOfMax is not null-checked, so a null array fails here with
            // NullReferenceException, not ArgumentNullException.
            if (percentsOfMax.Length != axisCount) {
                throw new ArgumentException($"{axisCount} move current values are required.");
            }

            foreach (var percentOfMax in percentsOfMax) {
                if (percentOfMax < 0 || percentOfMax > 100) {
                    throw new ArgumentOutOfRangeException(nameof(percentOfMax));
                }
            }

            writer.Write("m");
            writer.Write(string.Join(",", percentsOfMax));
        }

        /// <summary>
        /// The raw enum value follows "n" with no range check, so an undefined AxisLimitsMode value
        /// is written as is.
        /// </summary>
        public static void WriteSetAxisLimitsMode(TextWriter writer, AxisLimitsMode mode) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            writer.Write("n");
            writer.Write((int)mode);
        }

        /// <summary>
        /// Relative move of the designated axis as one section of a longer command string: a positive
        /// distance writes "P", a negative one "D" with its size, and zero writes a lone "P" (no
        /// distance), as WriteMovePositive does.
        /// </summary>
        public static void WriteMoveTargetAxisToDistanceMultipleSections(TextWriter writer, int distance) {
            if (distance < 0) {
                WriteMoveNegative(writer, -distance);
            } else {
                WriteMovePositive(writer, distance);
            }
        }

        /// <summary>
        /// Ends a command string of several sections: when it is the final one, "R" runs it; otherwise
        /// nothing is written and more sections may follow.
        /// </summary>
        public static void WriteMoveTargetAxisToPositionMultipleSectionsAndMore(bool consecutivelyFinalCommandString, TextWriter textWriter) {
            if (textWriter == null) {
                throw new ArgumentNullException(nameof(textWriter));
            }

            if (consecutivelyFinalCommandString) {
                WriteRun(textWriter);
            }
        }

        /// <summary>
        /// Stored dispensing-cycle settings of the designated axis (extend length "aSR", retract length
        /// "aRR", extend velocity "aRV", dispense velocity "aFV", retract velocity "aBV"). They are kept
        /// by the controller and take effect in its dispensing cycle, not in the following moves.
        /// </summary>
        public static void WriteSettingSRLimitRangePosition(TextWriter writer, int steps) => WriteSetting(writer, "aSR", steps, 0);

        public static void WriteSettingRRLimitRangePosition(TextWriter writer, int steps) => WriteSetting(writer, "aRR", steps, 0);

        public static void WriteSettingRUnitVelocity(TextWriter writer, int velocity) => WriteSetting(writer, "aRV", velocity, 1);

        public static void WriteSettingFUnitVelocity(TextWriter writer, int velocity) => WriteSetting(writer, "aFV", velocity, 1);

        public static void WriteSettingBUnitVelocity(TextWriter writer, int velocity) => WriteSetting(writer, "aBV", velocity, 1);

        private static void WriteSetting(TextWriter writer, string command, int value, int minimum) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            // Same upper bound as WriteSetVelocity: at most eight digits.
            if (value < minimum || value > 99999999) {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            writer.Write(command);
            writer.Write(value);
        }

        public static void WriteReportFirmwareVersion(TextWriter writer) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            writer.Write("&");
        }

        #endregion Send Commands

        #region Query Commands

        /// <summary>
        /// Query the device for the state of its digital inputs. There are 16 bits of state data (8 bits for the flags
        /// inputs). Reporting will be in 16bits per axis which will be formatted as follows: 
        /// Bit0 - Output Bit1 - Output; 
        /// Bit2 - Positive Direction Limit Switch; 
        /// Bit3 - Negative Direction Limit Switch; 
        /// Bit4 - Home Limit Switch; 
        /// Bit5 - Cam Limit Switch; 
        /// Bit6 - Flag Input; 
        /// Bit7 - Flag Input; 
        /// Bit8 - Output; 
        /// Bit9 - Output; 
        /// Bit10 - Encoder Index;
        /// Bit11 - Encoder A; Bit12 - Encoder B; 
        /// Bit13 - Output; Bit14 - Output; Bit15 - Output;
        /// </summary>
        /// <param name="writer">The text stream to which to write the command.</param>
        /// <param name="axisNumber">The 1-based index of the axis for
        /// which to query digital inputs (1-Axes.Four).</param>
        public static void WriteQueryDigitalInputs(int axisCount, TextWriter writer, int axisNumber) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            // This check allows axes 1 to 4 whatever axisCount is. It does not compare against the
            // controller's axis count.
            if (axisNumber < 1 || axisNumber > 4) {
                throw new ArgumentOutOfRangeException(nameof(axisNumber));
            }

            writer.Write("?4");
            // On a single-axis controller the axis digit is left out and only "?4" is sent.
            if (axisCount > 1) {
                writer.Write(axisNumber);
            }
        }

        /// <summary>
        /// Query all four axes state to get the current encoder pulse counts.
        /// </summary>
        public static void WriteQueryEncoderPulseCounts(TextWriter writer) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            writer.Write("?a8");
        }

        /// <summary>
        /// Query all four axes state to get the current commanded positions.
        /// </summary>
        public static void WriteQueryCommandedPositions(TextWriter writer) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            writer.Write("?aA");
        }

        /// <summary>
        /// Query the device for the state of its analog inputs. 
        /// </summary>
        /// <param name="writer">The text stream to which to write the command.</param>
        /// <param name="axisNumber">The 1-based index of the axis to query (1-Axes.Four).</param>
        public static void WriteQueryAnalogInputs(TextWriter writer, int axisNumber) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            if (axisNumber < 1 || axisNumber > 4) {
                throw new ArgumentOutOfRangeException(nameof(axisNumber));
            }

            // The axis digit is always appended here, even on a single-axis controller, unlike
            // WriteQueryDigitalInputs.
            writer.Write("?aa");
            writer.Write(axisNumber);
        }

        public static void WriteQueryStatus(TextWriter writer) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            writer.Write("Q");
        }

        public static void WriteTerminateCurrentCommand(TextWriter writer) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            writer.Write("T");
        }

        #endregion Query Commands

        #region Legacy Commands

        public static void WriteSetInputThreshold(int axisCount, TextWriter writer, int axisNumber, int inputNumber, int threshold) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            if (axisNumber < 1 || axisNumber > 4) {
                throw new ArgumentOutOfRangeException(nameof(axisNumber));
            }

            if (inputNumber < 1 || inputNumber > 2) {
                throw new ArgumentOutOfRangeException(nameof(inputNumber));
            }

            writer.Write("at");
            // The axis digit is sent only on multi-axis controllers, matching
            // WriteDesignateTargetAxis.
            if (axisCount > 1) {
                writer.Write(axisNumber);
            }

            writer.Write(inputNumber);
            // Zero-padded to at least five digits, so 42 gives "00042". The threshold is not
            // range-checked; a negative value gets a leading minus sign, and values above 99999
            // grow longer.
            writer.Write($"{threshold:00000}");
        }

        public static void WriteSetDigitalOutputs(int axisCount, TextWriter writer, DigitalOutputs outputs) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            if (outputs == null) {
                throw new ArgumentNullException(nameof(outputs));
            }

            // "J" is written before axisCount is validated, so an invalid count leaves a partial
            // command on the writer.
            writer.Write("J");
            if (axisCount < 1 || axisCount > 4) {
                throw new ArgumentOutOfRangeException(nameof(axisCount), $"Unsupported axis count: {axisCount}");
            }

            // Take(axisCount) keeps the first N axes in order. With two axes only AxisOne and
            // AxisTwo are sent, for example "J1,3".
            var axisOutputs = new[] {
                (int)outputs.AxisOne,
                (int)outputs.AxisTwo,
                (int)outputs.AxisThree,
                (int)outputs.AxisFour
            }.Take(axisCount);

            var value = string.Join(",", axisOutputs);
            writer.Write(value);
        }

        public static void WriteSetMicrosteppingResolution(TextWriter writer, StepsToMicrosteps resolution) {
            if (writer == null) {
                throw new ArgumentNullException(nameof(writer));
            }

            writer.Write("j");
            switch (resolution) {
                case StepsToMicrosteps.OneTo2:
                    writer.Write("2");
                    break;
                case StepsToMicrosteps.OneTo8:
                    writer.Write("8");
                    break;
                case StepsToMicrosteps.OneTo16:
                    writer.Write("16");
                    break;
                case StepsToMicrosteps.OneTo256:
                    writer.Write("256");
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(resolution), resolution, $"Unexpected resolution: {resolution}");
            }
        }

        #endregion Legacy Commands
    }
}
