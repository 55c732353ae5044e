/*
 * Extension methods that append G-code and M-code command text to a StringBuilder. Moves take
 * speeds in mm per second and emit whole mm-per-minute feed rates through mmPerMinute, with
 * coordinates printed to three decimals. Mode, homing and machine commands end with a newline, but
 * the move and dwell emitters do not, so line breaks after them are up to the caller. ToolChange
 * combines SetCoordinateMode and GoLinearlyXY to clear the stage before its M6 command.
 */
using System;
using System.ComponentModel;
using System.Text;

namespace BioAssemblyBot.Printing.GCode {
    public static class GCodes {
        /// <summary>
        /// Multiplies by 60 and truncates toward zero: 12.345 mm/s becomes 740.7 and then 740.
        /// </summary>
        public static int mmPerMinute(this double mmPerSec) => (int)(mmPerSec * 60);

        /// <summary>
        /// Rapid G0 move to X, Y and Z; no trailing newline is appended.
        /// </summary>
        public static void GoQuickly(this StringBuilder builder, double x, double y, double z, double velocity) {
            builder.Append(string.Format("G0 X{0:0.000} Y{1:0.000} Z{2:0.000} F{3:0}",
                                         x, y, z, velocity.mmPerMinute()));
        }

        public static void GoLinearly(this StringBuilder builder, double x, double y, double z, double velocity) {
            builder.Append(string.Format("G1 X{0:0.000} Y{1:0.000} Z{2:0.000} F{3:0}",
                                         x, y, z, velocity.mmPerMinute()));
        }

        /// <summary>
        /// Writes a G1 with no Z word, so only X and Y are commanded.
        /// </summary>
        public static void GoLinearlyXY(this StringBuilder builder, double x, double y, double velocity) {
            builder.Append(string.Format("G1 X{0:0.000} Y{1:0.000} F{2:0}",
                                         x, y, velocity.mmPerMinute()));
        }

        public static void Dwell(this StringBuilder builder, int duration) {
            builder.Append(string.Format("G4 P{0:0}", duration));
        }

        /// <summary>
        /// Homing all three axes emits the single form with T. Any other choice lists only the
        /// chosen axis letters, so Home(false, false) gives G28 Z, and all three false writes just
        /// "G28 " and a newline.
        /// </summary>
        public static void Home(this StringBuilder builder, bool x = true, bool y = true, bool z = true) {
            if (x && y && z) {
                builder.Append("G28 T\n");
            } else {
                builder.Append("G28 ");
                if (x) { builder.Append('X'); }
                if (y) { builder.Append('Y'); }
                if (z) { builder.Append('Z'); }
                builder.Append('\n');
            }
        }

        /// <summary>
        /// Same axis-selection rules as Home, but using G28.0.
        /// </summary>
        public static void HomeWithoutReferenceAdjustment(this StringBuilder builder, bool x = true, bool y = true, bool z = true) {
            if (x && y && z) {
                builder.Append("G28.0 T\n");
            } else {
                builder.Append("G28.0 ");
                if (x) { builder.Append('X'); }
                if (y) { builder.Append('Y'); }
                if (z) { builder.Append('Z'); }
                builder.Append('\n');
            }
        }

        public static void HomeWhileMeasuringRAxisLength(this StringBuilder builder) {
            builder.Append("G36 H X\n");
        }

        public static void HomeWithoutRadiusOffset(this StringBuilder builder) {
            builder.Append("G28.0 T\n");
        }

        public static void EnableMotors(this StringBuilder builder) {
            builder.Append("M17\n");
        }

        public static void DisableMotors(this StringBuilder builder) {
            builder.Append("M200\n");
        }

        public static void SetStageHeatingTemperature(this StringBuilder builder, double temperature) {
            // The 0 format rounds the temperature to a whole number.
            builder.Append(string.Format("M155 S{0:0}\n", temperature));
        }

        public static void SetPressure(this StringBuilder builder, double pressure) {
            // The 000 format rounds to a whole number and pads to at least three digits: 5 becomes
            // S005 and 90 becomes S090.
            builder.Append(string.Format("M200 S{0:000}\n", pressure));
        }

        public static void Reset(this StringBuilder builder) {
            builder.Append("M999\n");
        }

        public static void ToolChange(this StringBuilder builder, int toolIndex, bool engageTurret = true, bool moveOffStage = true) {
            // Moving off stage first forces absolute mode, then travels in XY to (-75, 75) at 33
            // mm/s, which is F1980. The explicit newline ends that move line because GoLinearlyXY
            // adds none.
            if (moveOffStage) {
                builder.SetCoordinateMode(CoordinateMode.Absolute);
                builder.GoLinearlyXY(-75, 75, 33);
                builder.Append('\n');
            }
            // Without turret engagement the index is offset by 100, so tool 2 is sent as M6 T102.
            if (!engageTurret) {
                toolIndex += 100;
            }
            builder.Append(string.Format("M6 T{0}\n", toolIndex));
        }

        public static void RestoreLastMeasuredToolOffset(this StringBuilder builder) {
            builder.Append("G43\n");
        }

        public static void DisableMotor(this StringBuilder builder, Motor motor) {
            // Reads the DescriptionAttribute on the enum member by reflection. A member with no
            // description, or an empty one, throws NotSupportedException instead of emitting a
            // command.
            var fieldInfo = typeof(Motor).GetMember(motor.ToString());
            var attributes = fieldInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
            var description = attributes.Length > 0 ? ((DescriptionAttribute)attributes[0]).Description : string.Empty;
            if (description == string.Empty) {
                throw new NotSupportedException(string.Format("Description of motor {0} could not be found", motor));
            }
            builder.Append("M Motor Name: " + description + " Off\n");
        }

        public static void SetCoordinateUnits(this StringBuilder builder, CoordinateUnitMode coordinateUnitMode) {
            // Only inches and millimeters are mapped; Unknown and any undefined value throw.
            switch (coordinateUnitMode) {
                case CoordinateUnitMode.Inches:
                    builder.Append("G20\n");
                    break;
                case CoordinateUnitMode.Millimeters:
                    builder.Append("G21\n");
                    break;
                case CoordinateUnitMode.Unknown:
                default:
                    throw new NotSupportedException(string.Format("Coordinate unit mode {0} not supported", coordinateUnitMode));
            }
        }

        /// <summary>
        /// Same rule as SetCoordinateUnits: only absolute and relative modes are accepted.
        /// </summary>
        public static void SetCoordinateMode(this StringBuilder builder, CoordinateMode coordinateMode) {
            switch (coordinateMode) {
                case CoordinateMode.Absolute:
                    builder.Append("G90\n");
                    break;
                case CoordinateMode.Relative:
                    builder.Append("G91\n");
                    break;
                case CoordinateMode.Unknown:
                default:
                    throw new NotSupportedException(string.Format("Coordinate mode {0} not supported", coordinateMode));
            }
        }

        public static void TipDetect(this StringBuilder builder) {
            builder.Append("M8 N1\n");
        }

        public static void TipDetectSensors(this StringBuilder builder) {
            builder.Append("M9\n");
        }

        public static void BackOutOfTipDetector(this StringBuilder builder) {
            builder.Append("M9\n");
        }
    }
}
