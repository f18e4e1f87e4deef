/*
 * Stand-in of the Sensibo cloud (REST API v2) for runs and tests, not the real service: a small
 * HTTP server on 127.0.0.1 that keeps the pods of pods.json in memory and changes them by the
 * calls it serves. Every request must carry the API key it was started with (else 401), and an
 * unknown pod answers 404. Tests may start it on a free port and change a pod through Pod(id) as
 * someone using the Sensibo app would.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace SensiboCloud
{
    /// <summary>
    /// Handles requests one at a time in a background loop that Start launches: each request runs
    /// through Handle under a lock on the pod array, and its result is written back as a JSON
    /// envelope. Pod takes the same lock for its lookup. Handle routes on the path segments after
    /// /api/v2 to the pod list, to one pod, to an acState post or to the smartmode flag. A posted
    /// acState is merged field by field only if its mode, or else the current one, is among the
    /// remote's modes. Any exception while handling becomes a 400 carrying its message. Dispose
    /// closes the listener, which ends the loop.
    /// </summary>
    public sealed class SensiboCloudServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _apiKey;
        private readonly JsonArray _pods;

        /// <summary>Port 0 takes a free one; the pods come from pods.json beside the assembly.</summary>
        public SensiboCloudServer(string apiKey, int port = 0)
        {
            _apiKey = apiKey;
            _pods = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "pods.json"))).AsArray();
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUrl = "http://127.0.0.1:" + port + "/api/v2";
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public string BaseUrl { get; }

        /// <summary>The pod's state as the cloud holds it, or null; a test changes it between calls.</summary>
        public JsonObject Pod(string id)
        {
            lock (_pods)
            {
                return _pods.OfType<JsonObject>().FirstOrDefault(p => (string)p["id"] == id);
            }
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                var status = HttpStatusCode.OK;
                JsonNode body;
                try
                {
                    lock (_pods)
                    {
                        body = Handle(context.Request, ref status);
                    }
                }
                catch (Exception ex)
                {
                    status = HttpStatusCode.BadRequest;
                    body = Error(ex.Message);
                }
                var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
                context.Response.StatusCode = (int)status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        private JsonNode Handle(HttpListenerRequest request, ref HttpStatusCode status)
        {
            if (request.QueryString["apiKey"] != _apiKey)
            {
                status = HttpStatusCode.Unauthorized;
                return Error("Invalid API key");
            }
            var path = request.Url.AbsolutePath.TrimEnd('/').Split('/');
            if (request.Url.AbsolutePath == "/api/v2/users/me/pods" && request.HttpMethod == "GET")
            {
                return Success(_pods.DeepClone());
            }
            var pod = path.Length >= 5 && path[3] == "pods" ? Pod(path[4]) : null;
            if (pod == null)
            {
                status = HttpStatusCode.NotFound;
                return Error("Not found");
            }
            var action = path.Length == 6 ? request.HttpMethod + " " + path[5] : request.HttpMethod;
            switch (action)
            {
                case "GET":
                    return Success(pod.DeepClone());
                case "POST acStates":
                    var posted = ReadBody(request)["acState"].AsObject();
                    var acState = pod["acState"].AsObject();
                    var mode = (string)posted["mode"] ?? (string)acState["mode"];
                    if (pod["remoteCapabilities"]["modes"][mode] == null)
                    {
                        return Success(new JsonObject
                        {
                            ["status"] = "Failed",
                            ["failureReason"] = "Mode '" + mode + "' is not supported by this remote",
                        });
                    }
                    foreach (var field in posted)
                    {
                        acState[field.Key] = field.Value?.DeepClone();
                    }
                    return Success(new JsonObject { ["status"] = "Success", ["acState"] = acState.DeepClone() });
                case "PUT smartmode":
                    if (pod["smartMode"] == null)
                    {
                        status = HttpStatusCode.BadRequest;
                        return Error("Climate React is not set up for this pod");
                    }
                    pod["smartMode"]["enabled"] = (bool)ReadBody(request)["enabled"];
                    return Success(null);
                default:
                    status = HttpStatusCode.NotFound;
                    return Error("Not found");
            }
        }

        private static JsonNode ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return JsonNode.Parse(reader.ReadToEnd());
            }
        }

        private static JsonNode Success(JsonNode result)
        {
            return new JsonObject { ["status"] = "success", ["result"] = result };
        }

        private static JsonNode Error(string reason)
        {
            return new JsonObject { ["status"] = "error", ["reason"] = reason };
        }
    }
}
