/*
 * Wraps the Sensibo cloud REST API with a single HttpClient built once per instance from a fixed
 * API key and base address. The public methods build a path plus an optional query or payload and
 * pass them to SendAsync. They then turn the parsed JSON dictionary into SensiboPod or AcState
 * objects. SendAsync is the one place that appends the key, serialises bodies, and converts
 * timeouts, network faults, HTTP errors and bad JSON into SensiboApiException. Dispose the client
 * when done to release the HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Sensibo.Core
{
    /// <summary>HTTPS client for the Sensibo cloud API (v2) — pure BCL.</summary>
    public sealed class SensiboClient : IDisposable
    {
        /// <summary>
        /// Used when the constructor gets no base URL or a null one.
        /// </summary>
        public const string DefaultBaseUrl = "https://home.sensibo.com/api/v2";
        /// <summary>
        /// Names exactly the sections SensiboPod.FromJson parses, and both pod reads send it as the
        /// fields query.
        /// </summary>
        internal const string PodFields =
            "id,room,productModel,macAddress,firmwareVersion,connectionStatus,acState,measurements,remoteCapabilities,smartMode";

        private readonly HttpClient _http;
        /// <summary>
        /// Trimmed once in the constructor, then escaped into every request URL by SendAsync.
        /// </summary>
        private readonly string _apiKey;
        private readonly string _baseUrl;

        /// <summary>
        /// A null handler makes the constructor build a default HttpClientHandler. Passing one, for
        /// example a test stub, skips the TLS and decompression setup. Timeout defaults to 20
        /// seconds.
        /// </summary>
        public SensiboClient(string apiKey, HttpMessageHandler handler = null,
            string baseUrl = DefaultBaseUrl, TimeSpan? timeout = null)
        {
            // Whitespace-only keys are rejected as well as null and empty ones.
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("API key is required.", "apiKey");
            _apiKey = apiKey.Trim();
            // Trimming trailing slashes makes a base ending in "/v2" and one ending in "/v2/"
            // produce the same URLs once paths starting with '/' are appended.
            _baseUrl = (baseUrl ?? DefaultBaseUrl).TrimEnd('/');
            if (handler == null)
            {
                // Adds TLS 1.2 to the process-wide protocol flags without clearing the others, so
                // it affects every ServicePointManager connection in the process.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
                catch (NotSupportedException) { /* já ativo por padrão */ }
                // Compressed responses are inflated by the handler, so ReadAsStringAsync in
                // SendAsync sees plain JSON text.
                handler = new HttpClientHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                };
            }
            _http = new HttpClient(handler) { Timeout = timeout ?? TimeSpan.FromSeconds(20) };
            _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        }

        /// <summary>Lista os Pods (equipamentos) da conta.</summary>
        public async Task<IReadOnlyList<SensiboPod>> GetPodsAsync(CancellationToken ct = default(CancellationToken))
        {
            // Items that are not objects, or that parse without an id, are skipped instead of
            // failing the whole list. A null result array yields an empty list.
            var json = await SendAsync(HttpMethod.Get, "/users/me/pods",
                "fields=" + PodFields, null, ct).ConfigureAwait(false);
            var pods = new List<SensiboPod>();
            var result = JsonExtensions.Arr(json, "result");
            if (result == null) return pods;
            foreach (var item in result)
            {
                var pod = SensiboPod.FromJson(item as Dictionary<string, object>);
                if (pod != null && !string.IsNullOrEmpty(pod.Id)) pods.Add(pod);
            }
            return pods;
        }

        /// <summary>Lê um Pod específico.</summary>
        public async Task<SensiboPod> GetPodAsync(string podId,
            CancellationToken ct = default(CancellationToken))
        {
            // The pod id is escaped into the path, and a null id makes Uri.EscapeDataString throw
            // ArgumentNullException. FromJson returns null when given null, so callers must handle
            // a null pod.
            var json = await SendAsync(HttpMethod.Get, "/pods/" + Uri.EscapeDataString(podId),
                "fields=" + PodFields, null, ct).ConfigureAwait(false);
            return SensiboPod.FromJson(JsonExtensions.Obj(json, "result"));
        }

        /// <summary>Aplica o estado da A/C e devolve o estado confirmado pela nuvem.</summary>
        public async Task<AcState> SetAcStateAsync(string podId, AcState state,
            ModeCapabilities caps, CancellationToken ct = default(CancellationToken))
        {
            // The caps argument filters the body: the capabilities of the target mode drop every
            // field that mode does not list, while null sends every set field.
            var payload = new Dictionary<string, object> { { "acState", state.ToJson(caps) } };
            var json = await SendAsync(HttpMethod.Post, "/pods/" + Uri.EscapeDataString(podId) + "/acStates",
                null, payload, ct).ConfigureAwait(false);
            var result = JsonExtensions.Obj(json, "result");
            // A missing status counts as success. Any other status than "Success", compared
            // case-insensitively, throws, using failureReason in the message when present and the
            // status text otherwise.
            var status = JsonExtensions.Str(result, "status");
            if (status != null && !string.Equals(status, "Success", StringComparison.OrdinalIgnoreCase))
                throw new SensiboApiException("Sensibo rejected the command: "
                    + (JsonExtensions.Str(result, "failureReason") ?? status), null, null);
            // Returns the state echoed in the result, or null when FromJson receives no acState
            // object.
            return AcState.FromJson(JsonExtensions.Obj(result, "acState"));
        }

        /// <summary>Liga/desliga o Climate React (Smart Mode) do Pod.</summary>
        public Task SetClimateReactAsync(string podId, bool enabled,
            CancellationToken ct = default(CancellationToken))
        {
            // The parsed response is discarded, so callers learn of failure only through
            // SensiboApiException.
            var payload = new Dictionary<string, object> { { "enabled", enabled } };
            return SendAsync(new HttpMethod("PUT"), "/pods/" + Uri.EscapeDataString(podId) + "/smartmode",
                null, payload, ct);
        }

        /// <summary>
        /// Shared request path for every public method. It returns the top-level JSON object, or an
        /// empty dictionary for an empty or non-object body.
        /// </summary>
        private async Task<Dictionary<string, object>> SendAsync(HttpMethod method, string path,
            string query, object payload, CancellationToken ct)
        {
            // The query, when present, goes before the key, joined by '&'. Only the key is escaped
            // here. Example: path "/pods/abc" with query "fields=id" gives
            // "/pods/abc?fields=id&apiKey=…".
            var url = _baseUrl + path + "?" + (string.IsNullOrEmpty(query) ? "" : query + "&")
                + "apiKey=" + Uri.EscapeDataString(_apiKey);
            using (var request = new HttpRequestMessage(method, url))
            {
                // A body is attached only for a non-null payload, so GET requests carry none.
                if (payload != null)
                    request.Content = new StringContent(MiniJson.Serialize(payload), Encoding.UTF8, "application/json");
                HttpResponseMessage response;
                try
                {
                    response = await _http.SendAsync(request, ct).ConfigureAwait(false);
                }
                catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
                {
                    // A TaskCanceledException while the caller's token is not cancelled is the
                    // HttpClient timeout. A real caller cancellation skips this filter and
                    // propagates unchanged.
                    throw new SensiboApiException("Timeout talking to the Sensibo cloud.", null, ex);
                }
                catch (HttpRequestException ex)
                {
                    throw new SensiboApiException("Network error talking to the Sensibo cloud: " + ex.Message, null, ex);
                }
                // The response is disposed after the body is read on every path, including the
                // throws below.
                using (response)
                {
                    var body = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // 401 and 403 both map to the invalid-key message. Any other non-success code
                    // reports its number, so 429 gives "Sensibo API returned HTTP 429.". The
                    // status code travels in the exception so callers can branch on it.
                    if (!response.IsSuccessStatusCode)
                        throw new SensiboApiException(
                            response.StatusCode == HttpStatusCode.Unauthorized
                                || response.StatusCode == HttpStatusCode.Forbidden
                                    ? "Invalid Sensibo API key."
                                    : "Sensibo API returned HTTP " + (int)response.StatusCode + ".",
                            response.StatusCode, null);
                    // An empty success body returns an empty dictionary, so the readers above find
                    // no result and return an empty list or null.
                    if (string.IsNullOrWhiteSpace(body)) return new Dictionary<string, object>();
                    try
                    {
                        // A top-level JSON array or scalar also becomes an empty dictionary
                        // instead of an error.
                        return MiniJson.Parse(body) as Dictionary<string, object> ?? new Dictionary<string, object>();
                    }
                    catch (FormatException ex)
                    {
                        // Only FormatException is wrapped; any other parser exception propagates
                        // as is.
                        throw new SensiboApiException("Invalid JSON received from the Sensibo cloud.", response.StatusCode, ex);
                    }
                }
            }
        }

        public void Dispose() { _http.Dispose(); }
    }
}
