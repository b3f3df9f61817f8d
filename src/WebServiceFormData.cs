/*
 * Builds a multipart/form-data body in memory. Each add call encodes one part as UTF-8 text
 * (delimiter line, Content-Disposition, optional Content-Type, blank line, data, CRLF) and writes
 * it to a MemoryStream. finish appends the closing delimiter once. toByteArray and sendRequest
 * call finish first, and sendRequest then posts the bytes through WebServiceQuery.makePostRequest
 * with the matching Content-Type header. Parts must be added before any of these three calls, or
 * they will follow the closing delimiter.
 */
using System;
using System.IO;
using System.Text;

namespace BelbeRix {
    /**
     * Implements presentation of form data necessary
     * to encode HTTP requests using the
     * multipart/form-data mime type.
     * This class is based on analogue from
     * <a href="http://hc.apache.org/" target="_blank">Apache HttpComponents</a>;
     * see also <a href="http://www.ietf.org/rfc/rfc2046.txt" target="_blank">RFC2046</a>.
     *
     * @see <a href="http://hc.apache.org/httpcomponents-client-ga/httpmime/apidocs/org/apache/http/entity/mime/MultipartEntity.html">MultipartEntity</a>
     * 
     * We adapted this class to push its data into a string builder
     * so that we could utilize the HTTPUrlConnection and not have
     * to port the entire library, which is quite large :-P
     **/
    public class WebServiceFormData : IDisposable {
        /// <summary>
        /// CRLF, the line break multipart requires after each header line and around each part's
        /// data.
        /// </summary>
        private const string separator = "\r\n";
        private readonly string boundary;
        private readonly MemoryStream body = new MemoryStream();
        private bool isFinished;

        public WebServiceFormData() {
            // The default boundary is a fixed dash prefix plus the current epoch milliseconds;
            // because CurrentMillis is a double, its text may include a decimal point.
            boundary = "---------------------------" + utils.CurrentMillis;
        }

        /// <summary>
        /// A caller-supplied boundary must not occur inside any part's data, since nothing here
        /// escapes it or checks for it.
        /// </summary>
        public WebServiceFormData(string boundary) {
            this.boundary = boundary;
        }

        public void addFormBody(string name, string data) {
            addFormBody(name, data, null);
        }

        /// <summary>
        /// For name "a", data "1" and no type, the part is "--B", then Content-Disposition with
        /// name="a", an empty line, and "1", each followed by CRLF.
        /// </summary>
        public void addFormBody(string name, string data, string type) {
            var form = new StringBuilder();
            form.Append("--").Append(boundary).Append(separator);
            form.Append("Content-Disposition: form-data; name=\"").Append(name).Append("\"").Append(separator);
            if (type != null) {
                form.Append("Content-Type: ").Append(type).Append(separator);
            }

            form.Append(separator);
            form.Append(data);
            form.Append(separator);
            appendStringBuilder(form);
        }

        protected void appendStringBuilder(StringBuilder form) {
            var data = utils.GetBytes(form.ToString());
            body.Write(data, 0, data.Length);
        }

        public void addFile(string name, string data, string type, string filename) {
            var form = new StringBuilder();
            form.Append("--").Append(boundary).Append(separator);
            form.Append("Content-Disposition: form-data; name=\"").Append(name).Append("\"; filename=\"")
                .Append(filename).Append("\"").Append(separator);
            if (type != null) {
                form.Append("Content-Type: ").Append(type).Append(separator);
            }

            form.Append(separator);
            form.Append(data);
            form.Append(separator);
            appendStringBuilder(form);
        }

        /// <summary>
        /// Header text is UTF-8 encoded, but the byte payload is copied into the body unchanged; a
        /// lone CRLF then closes the part.
        /// </summary>
        public void addFile(string name, byte[] data, string type, string filename) {
            var form = new StringBuilder();
            form.Append("--").Append(boundary).Append(separator);
            form.Append("Content-Disposition: form-data; name=\"").Append(name).Append("\"; filename=\"")
                .Append(filename).Append("\"").Append(separator);
            if (type != null) {
                form.Append("Content-Type: ").Append(type).Append(separator);
            }

            form.Append(separator);
            appendStringBuilder(form);
            body.Write(data, 0, data.Length);
            form = new StringBuilder();
            form.Append(separator);
            appendStringBuilder(form);
        }

        public string getContentTypeHeaderValue() {
            return "multipart/form-data; charset=UTF-8; boundary=" + boundary;
        }

        /// <summary>
        /// The isFinished flag makes repeated calls add the closing "--boundary--" only once, and
        /// no CRLF follows it.
        /// </summary>
        public void finish() {
            if (!isFinished) {
                appendStringBuilder(new StringBuilder("--" + boundary + "--"));
                isFinished = true;
            }
        }

        public byte[] toByteArray() {
            finish();
            return body.ToArray();
        }

        public string sendRequest(string requestUrl,
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> headers) {
            return WebServiceQuery.makePostRequest(requestUrl, toByteArray(), getContentTypeHeaderValue(), headers);
        }

        public void Dispose() {
            body.Dispose();
        }
    }
}
