using System;

namespace BioAssemblyBot.Core.MathHelper
{
    /// <summary>
    /// Shadows System.Math inside this namespace, so the BCL version must be written with its full
    /// name here.
    /// </summary>
    public static class Math
    {
        /// <summary>
        /// Performs linear interpolation between start and end at the given range.
        /// </summary>
        /// <param name="start">Start number</param>
        /// <param name="end">End number</param>
        /// <param name="range">The interpolation range. Must be between 0 and 1</param>
        /// <returns></returns>
        public static float Lerp(float start, float end, float range)
        {
            // Exclusive check: 0 and 1 are allowed, and NaN passes through because every
            // comparison with it is false.
            if (range > 1 || range < 0)
            {
                throw new Exception($"Range ({range}) must be between 0 and 1");
            }

            // Example: start 10, end 20, range 0.25 gives 20*0.25 + 10*0.75 = 12.5.
            return end * range + start * (1-range);
        }

        /// <summary>
        /// Given a range with minimum value 'start' and max value 'end', determines what fraction 
        /// of the range value falls.
        /// </summary>
        /// <param name="start">min value of range</param>
        /// <param name="end">max value of range</param>
        /// <param name="value">value to test</param>
        /// <returns></returns>
        public static float LerpRange(float start, float end, float value)
        {
            // The range check comes first, so when start equals end only value == start reaches
            // the equality error.
            if (value < start || value > end)
            {
                throw new Exception($"Value ({value}) must be within range ({start}, {end})");
            }

            if (start == end)
            {
                throw new Exception($"Start and end values must not be equal ({start})");
            }

            // Example: start 10, end 20, value 12.5 gives 0.25, the inverse of Lerp.
            return (value - start) / (end - start);
        }
    }
}
