/*
 * Holds the data for one injection as a data contract: its number, a PointXZ insertion point, an
 * angle in degrees and a depth.
 */
using CALBETOR.Core.Geometry;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Orchestration.Inject
{
	[DataContract]
	public sealed class PlanarInjectionInformation
	{
		[DataMember]
		public int InjectionNumber { get; set; }

		[DataMember]
		public PointXZ InsertionPoint { get; set; }
		[DataMember]
		public double InsertionAngleDegrees { get; set; }
		[DataMember]
		public double InsertionDepth { get; set; }
	}
}
