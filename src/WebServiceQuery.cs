/*
 * Sends synchronous HTTP requests through HttpClient: a GET, a POST of raw bytes, and a general
 * request chosen by verb, with an optional gzip body and response-header capture. Each method
 * makes a bounded number of attempts, builds a fresh client per attempt and blocks on the async
 * calls. A success status returns the body text. An error status throws WebServiceQueryException
 * carrying the code and body, except 503, which is recorded and tried again. When attempts run
 * out, the last recorded exception is wrapped in a WebServiceQueryException with code -1. Header
 * dictionaries map each name to a list of values, and "Authorization" values are split into scheme
 * and parameter.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace BelbeRix {
    /**
     * Handles queries to websites, specifically OAuth 2 ones.
     */
    public class WebServiceQuery {
        private static readonly ILog log = LogManager.GetLogger(typeof(WebServiceQuery));
        /// <summary>
        /// This counts attempts, not extra retries: each method makes at most three requests.
        /// </summary>
        private static readonly int retries = 3;
        /// <summary>
        /// The timeout applies per attempt, so one call can block for roughly fifteen minutes if
        /// every attempt times out.
        /// </summary>
        private static readonly int TIMEOUT_IN_SECONDS = 300;

        /// <summary>
        /// Sends a GET with the given headers. Non-Authorization headers go on the client's default
        /// request headers, since a GET has no content to carry them.
        /// </summary>
        public static string makeRequest(string url, Dictionary<string, List<string>> headers) {
            Exception exception = null;
            int time;
            for (time = 0; time < retries; time++) {
                // A new client per attempt is disposed by the using block, so the headers are
                // reapplied from the dictionary on each pass.
                using (var client = createHttpClient()) {
                    client.BaseAddress = new Uri(url);
                    client.Timeout = TimeSpan.FromSeconds(TIMEOUT_IN_SECONDS);

                    if (headers != null) {
                        foreach (var key in headers.Keys) {
                            foreach (var v in headers[key]) {
                                // The value is split on spaces. The first word is the scheme, and
                                // the rest is rejoined with single spaces as the parameter, so
                                // "Bearer abc def" gives scheme "Bearer" and parameter "abc def".
                                // A one-word value gives an empty parameter, and a later
                                // Authorization value replaces an earlier one.
                                if (key == "Authorization") {
                                    string[] values = v.Split(' ');
                                    string value = "";
                                    for (int i = 1; i < values.Length; i++) {
                                        if (i != 1) {
                                            value += " ";
                                        }

                                        value += values[i];
                                    }

                                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(values[0], value);
                                } else {
                                    client.DefaultRequestHeaders.TryAddWithoutValidation(key, v);
                                }
                            }
                        }
                    }

                    try {
                        // .Result blocks the caller. Transport failures and timeouts arrive
                        // wrapped in an AggregateException, which the catch below records before
                        // the next attempt.
                        using (var response = client.GetAsync(url).Result) {
                            using (var content = response.Content) {
                                if (response.IsSuccessStatusCode) {
                                    var resultTask = content.ReadAsStringAsync();
                                    resultTask.Wait();
                                    // by calling .Result you are performing a synchronous call
                                    return resultTask.Result;
                                } else {
                                    var resultTask = content.ReadAsStringAsync();
                                    resultTask.Wait();
                                    // by calling .Result you are performing a synchronous call
                                    var result = resultTask.Result;
                                    log.Info("Unexpected status code: " + response.StatusCode + ": " + result);
                                    exception = new WebServiceQueryException((int) response.StatusCode, result, result);
                                    // Only 503 Service Unavailable leads to another attempt;
                                    // continue leaves the using blocks, disposing the response and
                                    // client first.
                                    if (response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable) {
                                        continue;
                                    }

                                    // Any other error status escapes at once, because the catch
                                    // only handles AggregateException.
                                    throw exception;
                                }
                            }
                        }
                    } catch (AggregateException ae) {
                        log.Info("Caught connection exception; retrying", ae);
                        exception = ae;
                    }
                }
            }

            if (exception == null) {
                exception = new NullReferenceException();
            }

            // This is reached only after all attempts fail. For example, three 503 responses end
            // here with code -1, the last body as message and the 503 exception as cause.
            throw new WebServiceQueryException(-1, exception.Message, exception.Message, exception);
        }

        /// <summary>
        /// Responses compressed with gzip or deflate are decompressed automatically before their
        /// text is read.
        /// </summary>
        private static HttpClient createHttpClient() {
            return new HttpClient(new HttpClientHandler {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            });
        }

        /// <summary>
        /// POSTs a raw byte body, such as the one WebServiceFormData produces. A null array makes
        /// ByteArrayContent throw before any request is sent.
        /// </summary>
        public static string makePostRequest(string url, byte[] datatoSend, string contentType, Dictionary<string, List<string>> headers) {
            Exception exception = null;
            int time;
            for (time = 0; time < retries; time++) {
                using (var client = createHttpClient()) {
                    client.BaseAddress = new Uri(url);
                    client.Timeout = TimeSpan.FromSeconds(TIMEOUT_IN_SECONDS);

                    HttpContent c = new ByteArrayContent(datatoSend);
                    c.Headers.ContentLength = datatoSend.Length;
                    // Removing then adding without validation sends the caller's Content-Type
                    // string as given, such as a multipart value with its boundary parameter.
                    c.Headers.Remove("Content-Type");
                    c.Headers.TryAddWithoutValidation("Content-Type", contentType);

                    if (headers != null) {
                        foreach (var key in headers.Keys) {
                            foreach (var v in headers[key]) {
                                if (key == "Authorization") {
                                    string[] values = v.Split(' ');
                                    string value = "";
                                    for (int i = 1; i < values.Length; i++) {
                                        if (i != 1) {
                                            value += " ";
                                        }

                                        value += values[i];
                                    }

                                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(values[0], value);
                                } else {
                                    // Here non-Authorization headers are added to the content's
                                    // headers, not the client's.
                                    c.Headers.TryAddWithoutValidation(key, v);
                                }
                            }
                        }
                    }

                    try {
                        // Wait throws AggregateException on transport failure or timeout, and the
                        // catch handles it as in the GET path.
                        var responseTask = client.PostAsync(url, c);
                        responseTask.Wait();
                        using (var response = responseTask.Result) {
                            using (var content = response.Content) {
                                if (response.IsSuccessStatusCode) {
                                    var resultTask = content.ReadAsStringAsync();
                                    resultTask.Wait();
                                    // by calling .Result you are performing a synchronous call
                                    return resultTask.Result;
                                } else {
                                    var resultTask = content.ReadAsStringAsync();
                                    resultTask.Wait();
                                    // by calling .Result you are performing a synchronous call
                                    var result = resultTask.Result;
                                    log.Info("Unexpected status code: " + response.StatusCode + ": " + result);
                                    exception = new WebServiceQueryException((int) response.StatusCode, result, result);
                                    if (response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable) {
                                        continue;
                                    }

                                    throw exception;
                                }
                            }
                        }
                    } catch (AggregateException ae) {
                        log.Warn("Caught connection exception; retrying", ae);
                        exception = ae;
                    }
                }
            }

            if (exception == null) {
                exception = new NullReferenceException();
            }

            throw new WebServiceQueryException(-1, exception.Message, exception.Message, exception);
        }

        public static string makeRequest(string url, string verb, string dataToSend, string contentType, Dictionary<string, List<string>> headers, bool gzip) {
            return makeRequest(url, verb, dataToSend, contentType, headers, gzip, null);
        }

        /// <summary>
        /// Sends by verb name with an optional gzip-wrapped body; on success, if returnHeaders is
        /// given, the response headers are copied into it.
        /// </summary>
        public static string makeRequest(string url, string verb, string dataToSend, string contentType, Dictionary<string, List<string>> headers, bool gzip, Dictionary<string, List<string>> returnHeaders) {
            Exception exception = null;
            int time;
            for (time = 0; time < retries; time++) {
                using (var client = createHttpClient()) {
                    client.BaseAddress = new Uri(url);
                    client.Timeout = TimeSpan.FromSeconds(TIMEOUT_IN_SECONDS);

                    // A null body becomes an empty string, so GET and DELETE callers may pass
                    // null; those verbs send no content anyway.
                    if (dataToSend == null) {
                        dataToSend = "";
                    }

                    var bytes = utils.GetBytes(dataToSend);
                    HttpContent c = new ByteArrayContent(bytes);
                    // With gzip, the bytes are wrapped in CompressedContent and no Content-Length
                    // is set here; otherwise the length is the UTF-8 byte count.
                    if (gzip) {
                        c = new CompressedContent(c, "gzip");
                    } else {
                        c.Headers.ContentLength = bytes.Length;
                    }

                    c.Headers.Remove("Content-Type");
                    c.Headers.TryAddWithoutValidation("Content-Type", contentType);

                    if (headers != null) {
                        foreach (var key in headers.Keys) {
                            foreach (var v in headers[key]) {
                                if (key == "Authorization") {
                                    string[] values = v.Split(' ');
                                    string value = "";
                                    for (int i = 1; i < values.Length; i++) {
                                        if (i != 1) {
                                            value += " ";
                                        }

                                        value += values[i];
                                    }

                                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(values[0], value);
                                } else {
                                    c.Headers.TryAddWithoutValidation(key, v);
                                }
                            }
                        }
                    }

                    Task<HttpResponseMessage> responseTask;
                    // Verb matching is case-sensitive: "get" reaches the default case and throws
                    // code 0 on the first attempt, bypassing retries.
                    switch (verb) {
                        case "GET":
                            responseTask = client.GetAsync(url);
                            break;
                        case "PUT":
                            responseTask = client.PutAsync(url, c);
                            break;
                        case "DELETE":
                            responseTask = client.DeleteAsync(url);
                            break;
                        case "POST":
                            responseTask = client.PostAsync(url, c);
                            break;
                        default:
                            throw new WebServiceQueryException(0, null, "Unknown verb: " + verb);
                    }

                    // There is no catch here, so a transport failure surfaces as the
                    // AggregateException from Wait, and only a 503 response leads to another
                    // attempt.
                    responseTask.Wait();
                    using (var response = responseTask.Result) {
                        using (var content = response.Content) {
                            if (response.IsSuccessStatusCode) {
                                var resultTask = content.ReadAsStringAsync();
                                resultTask.Wait();
                                // by calling .Result you are performing a synchronous call

                                var result = resultTask.Result;
                                if (returnHeaders != null) {
                                    // response.Headers holds response headers only, not content
                                    // headers such as Content-Type; each name overwrites any
                                    // existing entry with a copy of its values.
                                    foreach (var iter in response.Headers) {
                                        returnHeaders[iter.Key] = new List<string>(iter.Value);
                                    }
                                }

                                return result;
                            } else {
                                var resultTask = content.ReadAsStringAsync();
                                resultTask.Wait();
                                // by calling .Result you are performing a synchronous call
                                var result = resultTask.Result;
                                log.Info("Unexpected status code: " + response.StatusCode + ": " + result);
                                exception = new WebServiceQueryException((int) response.StatusCode, result, result);
                                if (response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable) {
                                    continue;
                                }

                                throw exception;
                            }
                        }
                    }
                }
            }

            if (exception == null) {
                exception = new NullReferenceException();
            }

            throw new WebServiceQueryException(-1, exception.Message, exception.Message, exception);
        }

        /// <summary>
        /// HttpUtility.UrlEncode writes spaces as "+" and a literal "+" as "%2b", so every
        /// remaining "+" came from a space: "a b+c" becomes "a+b%2bc", then "a%20b%2bc". Null input
        /// gives null.
        /// </summary>
        public static string urlEncode(string code) {
            if (code == null) {
                return null;
            }

            string encoded = System.Web.HttpUtility.UrlEncode(code);
            if (encoded == null) {
                return null;
            }

            return encoded.Replace("+", "%20");
        }
    }
}
