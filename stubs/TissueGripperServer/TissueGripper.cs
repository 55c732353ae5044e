// Stand-in for the tissue gripper tool service and the tissue-assembly inference service (part 008's routes and models)
// on one HttpListener at 127.0.0.1. It keeps the gripper's state: the peristaltic pump (running, direction, duty cycle,
// frequency, timed runs end by themselves, how many runs), the tool lights, whether a component is held (a pull run at the
// ring pick-up takes one in, a push run lets it go), and the bore offsets the alignment analysis reports. Camera stills
// are 16x16 grey BMPs drawn from that state (the bore marker at its offset).
//   pump:   POST robot/service/pump/run, /api/tg/tool/pump/run (RunPumpRequest); GET robot/service/pump/stop, /api/tg/tool/pump/stop
//   lights: GET /api/tg/tool/lights/toggle, /api/tg/tool/lights/status (GetLightsEnabledResponse)
//   align:  POST /align-bore (GetBoreAlignmentRequest) -> BoreAlignmentResults, or GetBoreAlignmentResponse with includeImage
//   stills: GET /close-camera/image, /stage-camera/image, /api/tg/inf/camera/tool/still, /api/tg/inf/camera/stage/still
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Calbetor.Hardware.TissueGripper.Core;
using Calbetor.Hardware.TissueGripper.Core.Models;
using Calbetor.Hardware.TissueGripper.Core.Models.Requests;
using Calbetor.Hardware.TissueGripper.Core.Models.Responses;
using Newtonsoft.Json;

namespace TissueGripperServer
{
    public sealed class TissueGripper : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _sync = new object();
        private DateTime _pumpStopsAt = DateTime.MaxValue;

        public TissueGripper(int port = 0)
        {
            Port = port != 0 ? port : FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; }
        public Uri BaseUri => new Uri($"http://127.0.0.1:{Port}/");

        public PumpRotationalDirection PumpDirection { get; private set; }
        public double PumpDutyCycle { get; private set; }
        public int PumpFrequency { get; private set; }
        public int PumpRuns { get; private set; }
        public bool LightsEnabled { get; private set; }

        /// <summary>A ring sits in the pick-up bore (the pick-up analysis finds it).</summary>
        public bool RingAtPickUp { get; set; } = true;

        /// <summary>A mandrel sits under the drop-off bore (the drop-off analysis finds it).</summary>
        public bool MandrelAtDropOff { get; set; } = true;

        public bool HoldsComponent { get; private set; }

        /// <summary>Offset of the bore from the reference, millimetres, per context.</summary>
        public float[] PickUpOffset { get; set; } = { 0f, 0f };
        public float[] DropOffOffset { get; set; } = { 0f, 0f };

        public bool PumpRunning
        {
            get { lock (_sync) return PumpRuns > 0 && DateTime.UtcNow < _pumpStopsAt; }
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            }
            catch (Exception)
            {
                // listener stopped
            }
        }

        private void Serve(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            int status = 200;
            string type = "application/json";
            byte[] reply;
            try
            {
                lock (_sync)
                    reply = Handle(context.Request.HttpMethod, context.Request.Url.AbsolutePath.TrimEnd('/'), body, ref status, ref type);
            }
            catch (Exception e)
            {
                status = 400;
                reply = Encoding.UTF8.GetBytes(e.Message);
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = reply.Length;
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }

        private byte[] Handle(string method, string path, string body, ref int status, ref string type)
        {
            switch (path)
            {
                case "/robot/service/pump/run":
                case ServiceEndpointReferences.RunToolPeristalticPump:
                    return method == "POST" ? RunPump(JsonConvert.DeserializeObject<RunPumpRequest>(body)) : NotFound(ref status);
                case "/robot/service/pump/stop":
                case ServiceEndpointReferences.StopToolPeristalticPump:
                    _pumpStopsAt = DateTime.UtcNow;
                    return Json(true);
                case ServiceEndpointReferences.ToggleLights:
                    LightsEnabled = !LightsEnabled;
                    return Json(new GetLightsEnabledResponse { Enabled = LightsEnabled });
                case ServiceEndpointReferences.GetLightsStatus:
                    return Json(new GetLightsEnabledResponse { Enabled = LightsEnabled });
                case "/align-bore":
                    return method == "POST" ? Align(JsonConvert.DeserializeObject<GetBoreAlignmentRequest>(body)) : NotFound(ref status);
                case "/close-camera/image":
                case ServiceEndpointReferences.GetToolCameraStill:
                case "/stage-camera/image":
                case ServiceEndpointReferences.GetStageCameraStill:
                    type = "image/bmp";
                    return Still(path.Contains("stage") ? DropOffOffset : PickUpOffset);
                default:
                    return NotFound(ref status);
            }
        }

        private byte[] RunPump(RunPumpRequest request)
        {
            if (request == null || request.DutyCycle < 0 || request.DutyCycle > 1 || request.Frequency <= 0 || !Enum.IsDefined(typeof(PumpRotationalDirection), request.Direction))
                throw new ArgumentException("dutyCycle must be in [0,1], frequency > 0 and direction defined");
            PumpDirection = request.Direction;
            PumpDutyCycle = request.DutyCycle;
            PumpFrequency = request.Frequency;
            PumpRuns++;
            _pumpStopsAt = request.Duration < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(request.Duration);
            // Pulling at the pick-up bore takes the ring in; pushing lets a held component go onto the mandrel.
            if (request.DutyCycle > 0 && request.Direction == PumpRotationalDirection.COUNTERCLOCKWISE && RingAtPickUp && !HoldsComponent)
            {
                HoldsComponent = true;
                RingAtPickUp = false;
            }
            else if (request.DutyCycle > 0 && request.Direction == PumpRotationalDirection.CLOCKWISE && HoldsComponent)
            {
                HoldsComponent = false;
            }
            return Json(true);
        }

        private byte[] Align(GetBoreAlignmentRequest request)
        {
            bool pickUp = request.Action == BoreAlignmentContext.PICKUP;
            float[] offset = pickUp ? PickUpOffset : DropOffOffset;
            var results = new BoreAlignmentResults { Context = request.Action, XOffset = offset[0], YOffset = offset[1] };
            if (pickUp && !RingAtPickUp)
                results.ResponseType = BoreAlignmentResponseType.NoRingDetected;
            else if (!pickUp && !MandrelAtDropOff)
                results.ResponseType = BoreAlignmentResponseType.NoMandrelDetected;
            else
                results.ResponseType = BoreAlignmentResponseType.Success;
            if (!request.IncludeImage)
                return Json(results);
            return Json(new GetBoreAlignmentResponse { Results = results, ImageData = Still(offset) });
        }

        /// <summary>A 16x16 8-bit grey BMP: dark field, the bore marker drawn white at the reported offset (1 px per mm).</summary>
        private static byte[] Still(float[] offset)
        {
            const int size = 16;
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            int pixels = 54 + 1024;
            w.Write((byte)'B'); w.Write((byte)'M'); w.Write(pixels + size * size); w.Write(0); w.Write(pixels);
            w.Write(40); w.Write(size); w.Write(size); w.Write((short)1); w.Write((short)8); w.Write(0); w.Write(size * size);
            w.Write(2835); w.Write(2835); w.Write(256); w.Write(0);
            for (int i = 0; i < 256; i++) { w.Write((byte)i); w.Write((byte)i); w.Write((byte)i); w.Write((byte)0); }
            int mx = Math.Max(0, Math.Min(size - 1, size / 2 + (int)Math.Round(offset[0])));
            int my = Math.Max(0, Math.Min(size - 1, size / 2 + (int)Math.Round(offset[1])));
            for (int y = size - 1; y >= 0; y--)
                for (int x = 0; x < size; x++)
                    w.Write((byte)(x == mx && y == my ? 255 : 16));
            return stream.ToArray();
        }

        private static byte[] Json(object value) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));

        private static byte[] NotFound(ref int status)
        {
            status = 404;
            return Encoding.UTF8.GetBytes("no such resource");
        }

        public void Dispose() => _listener.Close();
    }
}
