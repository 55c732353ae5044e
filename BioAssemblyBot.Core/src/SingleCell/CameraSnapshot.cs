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
		public CameraSnapshot()
		{
		}

		/// <summary>
		/// An encoded image (e.g. PNG) of the given size.
		/// </summary>
		public CameraSnapshot(int width, int height, byte[] imageBytes, string imageFormat)
		{
			Width = width;
			Height = height;
			MemoryStream = new MemoryStream(imageBytes);
			ImageFormat = imageFormat;
		}

		/// <summary>
		/// The part of an image between the top-left and bottom-right corners (the whole image when
		/// they coincide), encoded as PNG; no stream when the image is absent.
		/// </summary>
		public CameraSnapshot(Lazy<System.Drawing.Image> image, bool isSimulated, System.Drawing.Point topLeft, System.Drawing.Point bottomRight, bool isPng)
		{
			IsSimulated = isSimulated;
			ImageFormat = isPng ? "image/png" : "image/bmp";
			var source = image.Value;
			if (source == null)
			{
				return;
			}
			var area = topLeft == bottomRight
				? new System.Drawing.Rectangle(0, 0, source.Width, source.Height)
				: System.Drawing.Rectangle.FromLTRB(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y);
			using (var crop = new System.Drawing.Bitmap(area.Width, area.Height))
			{
				using (var graphics = System.Drawing.Graphics.FromImage(crop))
				{
					graphics.DrawImage(source, new System.Drawing.Rectangle(0, 0, area.Width, area.Height), area, System.Drawing.GraphicsUnit.Pixel);
				}
				MemoryStream = new MemoryStream();
				crop.Save(MemoryStream, isPng ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Bmp);
				MemoryStream.Position = 0;
			}
			Width = area.Width;
			Height = area.Height;
		}

		/// <summary>
		/// MIME type of the image bytes, when known.
		/// </summary>
		[DataMember]
		public string ImageFormat { get; set; }

		/// <summary>
		/// True for an image of the simulated tool.
		/// </summary>
		[DataMember]
		public bool IsSimulated { get; set; }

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
