/*
 * Holds a tip's measured bounds as min/max pairs and derives their midpoints. The two-axis
 * constructor fills only X and Z. The six- and seven-argument constructors also fill Y and set
 * IsMultiAxis, which Center and the multi-axis ToString format depend on. Every value constructor
 * sets MaterialSlotIndex to 0 and throws ArgumentException when an interval's minimum exceeds its
 * maximum.
 */
using CALBETOR.Core.Geometry;
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Action.Parameters
{
    [DataContract]
    public class TipMeasurementResult
    {
        /// <summary>
        /// Sets X and Z to NaN, so Center2D of an unfilled result is NaN. Y bounds stay 0 and
        /// IsMultiAxis stays false.
        /// </summary>
        public TipMeasurementResult()
        {
            XMin = double.NaN; XMax = double.NaN;
            ZMin = double.NaN; ZMax = double.NaN;
        }

        public TipMeasurementResult(double xmin, double xmax, double zmin, double zmax)
        {
            MaterialSlotIndex = 0;
            XMin = xmin; XMax = xmax;
            ZMin = zmin; ZMax = zmax;
            // Equal bounds pass this check, and so do NaN bounds, since any comparison with NaN is
            // false. For example, XMin=2 with XMax=1 throws.
            if (XMin > XMax) throw new ArgumentException(
                string.Format("Invalid measurement interval in X: XMin={0}, XMax={1}",
                        xmin, xmax));
            if (ZMax < ZMin) throw new ArgumentException(
                string.Format("Invalid measurement interval in Z: ZMin={0}, ZMax={1}",
                        zmin, zmax));
        }

        public TipMeasurementResult(double xmin, double xmax, double ymin, double ymax, double zmin, double zmax)
        {
            IsMultiAxis = true;
            MaterialSlotIndex = 0;
            XMin = xmin; XMax = xmax;
            YMin = ymin; YMax = ymax;
            ZMin = zmin; ZMax = zmax;
            // The checks run only after every property is assigned, in X, Y, Z order, so the first
            // failing axis is the one named in the exception.
            if (XMin > XMax) throw new ArgumentException(
                string.Format("Invalid measurement interval in X: XMin={0}, XMax={1}",
                        xmin, xmax));
            if (YMin > YMax) throw new ArgumentException(
                string.Format("Invalid measurement interval in Y: YMin={0}, YMax={1}",
                        ymin, ymax));
            if (ZMax < ZMin) throw new ArgumentException(
                string.Format("Invalid measurement interval in Z: ZMin={0}, ZMax={1}",
                        zmin, zmax));
        }

        public TipMeasurementResult(double xmin, double xmax, double ymin, double ymax, double zmin, double zmax, Point3d secondTipToFirstTipTranslation)
        {
            IsMultiAxis = true;
            MaterialSlotIndex = 0;
            XMin = xmin; XMax = xmax;
            YMin = ymin; YMax = ymax;
            ZMin = zmin; ZMax = zmax;
            if (XMin > XMax) throw new ArgumentException(
                string.Format("Invalid measurement interval in X: XMin={0}, XMax={1}",
                        xmin, xmax));
            if (YMin > YMax) throw new ArgumentException(
                string.Format("Invalid measurement interval in Y: YMin={0}, YMax={1}",
                        ymin, ymax));
            if (ZMax < ZMin) throw new ArgumentException(
                string.Format("Invalid measurement interval in Z: ZMin={0}, ZMax={1}",
                        zmin, zmax));
        }

        /// <summary>
        /// True when Y bounds were measured, enabling the Y-based Center.
        /// </summary>
        [DataMember]
        public bool IsMultiAxis { get; set; }

        [DataMember]
        public int MaterialSlotIndex { get; set; }
        [DataMember]
        public double XMin { get; set; }
        [DataMember]
        public double XMax { get; set; }
        [DataMember]
        public double YMin { get; set; }
        [DataMember]
        public double YMax { get; set; }
        [DataMember]
        public double ZMin { get; set; }
        [DataMember]
        public double ZMax { get; set; }

        /// <summary>
        /// Midpoint of each interval; for example, XMin=1 and XMax=3 give X=2. Throws
        /// InvalidOperationException unless IsMultiAxis is true.
        /// </summary>
        public Point3d Center
        {
            get
            {
                if (!IsMultiAxis) throw new InvalidOperationException("Cannot call Center for non multiAxis tools.");
                return new Point3d(
                    XMin + (XMax - XMin) / 2.0f,
                    YMin + (YMax - YMin) / 2.0f,
                    ZMin + (ZMax - ZMin) / 2.0f);
            }
        }

        /// <summary>
        /// Uses only X and Z, so it also works for two-axis results. For example, XMin=0, XMax=4,
        /// ZMin=-2 and ZMax=0 give (2, -1).
        /// </summary>
        public PointXZ Center2D
        {
            get
            {
                return new PointXZ(
                    XMin + (XMax - XMin) / 2.0f,
                    ZMin + (ZMax - ZMin) / 2.0f);
            }
        }

        /// <summary>
        /// Multi-axis results show Z, X and Y bounds to four decimals plus Center. Other results
        /// show Z and X plus Center2D, so only multi-axis results call Center.
        /// </summary>
        public override string ToString()
        {
            if (IsMultiAxis) return string.Format("Z: [{0:f4}, {1:f4}], X: [{2:f4}, {3:f4}], Y: [{4:f4}, {5:f4}]", ZMin, ZMax, XMin, XMax, YMin, YMax) + 
                    string.Format(", Center: {0}", Center);
            return string.Format("Z: [{0:f4}, {1:f4}], X: [{2:f4}, {3:f4}], Center2D: {4}",
                ZMin, ZMax, XMin, XMax, Center2D);
        }

    }
}
