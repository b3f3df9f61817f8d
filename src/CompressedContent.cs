using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace BelbeRix {
    /// <summary>
    /// Wraps content and sends it gzip-compressed, with its headers and a Content-Encoding that
    /// names the encoding. The length is not known ahead, so the body goes out chunked.
    /// </summary>
    public class CompressedContent : HttpContent {
        private readonly HttpContent content;

        public CompressedContent(HttpContent content, string encoding) {
            this.content = content;
            foreach (var header in content.Headers) {
                Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            Headers.ContentEncoding.Add(encoding);
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context) {
            using (var gzip = new GZipStream(stream, CompressionMode.Compress, true)) {
                await content.CopyToAsync(gzip);
            }
        }

        protected override bool TryComputeLength(out long length) {
            length = -1;
            return false;
        }
    }
}
