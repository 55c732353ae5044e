/*
 * Holds up to four optional axis positions taken from an integer array, with one nullable field
 * per axis and an indexer that maps positions 0 to 3 onto those fields. Axes the array does not
 * reach stay null. The indexer is marked JsonIgnore, so serialization sees only the four fields.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Calbetor.Hardware.MotorController.Devices.AllMotion
{
    public readonly struct CommandedPositions
    {
        public readonly int? AxisOne;

        public readonly int? AxisTwo;

        public readonly int? AxisThree;

        public readonly int? AxisFour;

        public CommandedPositions(int[] positions)
        {
            // Count() here is the LINQ extension over the array, so a null array throws before any
            // field is set. Example: {100, 200} gives AxisOne 100, AxisTwo 200, and AxisThree and
            // AxisFour null.
            var numAxes = positions.Count();

            AxisOne = numAxes >= 1 ? (int?)positions[0] : null;
            AxisTwo = numAxes >= 2 ? (int?)positions[1] : null;
            AxisThree = numAxes >= 3 ? (int?)positions[2] : null;
            AxisFour = numAxes >= 4 ? (int?)positions[3] : null;

            // This check runs after the fields are assigned, but the exception abandons the value,
            // so an array of five or more entries never yields a struct.
            if (numAxes >= 5) { throw new NotImplementedException($"Don't recognize a device with {numAxes} axes; new device?  Needs implementation if so."); }
        }

        [JsonIgnore]
        public int? this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0:
                        return this.AxisOne;
                    case 1:
                        return this.AxisTwo;
                    case 2:
                        return this.AxisThree;
                    case 3:
                        return this.AxisFour;
                    default:
                        // Only 0 to 3 are valid. Any other index throws, even though a missing
                        // axis within that range returns null.
                        throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }
    }
}
