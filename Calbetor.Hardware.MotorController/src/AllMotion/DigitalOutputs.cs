/*
 * Holds one AxisDigitalOutputs value for each of four axes. Commands.WriteSetDigitalOutputs casts
 * these values to int in axis order and sends only the first axisCount of them.
 */
using Newtonsoft.Json;
using System;

namespace Calbetor.Hardware.MotorController.Devices.AllMotion {

    public sealed class DigitalOutputs {
        public DigitalOutputs() {
        }

        /// <summary>
        /// Kept out of JSON, so only the four axis properties are serialized. The index is 0-based:
        /// 0 is AxisOne and 3 is AxisFour, and any other value throws.
        /// </summary>
        [JsonIgnore]
        public AxisDigitalOutputs this[int index] {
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

        public AxisDigitalOutputs AxisOne { get; set; }
        public AxisDigitalOutputs AxisTwo { get; set; }
        public AxisDigitalOutputs AxisThree { get; set; }
        public AxisDigitalOutputs AxisFour { get; set; }
    }
}
