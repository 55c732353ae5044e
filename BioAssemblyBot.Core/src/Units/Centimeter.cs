/*
 * Metric length unit for centimetres, converting to and from the millimetre base value by a factor
 * of ten.
 */
using System;

namespace BioAssemblyBot.Core.Units
{
    public class Centimeter : UnitOfMeasure
    {
        public Centimeter()
        {
            SystemOfMeasurement = UnitOfMeasure.SystemOfMeasure.Metric;
            Type = UnitOfMeasure.TypeOfMeasure.Length;
        }

        /// <summary>
        /// Example: 2.5 cm becomes 25 mm, and 25 mm returns 2.5 cm.
        /// </summary>
        public override double ToBaseMetric(double b) => 10d * b;

        public override double FromBaseMetric(double v) => 0.1 * v;

        public override String Abbreviation => "cm";
        public override string ToString() => Abbreviation;
    }
}
