/*
 * Metric length unit for millimetres, the base unit itself, so both conversions return their input
 * unchanged.
 */
using System;

namespace BioAssemblyBot.Core.Units
{
    public class Millimetre : UnitOfMeasure
    {
        /// <summary>
        /// GetOfType matches on the Length type set here after creating the class by reflection.
        /// </summary>
        public Millimetre()
        {
            SystemOfMeasurement = UnitOfMeasure.SystemOfMeasure.Metric;
            Type = UnitOfMeasure.TypeOfMeasure.Length;
        }

        public override double ToBaseMetric(double b) => b;

        public override double FromBaseMetric(double v) => v;

        public override String Abbreviation => "mm";
        public override string ToString() => Abbreviation;
    }
}
