/*
 * Holds XML-attribute switches that turn slicing checks, coplanar-geometry avoidance, the printing
 * speed limit and curve decimation on or off. None of the properties has an initializer, so each
 * flag defaults to false and the threshold to 0.
 */
using System;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
	[Serializable]
	public sealed class FeatureGateCalibration
	{
		[XmlAttribute]
		public bool EnableSlicingPathDescendancyExternalPerimeterCheck { get; set; }
		
		[XmlAttribute]
		public bool EnableSlicingConnectorDistanceCheck { get; set; }
		
		[XmlAttribute]
		public bool EnableSlicingConnectorExternalPerimeterCheck { get; set; }
		
		[XmlAttribute]
		public bool EnableAvoidingCoplanarInputGeometry { get; set; }
		
		[XmlAttribute]
		public bool DisablePrintingSpeedLimit { get; set; }

		[XmlAttribute]
		public bool EnableCurveDecimation { get; set; }
		
		/// <summary>
		/// This threshold sits next to EnableCurveDecimation and defaults to 0.
		/// </summary>
		[XmlAttribute]
		public double CurveDecimationThreshold { get; set; }
	}
}
