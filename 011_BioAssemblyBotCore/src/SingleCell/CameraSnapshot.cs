using System;
using System.IO;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.SingleCell
{
	/// <summary>
	/// The image bytes travel as a MemoryStream, not as a bitmap.
	/// </summary>
	[DataContractAttribute]
	public sealed class CameraSnapshot
	{
		/// <summary>
		/// The Width of the bitmap image in pixels.
		/// </summary>
		[DataMember]
		public int Width { get; set; }

		/// <summary>
		/// The height of the bitmap image in pixels.
		/// </summary>
		[DataMember]
		public int Height { get; set; }

		/// <summary>
		/// Memory stream of the image
		/// </summary>
		[DataMember]
		public MemoryStream MemoryStream { get; set; }
	}
}
