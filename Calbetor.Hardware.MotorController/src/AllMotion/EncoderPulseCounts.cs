/*
 * An immutable snapshot of one encoder pulse count for each of four axes. The constructor fills it
 * in axis order, and the counts are read by name or by 0-based index.
 */
using Newtonsoft.Json;
using System;

namespace Calbetor.Hardware.MotorController.Devices.AllMotion {

    public readonly struct EncoderPulseCounts {

        public EncoderPulseCounts(int one, int two, int three, int four) {
            AxisOne = one;
            AxisTwo = two;
            AxisThree = three;
            AxisFour = four;
        }

        /// <summary>
        /// Kept out of JSON, so only the four fields are written. Index 1 returns AxisTwo, and any
        /// index outside 0-3 throws ArgumentOutOfRangeException.
        /// </summary>
        [JsonIgnore]
        public int this[int index] {
            get {
                switch (index) {
                    case 0:
                        return AxisOne;
                    case 1:
                        return AxisTwo;
                    case 2:
                        return AxisThree;
                    case 3:
                        return AxisFour;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }
        /// <summary>
        /// These fields can be set only through the constructor.
        /// </summary>
        public readonly int AxisOne;
        public readonly int AxisTwo;
        public readonly int AxisThree;
        public readonly int AxisFour;
    }
}
