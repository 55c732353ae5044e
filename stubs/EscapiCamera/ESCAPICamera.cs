// Stand-in for the ESCAPI USB camera wrapper (escapi.dll, Windows DirectShow only).
// Camera N is the folder "cameraN" under the directory named by the ESCAPI_IMAGES environment
// variable (default: "escapi-images" beside the program). Each capture delivers the next image file
// of that folder in name order as 0xAARRGGBB pixels scaled to the frame size; the last file repeats.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace BioAssemblyBot.ComputerVision
{
    public sealed class ESCAPICamera : IDisposable
    {
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp" };

        private readonly string[] files;
        private readonly int width, height;
        private int next;
        private bool disposed;

        private ESCAPICamera(string[] files, int width, int height)
        {
            this.files = files;
            this.width = width;
            this.height = height;
        }

        private static string ImageDirectory =>
            Environment.GetEnvironmentVariable("ESCAPI_IMAGES") is string dir && dir.Length > 0
                ? dir
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "escapi-images");

        private static string CameraDirectory(int index) => Path.Combine(ImageDirectory, "camera" + index);

        /// <summary>
        /// Number of consecutive camera folders, camera0, camera1, ...
        /// </summary>
        public static int NumberOfDevices
        {
            get
            {
                int count = 0;
                while (Directory.Exists(CameraDirectory(count))) count++;
                return count;
            }
        }

        /// <summary>
        /// The exposure argument is ignored in this stub, unlike a real camera, where exposure
        /// changes the frames; here frames are the files, only scaled.
        /// </summary>
        public static Task<ESCAPICamera> CreateAsync(int deviceIndex, int width, int height, float exposure, bool allowInitializationFailure)
        {
            return Task.Run(() =>
            {
                string dir = CameraDirectory(deviceIndex);
                string[] files = Directory.Exists(dir)
                    ? Directory.GetFiles(dir).Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f, StringComparer.Ordinal).ToArray()
                    : new string[0];
                if (files.Length == 0 && !allowInitializationFailure)
                {
                    throw new InvalidOperationException($"ESCAPI camera {deviceIndex} failed to initialize (no images in {dir})");
                }
                return new ESCAPICamera(files, width, height);
            });
        }

        public Task CaptureAsync(int[] buffer, int timeoutMilliseconds)
        {
            if (disposed) throw new ObjectDisposedException(nameof(ESCAPICamera));
            // timeoutMilliseconds is ignored: with no images this fails at once instead of
            // waiting.
            if (files.Length == 0) return Task.FromException(new TimeoutException("ESCAPI camera delivered no frame"));
            string file = files[Math.Min(next, files.Length - 1)];
            next++;
            return Task.Run(() =>
            {
                using (var source = Image.FromFile(file))
                using (var frame = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                {
                    using (var g = Graphics.FromImage(frame))
                    {
                        g.InterpolationMode = InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = PixelOffsetMode.Half;
                        g.DrawImage(source, new Rectangle(0, 0, width, height));
                    }
                    var bits = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        for (int y = 0; y < height; y++)
                        {
                            Marshal.Copy(bits.Scan0 + y * bits.Stride, buffer, y * width, width);
                        }
                    }
                    finally
                    {
                        frame.UnlockBits(bits);
                    }
                }
            });
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
