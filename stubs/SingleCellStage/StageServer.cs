// Stand-in for the single-cell stage's camera service and detection service (HTTP servers of another
// program) that part 011's SingleCellStageProvider calls. One listener answers both, under the method
// names the provider requests and under part 010's ServiceEndpointReferences routes:
//   CaptureSnapshotAsync, /api/inference/stream/frame       the next frame of IMAGE_DIR, bytes as stored
//   CaptureFocusYScoreAsync, /api/inference/stream/frame/focus   {"score"}: standard deviation of the
//                                                           blue/red ratio over the next frame; -1 without frames
//   CaptureFocusXZScoreAsync, /api/inference/stream/frame/alignment   {"confidence","xOffset","zOffset"}:
//                                                           centroid of the dark (tip) pixels against the frame
//                                                           centre; confidence 2 when found, 0 (no offsets) when not
//   GetLightTowerStatusAsync, /api/stage/lights/status      {"enabled"}
//   ToggleLightTowerAsync, /api/stage/lights/toggle         switches the tower
//   GetLightTowerColorAndIntensityAsync, /api/stage/lights/getcolor   {"colorRanges"}
//   SetRangeColorAsync, /api/stage/lights/setcolorrange (POST {"colorRanges"})   stores them; {"enabled"}
// Frames are taken in turn from the image files of IMAGE_DIR (sorted by name), one per capture.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SingleCellStage
{
    public sealed class StageServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _sync = new object();
        private readonly string _imageDir;
        private int _nextFrame;
        private bool _lightOn;
        private JArray _colorRanges = new JArray();

        /// <param name="prefix">For example http://127.0.0.1:8091/ (ends with a slash).</param>
        public StageServer(string prefix, string imageDir)
        {
            _imageDir = imageDir;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public bool LightOn
        {
            get { lock (_sync) return _lightOn; }
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    Task.Run(() => Answer(context));
                }
            }
            catch (HttpListenerException) { }
            catch (ObjectDisposedException) { }
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                object reply = null;
                byte[] raw = null;
                lock (_sync)
                {
                    switch (path)
                    {
                        case "/CaptureSnapshotAsync":
                        case "/api/inference/stream/frame":
                            raw = NextFrameBytes();
                            if (raw == null) response.StatusCode = 503;
                            break;
                        case "/CaptureFocusYScoreAsync":
                        case "/api/inference/stream/frame/focus":
                            reply = new JObject { ["score"] = FocusScore(NextFrameBytes()) };
                            break;
                        case "/CaptureFocusXZScoreAsync":
                        case "/api/inference/stream/frame/alignment":
                            reply = Alignment(NextFrameBytes());
                            break;
                        case "/GetLightTowerStatusAsync":
                        case "/api/stage/lights/status":
                            reply = new JObject { ["enabled"] = _lightOn };
                            break;
                        case "/ToggleLightTowerAsync":
                        case "/api/stage/lights/toggle":
                            _lightOn = !_lightOn;
                            reply = new JObject { ["enabled"] = _lightOn };
                            break;
                        case "/GetLightTowerColorAndIntensityAsync":
                        case "/api/stage/lights/getcolor":
                            reply = new JObject { ["colorRanges"] = _colorRanges };
                            break;
                        case "/SetRangeColorAsync":
                        case "/api/stage/lights/setcolorrange":
                            var ranges = JObject.Parse(body)["colorRanges"] as JArray;
                            if (ranges == null || ranges.Any(r => Channel(r, "red") || Channel(r, "green") || Channel(r, "blue")))
                            {
                                response.StatusCode = 400;
                                break;
                            }
                            _colorRanges = ranges;
                            reply = new JObject { ["enabled"] = _lightOn };
                            break;
                        default:
                            response.StatusCode = 404;
                            break;
                    }
                }
                if (reply != null)
                {
                    raw = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                    response.ContentType = "application/json";
                }
                if (raw != null) response.OutputStream.Write(raw, 0, raw.Length);
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                Console.Error.WriteLine(e);
            }
            finally
            {
                response.Close();
            }
        }

        /// <summary>True when the colour channel lies outside 0..255.</summary>
        private static bool Channel(JToken range, string name)
        {
            int value = (int?)range[name] ?? -1;
            return value < 0 || value > 255;
        }

        private byte[] NextFrameBytes()
        {
            if (!Directory.Exists(_imageDir)) return null;
            var files = Directory.GetFiles(_imageDir)
                .Where(f => new[] { ".png", ".jpg", ".jpeg", ".bmp" }.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.Ordinal).ToArray();
            if (files.Length == 0) return null;
            var file = files[_nextFrame % files.Length];
            _nextFrame++;
            return File.ReadAllBytes(file);
        }

        private static double FocusScore(byte[] frame)
        {
            if (frame == null) return -1.0;
            using (var bitmap = new Bitmap(new MemoryStream(frame)))
            {
                var ratios = new List<double>(bitmap.Width * bitmap.Height);
                for (int y = 0; y < bitmap.Height; y++)
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        var c = bitmap.GetPixel(x, y);
                        ratios.Add((c.B + 1.0) / (c.R + 1.0));
                    }
                double mean = ratios.Average();
                return Math.Sqrt(ratios.Sum(r => (r - mean) * (r - mean)) / ratios.Count);
            }
        }

        private static JObject Alignment(byte[] frame)
        {
            var none = new JObject { ["confidence"] = 0, ["xOffset"] = null, ["zOffset"] = null };
            if (frame == null) return none;
            using (var bitmap = new Bitmap(new MemoryStream(frame)))
            {
                long sumX = 0, sumZ = 0, count = 0;
                for (int z = 0; z < bitmap.Height; z++)
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        var c = bitmap.GetPixel(x, z);
                        if ((c.R + c.G + c.B) / 3 < 64)
                        {
                            sumX += x;
                            sumZ += z;
                            count++;
                        }
                    }
                if (count == 0) return none;
                return new JObject
                {
                    ["confidence"] = 2,
                    ["xOffset"] = (int)Math.Round((double)sumX / count - bitmap.Width / 2.0),
                    ["zOffset"] = (int)Math.Round((double)sumZ / count - bitmap.Height / 2.0),
                    ["maxXOffsetVal"] = bitmap.Width / 2,
                    ["maxZOffsetVal"] = bitmap.Height / 2,
                };
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
