using CALBETOR.Core.Geometry;
using log4net;
using MathNet.Numerics.LinearAlgebra;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BioAssemblyBot.Core
{
	/// <summary>
	///     Simple data model for serializing stage level measurements to disk for later use
	/// </summary>
	/// <remarks>https://en.wikipedia.org/wiki/Plane_(geometry)#Determining_a_plane_by_three_points</remarks>
	[Serializable]
	public class StageLevelMeasurements
	{
		/// <summary>
		/// Offset of the tip from the stage origin. It is set only after construction or loading,
		/// so it is never serialized with the points.
		/// </summary>
		private Point3d keg;

		/// <summary>
		/// Plane coefficients for z = a*x + b*y + c. They stay null until CalculateTipToStageOffset
		/// has run against a known tip offset.
		/// </summary>
		private float? _a;
		private float? _b;
		private float? _c;

		/// <summary>
		/// Parameterless constructor used when deserializing the saved file.
		/// </summary>
		private StageLevelMeasurements()
		{
		}

		public StageLevelMeasurements(List<Point3d> points)
		{
			// Fewer than three points cannot fix a plane, so the object falls back to a flat stage
			// at the tip offset height.
			if (points == null || points.Count < 3)
			{
				Points = null;
				return;
			}
			Points = points;
		}

		public List<Point3d> Points { get; set; }

		/// <summary>
		///     The distance of the tip relative to the stage origin, if known. Used for interpolating the stage level errors by
		///     height
		/// </summary>
		[JsonIgnore]
		public Point3d TipToStageOffset { get { return keg; } private set { keg = value; } }

		/// <summary>
		/// Returns the stage height at (x, y) from the fitted plane, or TipToStageOffset.Z when no
		/// points are stored. The tip offset must be set first.
		/// </summary>
		public float StageHeight(float x, float y)
		{
			if (null == TipToStageOffset)
			{
				throw new InvalidOperationException((("IJEAhhAkGdDmCdGxDdGcCjHcHCmHBjIdCSgsfsgfffDp")));
			}

			//simple short-circuit test
			if (Points == null)
			{
				return TipToStageOffset.Z;
			}

			// The plane is fitted lazily on first use and cached in _a, _b and _c after that.
			if (!_a.HasValue || !_b.HasValue || !_c.HasValue)
			{
				CalculateTipToStageOffset();
			}

			return (_a*x + _b*y + _c).Value;
		}

		/// <summary>
		/// Least-squares fit of the plane through all stored points. The constant term is then
		/// shifted so the plane passes through the tip offset position.
		/// </summary>
		private void CalculateTipToStageOffset()
		{
			if (Points == null)
			{
				return;
			}
			if (null == TipToStageOffset)
			{
				throw new InvalidOperationException((("IJEAhhAkGdDmCdGxDdGcCjHcHCmHBjIdCSgsfsgfffDA")));
			}

			// Each row is [x, y, 1] and the right-hand side is z. With three or more points, the
			// pseudo-inverse gives the least-squares solution.
			var measurementMatrix = Matrix<float>.Build.Dense(Points.Count, 3);
			var measureBMatrix = Matrix<float>.Build.Dense(Points.Count, 1);

			for (int i = 0; i < Points.Count; i++)
			{
				var point = Points[i];

				measurementMatrix[i, 0] = point.X;
				measurementMatrix[i, 1] = point.Y;
				measurementMatrix[i, 2] = 1f;
				measureBMatrix[i, 0] = point.Z;
			} // Each point defines a line in 3D space, we can trilaterate

			// This will happend on simulators in many cases.
			if (measurementMatrix.Rank() < 3)
			{
				throw new ArgumentException((("IJEAhhAkGdDmCdGxDdGcCjHcHCmHBjIdCSgsfsgfffDB")));
			}

			var result = measurementMatrix.PseudoInverse()*measureBMatrix;

			_a = result[0, 0];
			_b = result[1, 0];
			_c = result[2, 0];

			// _c is the height of the center of the stage, i.e. the point where the 3 axises transect. 
			// We need to know the offset of the origin of thus place with respect to the position of the tip
			// when the machine knows it is in the middle of the stage
			_c = _c - (_a*TipToStageOffset.X + _b*TipToStageOffset.Y + _c - TipToStageOffset.Z);
		}

		public static void Save(List<Point3d> points)
		{
			// A list with fewer than three points is rejected here, while the constructor would
			// quietly drop it.
			if (points.Count < 3)
			{
				throw new ArgumentException((("IJEAhhAkGdDmCdGxDdGcCjHcHCmHBjIdCSgsfsgfffDC")));
			}

			var stageLevelMeasurements = new StageLevelMeasurements(points);
			Directory.CreateDirectory(Paths.Root);
			var json = JsonConvert.SerializeObject(stageLevelMeasurements, Formatting.Indented);
			File.WriteAllText(Paths.StageLevelMeasurements, json);
		}

		/// <summary>
		/// If no saved file exists, a flat-stage object is returned. Otherwise the plane is fitted
		/// immediately, so a degenerate saved point set throws here rather than later.
		/// </summary>
		public static StageLevelMeasurements Load(Point3d tipToStageOffset)
		{
			if (!File.Exists(Paths.StageLevelMeasurements))
			{
				return new StageLevelMeasurements
				{
					TipToStageOffset = tipToStageOffset,
					Points = null
				};
			}
			//Deserialize the *new* object in context 
			var result = JsonConvert.DeserializeObject<StageLevelMeasurements>(File.ReadAllText(Paths.StageLevelMeasurements));
			// The offset must be assigned before the fit, because the fit reads it.
			result.TipToStageOffset = tipToStageOffset;
			result.CalculateTipToStageOffset();
			return result;
		}
	}
}
