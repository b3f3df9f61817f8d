using System;
using System.Collections.Generic;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelbeRix {
    /**
     * Client of the SelveVel web service. Each call carries the access token as a bearer token and
     * sends its body as gzip-compressed JSON. A call answered 401 refreshes the token once and is
     * sent again.
     *
     * Paths are escaped with Uri.EscapeDataString rather than WebServiceQuery.urlEncode: on Mono,
     * System.Web's first use swaps in its own configuration system, after which Config's
     * protection provider is looked up in machine.config alone.
     */
    public class SelveVelAPI : RefreshToken {
        private static readonly ILog log = LogManager.GetLogger(typeof(SelveVelAPI));

        /**
         * Raised with each new token. When no handler is set, or the handler returns false, the
         * token is saved with Config.
         */
        public event TokenChanged TokenChanged;

        private readonly string baseUrl;
        private readonly Config config;
        private readonly object refreshLock = new object();
        private ClientToken token;

        /**
         * @param baseUrl the service's address, such as "http://127.0.0.1:8080"
         * @param token the tokens that the sign-in gave, or that Config kept
         * @param config where a new token is saved
         */
        public SelveVelAPI(string baseUrl, ClientToken token, Config config) {
            this.baseUrl = baseUrl.TrimEnd('/');
            this.token = token;
            this.config = config;
        }

        public List<SourceData> GetSources(string providerType) {
            return call<List<SourceData>>("GET", "/sources?providerType=" + Uri.EscapeDataString(providerType), null);
        }

        public List<SourceData> GetSources(string providerType, TaskType type) {
            return call<List<SourceData>>("GET", "/sources?providerType=" + Uri.EscapeDataString(providerType) + "&taskType=" + TaskTypeHelper.convert(type), null);
        }

        public SourceData GetSource(string id) {
            return call<SourceData>("GET", "/sources/" + Uri.EscapeDataString(id), null);
        }

        public void CreateSource(SourceData source) {
            call<SourceData>("POST", "/sources", source);
        }

        public void UpdateSource(SourceData source) {
            call<SourceData>("PUT", "/sources/" + Uri.EscapeDataString(source.Id), source);
        }

        /// <summary>
        /// The service's destinations are all SyncDestinationTask entries.
        /// </summary>
        public List<DestinationTask> GetDestinations(string providerType) {
            return new List<DestinationTask>(call<List<SyncDestinationTask>>("GET", "/destinations?providerType=" + Uri.EscapeDataString(providerType), null));
        }

        public List<DestinationTask> GetDestinations(string providerType, TaskType type) {
            return new List<DestinationTask>(call<List<SyncDestinationTask>>("GET", "/destinations?providerType=" + Uri.EscapeDataString(providerType) + "&taskType=" + TaskTypeHelper.convert(type), null));
        }

        public DestinationTask GetDestination(string id) {
            return call<SyncDestinationTask>("GET", "/destinations/" + Uri.EscapeDataString(id), null);
        }

        public void CreateDestination(SyncDestinationTask destination) {
            call<SyncDestinationTask>("POST", "/destinations", destination);
        }

        public void UpdateDestination(SyncDestinationTask destination) {
            call<SyncDestinationTask>("PUT", "/destinations/" + Uri.EscapeDataString(destination.Id), destination);
        }

        /// <summary>
        /// Lists the items that the destination has not stored yet. A start or end of 0 leaves
        /// that side open; both are milliseconds since the epoch.
        /// </summary>
        public List<SourceId> RemoteSync(string destinationTask, long start, long end) {
            return call<List<SourceId>>("GET", "/destinations/" + Uri.EscapeDataString(destinationTask) + "/items?start=" + start + "&end=" + end, null);
        }

        /// <summary>
        /// Returns an Activity for items of activity sources, else a SyncItem.
        /// </summary>
        public SyncItem GetSourceItem(string sourceDataId, string itemId, bool spreadSteps) {
            var item = call<JObject>("GET", "/sources/" + Uri.EscapeDataString(sourceDataId) + "/items/" + Uri.EscapeDataString(itemId) + "?spreadSteps=" + spreadSteps, null);
            if (TaskTypeHelper.convert((string) item["TaskType"]) == TaskType.Activity) {
                return item.ToObject<Activity>();
            }

            return item.ToObject<SyncItem>();
        }

        /// <summary>
        /// Records that the item was written to the destination, so later syncs list it no more.
        /// </summary>
        public void StoreSyncItem(string destinationTask, SourceId item, DateTime endTime, bool updateGPS, bool updateSteps) {
            call<SourceId>("POST", "/destinations/" + Uri.EscapeDataString(destinationTask) + "/items", new {
                item.SourceDataId, item.ItemId, EndTime = endTime, UpdateGPS = updateGPS, UpdateSteps = updateSteps
            });
        }

        public void FinishSync() {
            call<object>("POST", "/sync/finish", null);
        }

        /// <summary>
        /// The text shown to a user: the server's answer for a failing status, else the message.
        /// </summary>
        public string GetError(Exception e) {
            var webError = e as WebServiceQueryException;
            return webError?.getBody() ?? e.Message;
        }

        /// <summary>
        /// Posts the refresh token to the token path. A token that another caller already
        /// replaced is answered with the current one, so refreshes never run two at once or twice.
        /// </summary>
        public ClientToken refresh(ClientToken stale) {
            lock (refreshLock) {
                if (stale.AccessToken != token.AccessToken) {
                    return token;
                }

                log.Info("Refreshing token");
                var response = WebServiceQuery.makeRequest(baseUrl + "/oauth/token", "POST",
                    JsonConvert.SerializeObject(new { token.RefreshToken }), "application/json", null, true);
                token = JsonConvert.DeserializeObject<ClientToken>(response);
                // The handler returns whether it saved the token.
                if (TokenChanged == null || !TokenChanged(token)) {
                    config.Set("AccessToken", token.AccessToken);
                    config.Set("RefreshToken", token.RefreshToken);
                    config.Save();
                }

                return token;
            }
        }

        private T call<T>(string verb, string path, object body) {
            var sent = token;
            try {
                return send<T>(verb, path, body, sent);
            } catch (WebServiceQueryException e) when (e.getResponseCode() == 401) {
                return send<T>(verb, path, body, refresh(sent));
            }
        }

        private T send<T>(string verb, string path, object body, ClientToken sent) {
            var headers = new Dictionary<string, List<string>> {
                { "Authorization", new List<string> { "Bearer " + sent.AccessToken } }
            };
            var response = WebServiceQuery.makeRequest(baseUrl + path, verb, body == null ? null : JsonConvert.SerializeObject(body),
                "application/json", headers, body != null);
            return JsonConvert.DeserializeObject<T>(response);
        }
    }
}
