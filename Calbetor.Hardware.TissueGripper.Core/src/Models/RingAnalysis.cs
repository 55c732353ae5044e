/*
 * Metrics for a ring: contiguity, diameter, thickness, area, perimeter and circularity. Each
 * number is -1 until set, and there is an error message.
 */
using System;

namespace Calbetor.Hardware.TissueGripper.Core.Models
{
    public class RingAnalysis
    {
        public bool IsContiguous { get; set; }        
        public double AvgDiameter { get; set; } = -1;
        public double AvgThickness { get; set; } = -1;
        public double Area { get; set; } = -1;
        public double Perimeter { get; set; } = -1;
        /// <summary>
        /// CalculateCircularity gives 1 for a circle of radius 1, which has area π and perimeter
        /// 2π. A unit square gives 4π/16 ≈ 0.785.
        /// </summary>
        public double Circularity { get; set; } = -1;
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// Computes the circularity from the provided area and perimeter metrics.
        /// </summary>
        public static double CalculateCircularity(double area, double perimeter) => (4 * Math.PI * area) / Math.Pow(perimeter, 2);
    }
}
