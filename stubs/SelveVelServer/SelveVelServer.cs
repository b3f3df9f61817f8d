// Stand-in for the SelveVel web service, which can't be had here: an HttpListener server on a
// loopback host:port that serves the paths SelveVelAPI and Uploader call, with its state in memory.
// Start: SelveVelServer.exe <host:port> <data file> <refresh token>
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelbeRix.Stubs {
    public class SelveVelServer : IDisposable {
        /// <summary>
        /// The data file: the task types each provider has, sources, destinations and the items
        /// of each source by its id.
        /// </summary>
        public class Data {
            public Dictionary<string, List<string>> Providers = new Dictionary<string, List<string>>();
            public List<SourceData> Sources = new List<SourceData>();
            public List<SyncDestinationTask> Destinations = new List<SyncDestinationTask>();
            public Dictionary<string, List<JObject>> Items = new Dictionary<string, List<JObject>>();
        }

        private class Refusal : Exception {
            public readonly int Status;

            public Refusal(int status, string message) : base(message) {
                Status = status;
            }
        }

        public readonly Data State;
        /// <summary>
        /// "sourceId/itemId" of the items that each destination stored.
        /// </summary>
        public readonly Dictionary<string, HashSet<string>> Stored = new Dictionary<string, HashSet<string>>();
        public readonly Dictionary<string, byte[]> Uploads = new Dictionary<string, byte[]>();
        public int FinishedSyncs { get; private set; }
        public string AccessToken { get; private set; }

        private readonly string refreshToken;
        private readonly HttpListener listener = new HttpListener();
        private int nextId = 100;

        public SelveVelServer(string hostPort, string dataFile, string refreshToken) {
            State = JsonConvert.DeserializeObject<Data>(File.ReadAllText(dataFile));
            this.refreshToken = refreshToken;
            listener.Prefixes.Add("http://" + hostPort + "/");
            listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args) {
            new SelveVelServer(args[0], args[1], args[2]);
            Console.WriteLine("SelveVel stand-in on http://" + args[0] + "/; Ctrl+C stops it");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose() {
            listener.Close();
        }

        private void serve() {
            while (listener.IsListening) {
                HttpListenerContext context;
                try {
                    context = listener.GetContext();
                } catch (Exception) {
                    return;
                }

                var status = 200;
                string reply;
                try {
                    var input = context.Request.InputStream;
                    if (context.Request.Headers["Content-Encoding"] == "gzip") {
                        input = new GZipStream(input, CompressionMode.Decompress);
                    }

                    var body = new MemoryStream();
                    input.CopyTo(body);
                    reply = JsonConvert.SerializeObject(route(context.Request, body.ToArray()));
                } catch (Refusal e) {
                    status = e.Status;
                    reply = e.Message;
                } catch (Exception e) {
                    status = 400;
                    reply = e.Message;
                }

                var output = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
                context.Response.OutputStream.Write(output, 0, output.Length);
                context.Response.Close();
            }
        }

        private object route(HttpListenerRequest request, byte[] bytes) {
            var path = request.Url.AbsolutePath.Trim('/').Split('/');
            var verb = request.HttpMethod;
            var body = Encoding.UTF8.GetString(bytes);
            if (verb == "POST" && request.Url.AbsolutePath == "/oauth/token") {
                if (JsonConvert.DeserializeObject<ClientToken>(body).RefreshToken != refreshToken) {
                    throw new Refusal(401, "Unknown refresh token");
                }

                AccessToken = Guid.NewGuid().ToString("N");
                return new ClientToken { AccessToken = AccessToken, RefreshToken = refreshToken };
            }

            if (AccessToken == null || request.Headers["Authorization"] != "Bearer " + AccessToken) {
                throw new Refusal(401, "The access token is missing or no longer valid");
            }

            switch (path[0] + "/" + path.Length + "/" + verb) {
                case "sources/4/GET":
                    var owner = find(State.Sources, s => s.Id, path[1]);
                    var item = (JObject) find(State.Items[owner.Id], i => (string) i["Id"], path[3]).DeepClone();
                    item["TaskType"] = owner.TaskType;
                    return item;
                case "destinations/3/GET":
                    return unsynced(find(State.Destinations, d => d.Id, path[1]), long.Parse(request.QueryString["start"]), long.Parse(request.QueryString["end"]));
                case "destinations/3/POST":
                    var stored = JsonConvert.DeserializeObject<SourceId>(body);
                    storedBy(find(State.Destinations, d => d.Id, path[1]).Id).Add(stored.ToString());
                    return stored;
                case "sync/2/POST":
                    FinishedSyncs++;
                    return new { FinishedSyncs };
                case "notebook/2/POST":
                    return new { id = upload(request.ContentType, bytes) };
            }

            if (path[0] == "sources" && path.Length <= 2) {
                return entries(State.Sources, s => s.Id, s => s.ProviderType, s => s.TaskType, (s, id) => s.Id = id, path, verb, body, request.QueryString);
            }

            if (path[0] == "destinations" && path.Length <= 2) {
                return entries(State.Destinations, d => d.Id, d => d.ProviderType, d => d.TaskType, (d, id) => d.Id = id, path, verb, body, request.QueryString);
            }

            throw new Refusal(404, "No such path: " + verb + " " + request.Url.AbsolutePath);
        }

        private string provider(string providerType) {
            if (!State.Providers.ContainsKey(providerType)) {
                throw new Refusal(400, "Unknown provider type: " + providerType);
            }

            return providerType;
        }

        /// <summary>
        /// Sources or destinations: listed by provider type (and task type), created with a new id
        /// where the provider has the task type, read and updated by id.
        /// </summary>
        private object entries<T>(List<T> list, Func<T, string> id, Func<T, string> providerType, Func<T, string> taskType, Action<T, string> setId,
            string[] path, string verb, string body, NameValueCollection query) {
            if (path.Length == 1 && verb == "GET") {
                var wanted = query["taskType"];
                return list.FindAll(e => providerType(e) == provider(query["providerType"]) && (wanted == null || taskType(e) == wanted));
            }

            if (path.Length == 1 && verb == "POST") {
                var entry = JsonConvert.DeserializeObject<T>(body);
                if (!State.Providers[provider(providerType(entry))].Contains(taskType(entry))) {
                    throw new Refusal(400, providerType(entry) + " does not provide " + taskType(entry));
                }

                setId(entry, (nextId++).ToString());
                list.Add(entry);
                return entry;
            }

            var known = find(list, id, path[1]);
            if (verb == "PUT") {
                JsonConvert.PopulateObject(body, known);
            }

            return known;
        }

        private static T find<T>(List<T> entries, Func<T, string> id, string wanted) {
            var found = entries.Find(entry => id(entry) == wanted);
            if (found == null) {
                throw new Refusal(404, "No entry " + wanted);
            }

            return found;
        }

        private HashSet<string> storedBy(string destinationId) {
            if (!Stored.ContainsKey(destinationId)) {
                Stored[destinationId] = new HashSet<string>();
            }

            return Stored[destinationId];
        }

        /// <summary>
        /// Items of the destination's task type that it has not stored, dated within start..end
        /// where those are non-zero.
        /// </summary>
        private List<SourceId> unsynced(SyncDestinationTask destination, long start, long end) {
            var list = new List<SourceId>();
            foreach (var source in State.Sources) {
                if (source.TaskType != destination.TaskType || !State.Items.ContainsKey(source.Id)) {
                    continue;
                }

                foreach (var item in State.Items[source.Id]) {
                    var id = new SourceId { SourceDataId = source.Id, ItemId = (string) item["Id"] };
                    var time = utils.ToMilliseconds((DateTime) item["Date"]);
                    if (!storedBy(destination.Id).Contains(id.ToString()) && (start == 0 || time >= start) && (end == 0 || time <= end)) {
                        list.Add(id);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Keeps the file of the multipart field "filename" and returns its new id.
        /// </summary>
        private string upload(string contentType, byte[] bytes) {
            // Latin-1 maps each byte to one char, so offsets in the text are offsets in the bytes.
            var text = Encoding.GetEncoding("ISO-8859-1").GetString(bytes);
            var boundary = "\r\n--" + contentType.Substring(contentType.IndexOf("boundary=") + "boundary=".Length);
            var field = text.IndexOf("name=\"filename\"");
            if (field < 0) {
                throw new Refusal(400, "No field named filename");
            }

            var start = text.IndexOf("\r\n\r\n", field) + 4;
            var file = new byte[text.IndexOf(boundary, start) - start];
            Array.Copy(bytes, start, file, 0, file.Length);
            var id = "upload" + nextId++;
            Uploads[id] = file;
            return id;
        }
    }
}
