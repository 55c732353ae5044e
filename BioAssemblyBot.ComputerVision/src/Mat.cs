using System;

namespace BioAssemblyBot.ComputerVision.OpenCV
{
    /// <summary>
    /// An 8-bit image, one or three channels (BGR), rows stored top to bottom.
    /// Functions size their output Mat on each call.
    /// </summary>
    public sealed class Mat
    {
        internal int Width { get; private set; }
        internal int Height { get; private set; }
        internal int Channels { get; private set; }
        internal byte[] Data { get; private set; } = new byte[0];

        public Mat()
        {
        }

        internal void Create(int width, int height, int channels)
        {
            if (width < 0 || height < 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (Width != width || Height != height || Channels != channels || Data.Length != width * height * channels)
            {
                Data = new byte[width * height * channels];
            }
            Width = width;
            Height = height;
            Channels = channels;
        }

        internal Mat Clone()
        {
            var m = new Mat();
            m.Create(Width, Height, Channels);
            Buffer.BlockCopy(Data, 0, m.Data, 0, Data.Length);
            return m;
        }

        internal void Assign(Mat source)
        {
            Create(source.Width, source.Height, source.Channels);
            Buffer.BlockCopy(source.Data, 0, Data, 0, Data.Length);
        }

        /// <summary>
        /// Copies the pixel bytes, row by row, into the destination (as many as fit).
        /// </summary>
        public void CopyTo(byte[] destination)
        {
            if (destination == null) throw new ArgumentNullException(nameof(destination));
            Buffer.BlockCopy(Data, 0, destination, 0, Math.Min(Data.Length, destination.Length));
        }
    }
}
