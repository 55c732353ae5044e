/*
 * Holds the connection settings for a gantry controller, its enable flag, the shuttle movement
 * timeout and a list of behavior bounds.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
	[Serializable]
	public sealed class GantryControllerCalibration
	{
		[XmlAttribute]
		public string Guid { get; set; }

		[XmlAttribute]
		public string Host { get; set; } = "localhost";

		/// <summary>
		/// Unlike the integer ports in the other calibrations, this port is stored as text.
		/// </summary>
		[XmlAttribute]
		public string Port { get; set; } = "5200";

		[XmlAttribute]
		public bool IsEnabled { get; set; }

		[XmlAttribute]
		public int ShuttleMovementTimeoutSeconds { get; set; } = 90;

		/// <summary>
		/// Has no XmlAttribute, so the list is written as child elements.
		/// </summary>
		public List<BehaviorBoundCalibration> BehaviorBounds { get; set; } = new List<BehaviorBoundCalibration>();
	}
}
