using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Physical;
using Log = log4net.ILog;
using LogManager = log4net.LogManager;

namespace BioAssemblyBot.Core.Scanning
{
	/// <summary>
	/// Represents the scan data, raw scan values offset by the reference point
	/// </summary>
	public class HeightMap
	{
		private double spacing;

		private double width;

		private double depth;

		private Point3d[] points;

	    public HeightMap()
	    {
	    }

		private static readonly Log s_log = LogManager.GetLogger(typeof (HeightMap));

		/// <summary>
		/// Gets or sets the spacing.
		/// </summary>
		/// <value>The spacing.</value>
		public double Spacing
		{
			set
			{
				spacing = value;
			}

			get
			{
				return spacing;
			}
		}

		/// <summary>
		/// Gets or sets the width.
		/// </summary>
		/// <value>The width.</value>
		public double Width
		{
			set
			{
				width = value;
			}

			get
			{
				return width;
			}
		}

		/// <summary>
		/// Gets or sets the depth.
		/// </summary>
		/// <value>The depth.</value>
		public double Depth
		{
			set
			{
				depth = value;
			}

			get
			{
				return depth;
			}
		}

		/// <summary>
		/// Gets or sets the points.
		/// </summary>
		/// <value>The points.</value>
		public Point3d[] Points
		{
			set
			{
				points = value;
			}

			get
			{
				return points;
			}
		}

		/// <summary>
		/// Gets the stage whose height map was scanned most recently.
		/// </summary>
		public static IStage DetermineMostRecentlyScannedStage(IPhysicalProvider physicalProvider)
		{
			// Starts at the earliest possible time, so any existing scan file wins the first
			// comparison.
			var mostRecentDataWritten = DateTime.MinValue;
			// Stays null when no stage has a raw scan file on disk.
			IStage mostRecentlyScannedStage = null;

			foreach (var stage in physicalProvider.Stages)
			{
				var file = new FileInfo(Paths.CreateFilename(Paths.ScanHeightmap, stage));
				// Compares raw scan files only, and a strict greater-than keeps the earlier stage
				// on equal write times.
				if (file.Exists && file.LastWriteTime > mostRecentDataWritten)
				{
					mostRecentDataWritten = file.LastWriteTime;
					mostRecentlyScannedStage = stage;
				}
			}

			return mostRecentlyScannedStage;
		}

		/// <summary>
		/// Creates the offset file if not created.
		/// </summary>
		private static void CreateOffsetFileIfNotCreated(IStage stage)
		{
			var filename = Paths.CreateFilename(Paths.ScanHeightmap, stage);
			var offsetfile = Paths.CreateFilename(Paths.ScanHeightmapOffset, stage);
			var values = CalibrationValues.GetReadOnly();
			var tipToStageOffset = values.TipToStageOffset.PointOnStage;
			// With no calibrated scan offset, points are written without any shift.
			var scanDataOffset = values.Displacement.ScanDataOffset ?? Point3d.Zero;

			# region Open raw data file

			var rawdata = new FileInfo(filename);

			if (!rawdata.Exists)
			{
				throw new InvalidOperationException("Unable to find: " + filename);
			}

			# endregion

			#region Load OffsetFile if Exists
			var offsetdata = new FileInfo(offsetfile);
			// The height map is reused only when it was written after the raw scan; an equal or
			// older time causes it to be rebuilt.
			if (offsetdata.Exists && rawdata.LastWriteTime < offsetdata.LastWriteTime)
			{
				s_log.InfoFormat("Heightmap exists: {0}", offsetdata.FullName);
				// Every call sets this static field, so the last stage processed decides what Size
				// reports.
				Size_bytes = offsetdata.Length;
				return;
			}

			s_log.InfoFormat("Generating Heightmap: {0}", offsetdata.FullName);
			s_log.InfoFormat("Additional Scan Offset: [{0}, {1}, {2}]", scanDataOffset.X, scanDataOffset.Y, scanDataOffset.Z);
			#endregion

			ScanData rawData = Newtonsoft.Json.JsonConvert.DeserializeObject<ScanData>(File.ReadAllText(filename));
			var points = new List<Point3d>(rawData.Values.Count);

			// The stage level model is anchored at the tip-to-stage X and Y but takes its Z from
			// the scan. A file without PointOnStageWorld falls back to the tip-to-stage Z; only the
			// PointOnStageOffset branch uses the model, and it refuses such a file.
			var stageLevelMeasurements = StageLevelMeasurements.Load(new Point3d(
				tipToStageOffset.X,
				tipToStageOffset.Y,
				rawData.PointOnStageWorld?.Z ?? tipToStageOffset.Z));

			// A null or Unknown reference is handled as a stage scan, so older files without the
			// field still load.
			if (rawData.ScanReference == ScanReferenceEnum.StageScan || rawData.ScanReference == ScanReferenceEnum.Unknown || rawData.ScanReference == null)
			{
				var scannedStage = new ScannedStage(stage);

				foreach (var rawPoint in rawData.Values)
				{
					// Height above the tilted stage plane; for example, ScanHeight 12.0, Distance
					// 1.5 and plane height 10.2 give 0.3.
					var z = rawPoint.ScanHeight - rawPoint.Distance - scannedStage.GetHeight(rawPoint.X, rawPoint.Y);
					// Points with NaN height are dropped, so the map can hold fewer points than
					// the raw scan.
					if (!Double.IsNaN(z))
					{
						points.Add(new Point3d((float)rawPoint.X, (float)rawPoint.Y, z) + scanDataOffset);
					}
				}
			}
			else if (rawData.ScanReference == ScanReferenceEnum.PointOnStageOffset)
			{
				if (rawData.PointOnStageWorld == null) throw new Exception(
					"Unable to read PointOnStageWorld from '" +
					filename +
					"'. To resolve, run UpdateScanMetadata.exe");

				foreach (var rawPoint in rawData.Values)
				{
					var x = (float)rawPoint.X;
					var y = (float)rawPoint.Y;
					var z = rawPoint.ScanHeight - rawPoint.Distance - stageLevelMeasurements.StageHeight(x, y);
					if (!Double.IsNaN(z))
					{
						points.Add(new Point3d(x, y, z) + scanDataOffset);
					}
				}
			}

			var newData = new HeightMap()
			{
				Spacing = rawData.Spacing,
				Width = rawData.Width,
				Depth = rawData.Depth,
				Points = points.ToArray()
			};

			// Written after the computation, so a thrown error leaves no new file and the next
			// call tries again.
			File.WriteAllText(offsetfile, Newtonsoft.Json.JsonConvert.SerializeObject(newData));
			offsetdata = new FileInfo(offsetfile);
			Size_bytes = offsetdata.Length;
		}

		/// <summary>
		/// Shared by all stages and only meaningful right after CreateOffsetFileIfNotCreated has
		/// run.
		/// </summary>
		private static long Size_bytes = 0;

		/// <summary>
		/// Gets the size in bytes of new stage data file.
		/// </summary>
		/// <value>The size.</value>
		public static long Size(IStage stage)
		{
			// May parse and write files first, so this call can be slow and can throw when the raw
			// scan is missing.
			CreateOffsetFileIfNotCreated(stage);
			return Size_bytes;
		}

		/// <summary>
		/// Loads the specified stage.
		/// </summary>
		/// <param name="stage">The stage.</param>
		/// <returns>Stream.</returns>
		public static Stream Load(IStage stage)
		{
			CreateOffsetFileIfNotCreated(stage);
			// The caller owns the returned stream and must dispose it; the file stays open until
			// then.
			return File.Open(Paths.CreateFilename(Paths.ScanHeightmapOffset, stage), FileMode.Open);
		}
	}
}
