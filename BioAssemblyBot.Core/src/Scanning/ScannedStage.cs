/*
 * Fits a plane to a stage's own height-map scan and gives the stage surface height at any X and Y.
 * GetHeight first calls LoadStageScan, which rereads the stage scan file unless it was written
 * before the last load. It filters out stray readings, takes three corner points to derive the
 * plane normal and a point near the centre as the reference, then records the load time. GetHeight
 * then solves the plane equation for Z, and each instance keeps its own fit in its fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Physical;
using Newtonsoft.Json;
using Vector = CALBETOR.Core.Geometry.Vector;

namespace BioAssemblyBot.Core.Scanning
{
	/// <summary>
	/// Represents a scanned stage.
	/// </summary>
	public class ScannedStage
	{
		private readonly IStage _stage;

		private Point3d _referencePoint;

		private Vector _normal;

		/// <summary>
		/// MinValue makes the first LoadStageScan read the file, since no write time is earlier
		/// than it.
		/// </summary>
		private DateTime _loadedAt = DateTime.MinValue;

		/// <summary>
		/// Initializes a new instance of the <see cref="ScannedStage"/> class.
		/// </summary>
		/// <param name="stage">The stage.</param>
		public ScannedStage(IStage stage)
		{
			_stage = stage;

			if (_stage == null)
				throw new ArgumentNullException("stage");
		}

		/// <summary>
		/// Loads the stage scan.
		/// </summary>
		private void LoadStageScan()
		{
			var filename = Paths.CreateFilename(Paths.StageHeightmap, _stage);
			var data = new FileInfo(filename);

			if (!data.Exists)
			{
				throw new InvalidOperationException("Unable to find: " + filename);
			}

			if (data.LastWriteTime < _loadedAt)
			{
				return;
			}

			var rawData = JsonConvert.DeserializeObject<ScanData>(File.ReadAllText(filename));

            // Keeps readings with a valid height, a distance within 5 of zero and a positive
            // surface height (ScanHeight minus Distance); Average below throws if none pass.
            var results = (from v in rawData.Values
                           where !double.IsNaN(v.ScanHeight) &&
                           Math.Abs(v.Distance) < 5 &&
                           (v.ScanHeight - v.Distance > 0)
                           select v).ToList();
            var averageDistance = results.Select(d => d.Distance).Average();
            var averageScanHeight = results.Select(d => d.ScanHeight).Average();
            // Drops readings whose scan height is 1 or more away from the average; fewer than 25
            // remaining counts as too uncertain.
            var valueCenterScans = (from v in results
                                    where Math.Abs(v.ScanHeight - averageScanHeight) < 1
                                    select v).ToList();
			if (valueCenterScans.Count < 25)
			{
				throw new InvalidOperationException("Certainty is not high enough to determine heights in [" + filename);
			}

			// For three stage corners (min X/max Y, min X/min Y, max X/min Y), takes the 5
			// readings nearest each corner.
			var upperScans = LowestScansInArea(_stage.Bounds.MinPoint.X, _stage.Bounds.MaxPoint.Y, 5, valueCenterScans);
			var lowerLeftScans = LowestScansInArea(_stage.Bounds.MinPoint.X, _stage.Bounds.MinPoint.Y, 5, valueCenterScans);
			var lowerRightScans = LowestScansInArea(_stage.Bounds.MaxPoint.X, _stage.Bounds.MinPoint.Y, 5, valueCenterScans);

			// Within each corner group, picks the single reading nearest the group's mean
			// position.
			var upperPoint = this.LowestScansInArea(upperScans.Select(d => d.X).Average(), upperScans.Select(d => d.Y).Average(), 1, upperScans).First();
			var lowerLeftPoint = this.LowestScansInArea(lowerLeftScans.Select(d => d.X).Average(), lowerLeftScans.Select(d => d.Y).Average(), 1, lowerLeftScans).First();
			var lowerRightPoint = this.LowestScansInArea(lowerRightScans.Select(d => d.X).Average(), lowerRightScans.Select(d => d.Y).Average(), 1, lowerRightScans).First();

			var pointUpper = new Point3d((float)upperPoint.X, (float)upperPoint.Y, (float)(upperPoint.ScanHeight - upperPoint.Distance));
			var pointLowerLeft = new Point3d((float)lowerLeftPoint.X, (float)lowerLeftPoint.Y, (float)(lowerLeftPoint.ScanHeight - lowerLeftPoint.Distance));
			var pointLowerRight = new Point3d((float)lowerRightPoint.X, (float)lowerRightPoint.Y, (float)(lowerRightPoint.ScanHeight - lowerRightPoint.Distance));

			// The cross product of the two edges from the upper point gives the plane normal; its
			// sign cancels out in GetHeight.
			var vector = new Vector(pointLowerLeft - pointUpper);
			var vectorNext = new Vector(pointLowerRight - pointUpper);
			_normal = Vector.Normalize(vector.Cross(vectorNext));

			// The reading nearest the stage centre becomes the plane's reference point.
			var lowestScanValue = this.LowestScansInArea(_stage.Center.X, _stage.Center.Y, 1, valueCenterScans).First();
			_referencePoint = new Point3d(lowestScanValue.X, lowestScanValue.Y, lowestScanValue.ScanHeight - lowestScanValue.Distance);

			_loadedAt = DateTime.Now;
		}

		private List<ScanValue> LowestScansInArea(double x, double y, int takeCount, IEnumerable<ScanValue> scanValues)
		{
			return scanValues
				.OrderBy(d => Math.Pow(d.X - x, 2) + Math.Pow(d.Y - y, 2))
				.Take(takeCount)
				.ToList();
		}

		/// <summary>
		/// Gets the height.
		/// </summary>
		/// <param name="x">The x.</param>
		/// <param name="y">The y.</param>
		/// <returns>System.Double.</returns>
		public double GetHeight(double x, double y)
		{
			LoadStageScan();
			// Solves nx(x-x0) + ny(y-y0) + nz(z-z0) = 0 for z. For example, a normal along (0.01,
			// 0, 1) with reference (0, 0, 2) gives z = 1.9 at x = 10.
			return ((-_normal.Values.X) * (x - _referencePoint.X) - _normal.Values.Y * (y - _referencePoint.Y)) / _normal.Values.Z + _referencePoint.Z;
		}
	}
}
