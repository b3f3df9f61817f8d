using System;
using System.IO;
using log4net;

namespace BelbeRix {
    /**
     * Normal operation is to just return nulls, but we'll use throws instead.
     *
     * All status codes explained (400 - 599):
     * https://en.wikipedia.org/wiki/List_of_HTTP_status_codes
    */
    public class WebServiceQueryException : IOException {
        /// <summary>
        /// Holds the HTTP status. It is -1 when all retries failed and 0 for an unknown verb.
        /// </summary>
        private readonly int code;
        private readonly string body;

        /// <summary>
        /// For failing statuses, message and body are the same text, so the message can expose the
        /// response body too.
        /// </summary>
        public WebServiceQueryException(int code, string body, string message) : base(message) {
            this.code = code;
            this.body = body;
        }

        /// <summary>
        /// Derives from IOException, so callers catching IOException also receive these.
        /// </summary>
        public WebServiceQueryException(int code, string body, string message, Exception cause) : base(message, cause) {
            this.code = code;
            this.body = body;
        }

        /**
         * Get the response from the web server.
         *
         * @return
         */
        public int getResponseCode() {
            return code;
        }

        /**
         * Get the response returned by the web server.
         *
         * @return If response code was 400 - 599 this can be non-null. <em>This may contain authentication
         *         tokens or other sensitive information.</em>
         */
        public string getBody() {
            return body;
        }
    }
}
