/*
 * Imperial length unit for inches, converting to and from the millimetre base value.
 */
using System;

namespace BioAssemblyBot.Core.Units
{
    public class Inch : UnitOfMeasure
    {
        public Inch()
        {
            SystemOfMeasurement = UnitOfMeasure.SystemOfMeasure.Imperial;
            Type = UnitOfMeasure.TypeOfMeasure.Length;
        }

        public override double ToBaseMetric(double b) => 25.4 * b;

        /// <summary>
        /// 0.0393700787401575 is 1/25.4, so 25.4 mm returns 1 in.
        /// </summary>
        public override double FromBaseMetric(double v) => 0.0393700787401575 * v;

        public override String Abbreviation => "in";
        public override string ToString() => Abbreviation;
    }
}
