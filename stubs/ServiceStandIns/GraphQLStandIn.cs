// Stand-in plumbing (not a service itself): GraphQL over HTTP POST for the gantry and imager stand-ins. The
// clients' texts are matched by their fields (they are not all valid GraphQL), and replies are {"data": ...}
// or {"errors": [...]}.
using System.Net;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    public abstract class GraphQLStandIn : HttpStandIn
    {
        private readonly string _path;

        protected GraphQLStandIn(int port, string path) : base(port)
        {
            _path = path;
        }

        protected override string Handle(HttpListenerRequest request, string body, out int status, ref string contentType)
        {
            status = 200;
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath.Trim('/') != _path)
            {
                status = 404;
                return Error("no GraphQL endpoint here").ToString();
            }
            string query = (string)JObject.Parse(body)["query"] ?? string.Empty;
            JToken data;
            lock (Sync)
                data = Execute(query);
            return (data is JObject o && o["errors"] != null ? o : new JObject { ["data"] = data }).ToString();
        }

        protected abstract JToken Execute(string query);

        protected static JObject Error(string message) =>
            new JObject { ["errors"] = new JArray(new JObject { ["message"] = message }) };
    }
}
