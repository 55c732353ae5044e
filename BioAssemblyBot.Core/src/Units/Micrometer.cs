/*
 * Metric length unit for micrometres, converting to and from the millimetre base value by a factor
 * of a thousand.
 */
using System;

namespace BioAssemblyBot.Core.Units
{
    public class Micrometer : UnitOfMeasure
    {
        public Micrometer()
        {
            SystemOfMeasurement = UnitOfMeasure.SystemOfMeasure.Metric;
            Type = UnitOfMeasure.TypeOfMeasure.Length;
        }

        /// <summary>
        /// Example: 500 μm becomes 0.5 mm.
        /// </summary>
        public override double ToBaseMetric(double b) => 0.001d * b;

        public override double FromBaseMetric(double v) => 1000d * v;

        public override String Abbreviation => "μm";
        public override string ToString() => Abbreviation;
    }
}
