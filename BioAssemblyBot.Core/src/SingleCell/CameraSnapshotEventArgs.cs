/*
 * Event data wrapping a camera snapshot, which is set once in the constructor and exposed as a
 * data contract member.
 */
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.SingleCell
{
	[DataContractAttribute]
	public sealed class CameraSnapshotEventArgs : EventArgs
	{
		public CameraSnapshotEventArgs(CameraSnapshot snapshot)
		{
			Snapshot = snapshot;
		}

		[DataMember]
		public CameraSnapshot Snapshot { get; private set; }
	}
}
