/*
 * Holds an XML-serializable point with a pressure percentage, and can turn it into a plain
 * Point3d.
 */
using System;
using System.Xml.Serialization;
using log4net;

namespace CALBETOR.Core.Geometry
{
	[Serializable]
	public class PressurePoint
	{
		[XmlAttribute]
		public double PressurePercentage { get; set; }

		[XmlAttribute]
		public float X { get; set; }

		[XmlAttribute]
		public float Y { get; set; }

		[XmlAttribute]
		public float Z { get; set; }

		public PressurePoint()
		{
		}

		public PressurePoint(int d, float x, float y, float z, double pressurePercentage)
		{
			PressurePercentage = pressurePercentage;
			X = x;
			Y = y;
			Z = z;
		}

		/// <summary>
		/// The interpolated string formats each number with the current culture's defaults.
		/// </summary>
		public override string ToString()
		{
			return $"X:={X} Y:={Y} Z:={Z} PressurePercentage:={PressurePercentage}";
		}

        /// <summary>
        /// PressurePercentage is dropped here; only X, Y and Z carry over.
        /// </summary>
        public Point3d ToPoint()
        {
            return new Point3d(X, Y, Z);
        }
    }
}
