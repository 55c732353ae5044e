// Stand-in for the tool-sensor camera service on the Pi that DctsCaptureDevicePiHttp talks to over HTTP:
// GET GetLatestCameraAFrame / GetLatestCameraBFrame answer one frame as raw 32-bit pixels (B, G, R, A
// bytes, width x height), taken in turn from the image files of camera0 / camera1 as the ESCAPI camera
// stand-in reads them (folder from ESCAPI_IMAGES); POST RestartCamera switches the cameras off (frames
// then answer 503) and POST TurnOnCamera switches them on again.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.ComputerVision;

namespace ToolSensorCameraServer
{
    public sealed class CameraServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _sync = new object();
        private readonly ESCAPICamera[] _cameras = new ESCAPICamera[2];
        private readonly int _width, _height;
        private bool _on = true;

        /// <param name="prefix">For example http://127.0.0.1:8090/ (ends with a slash).</param>
        public CameraServer(string prefix, int width, int height)
        {
            _width = width;
            _height = height;
            for (int i = 0; i < 2; i++) _cameras[i] = ESCAPICamera.CreateAsync(i, width, height, 0, false).Result;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public bool IsOn
        {
            get { lock (_sync) return _on; }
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
                var name = context.Request.Url.AbsolutePath.TrimEnd('/');
                name = name.Substring(name.LastIndexOf('/') + 1);
                byte[] body = new byte[0];
                lock (_sync)
                {
                    switch (name)
                    {
                        case "GetLatestCameraAFrame":
                        case "GetLatestCameraBFrame":
                            if (!_on)
                            {
                                response.StatusCode = 503;
                                break;
                            }
                            var pixels = new int[_width * _height];
                            _cameras[name == "GetLatestCameraAFrame" ? 0 : 1].CaptureAsync(pixels, 1000).Wait();
                            body = new byte[pixels.Length * 4];
                            Buffer.BlockCopy(pixels, 0, body, 0, body.Length);
                            response.ContentType = "application/octet-stream";
                            break;
                        case "RestartCamera":
                            _on = false;
                            break;
                        case "TurnOnCamera":
                            _on = true;
                            break;
                        default:
                            response.StatusCode = 404;
                            break;
                    }
                }
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception)
            {
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
            foreach (var camera in _cameras) camera?.Dispose();
        }
    }
}
