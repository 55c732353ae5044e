// Stand-in for the air knife service (AirKnifeProvider, part 011): GET /start and /stop switch the blower;
// GET /status reports it. Starting a running knife or stopping a stopped one is refused (409).
using System.Net;

namespace ServiceStandIns
{
    public sealed class AirKnifeStandIn : HttpStandIn
    {
        public AirKnifeStandIn(int port) : base(port)
        {
        }

        public bool Running { get; private set; }

        protected override string Handle(HttpListenerRequest request, string body, out int status, ref string contentType)
        {
            contentType = "text/plain";
            status = 200;
            lock (Sync)
            {
                switch (request.Url.AbsolutePath.Trim('/'))
                {
                    case "start":
                        if (Running) { status = 409; return "already running"; }
                        Running = true;
                        return "running";
                    case "stop":
                        if (!Running) { status = 409; return "not running"; }
                        Running = false;
                        return "stopped";
                    case "status":
                        return Running ? "running" : "stopped";
                }
            }
            status = 404;
            return "unknown";
        }
    }
}
