/*
 * Exercises the static HTTP helpers, URL encoding, multipart form upload, and date and distance
 * conversion. Each test gets its own Stand server, which is disposed afterwards. The first test
 * trades the stored refresh token for an access token and then calls an endpoint with it as a
 * bearer header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace BelbeRix.Tests {
    public class HelperTests : IDisposable {
        private readonly Stand stand = new Stand();

        public void Dispose() {
            stand.Dispose();
        }

        /// <summary>
        /// Builds the header map shape the request helper takes, a header name mapped to a list of
        /// values.
        /// </summary>
        private Dictionary<string, List<string>> bearer(string token) {
            return new Dictionary<string, List<string>> { { "Authorization", new List<string> { "Bearer " + token } } };
        }

        [Fact]
        public void WebServiceQueryPostsGzipAndGets() {
            // Posts the refresh token as a JSON body; the returned access token must equal the one
            // the server issued.
            var token = JsonConvert.DeserializeObject<ClientToken>(WebServiceQuery.makeRequest(stand.Url + "/oauth/token", "POST",
                "{\"RefreshToken\": \"" + Stand.Refresh + "\"}", "application/json", null, true));
            Assert.Equal(stand.Server.AccessToken, token.AccessToken);

            var sources = WebServiceQuery.makeRequest(stand.Url + "/sources?providerType=Garmin", bearer(token.AccessToken));
            Assert.Contains("Garmin activities", sources);
        }

        [Fact]
        public void WebServiceQueryThrowsTheFailingStatus() {
            // A rejected token comes back as an exception carrying the HTTP status, here 401,
            // rather than as a returned body.
            var e = Assert.Throws<WebServiceQueryException>(() => WebServiceQuery.makeRequest(stand.Url + "/sources?providerType=Garmin", bearer("stale")));
            Assert.Equal(401, e.getResponseCode());
        }

        [Fact]
        public void UrlEncodeWritesSpacesAsPercent20() {
            // On Mono, HttpUtility otherwise loads System.Web's configuration system, and Config's
            // later saves would no longer find the data protection stand-in.
            System.Web.Util.HttpEncoder.Current = new System.Web.Util.HttpEncoder();
            // A space becomes %20 rather than +, and a literal plus is escaped as lowercase %2b.
            Assert.Equal("a%20b%2bc", WebServiceQuery.urlEncode("a b+c"));
        }

        [Fact]
        public void FormDataSendsTheFileBytesUnchanged() {
            // One API call runs before the raw form request, which then authenticates with the
            // server's current access token.
            stand.Api().GetSources("Garmin");
            // These bytes, including zero and 255, must arrive exactly as given, so any text
            // re-encoding of the body shows up as a mismatch.
            var bytes = new byte[] { 0, 13, 10, 45, 45, 255, 1 };
            var form = new WebServiceFormData();
            form.addFile("filename", bytes, "application/octet-stream", "run.fit");
            var reply = JsonConvert.DeserializeObject<Dictionary<string, string>>(form.sendRequest(stand.Url + "/notebook/upload?json", bearer(stand.Server.AccessToken)));
            Assert.Equal(bytes, stand.Server.Uploads[reply["id"]]);
        }

        [Fact]
        public void UtilsConvertsEpochMillisecondsAndMidnights() {
            // 86,400,000 ms is exactly one day, so the epoch plus that value is midnight on 2
            // January 1970 UTC.
            Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), utils.FromMilliseconds(86400000));
            Assert.Equal(86400000, utils.ToMilliseconds(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc)));
            var local = new DateTime(2026, 6, 12, 1, 0, 0, DateTimeKind.Local);
            // A local time is converted to UTC before counting milliseconds, so the local and UTC
            // forms give the same value.
            Assert.Equal(utils.ToMilliseconds(local.ToUniversalTime()), utils.ToMilliseconds(local));
            // Keeps the local calendar date and relabels it UTC without shifting the clock: 01:00
            // local on 12 June gives 00:00 UTC on 12 June.
            Assert.Equal(new DateTime(2026, 6, 12, 0, 0, 0, DateTimeKind.Utc), utils.MakeMidnightNoConversion(local));
            Assert.Equal("aGk=", utils.Base64Encode("hi"));
            Assert.Equal("hi", utils.Base64Decode("aGk="));
        }

        [Fact]
        public void DistanceConverterConvertsMilesMetersAndYards() {
            // One mile is 1609.344 m; the last argument is the number of decimal places compared.
            Assert.Equal(1609.344, DistanceConverter.ConvertMilesToMeters(1), 9);
            Assert.Equal(1, DistanceConverter.ConvertMetersToMiles(1609.344), 6);
            // 100 km comes to 62.1371192 miles, checked to nine places.
            Assert.Equal(62.1371192, DistanceConverter.ConvertKilometersToMiles(100), 9);
            Assert.Equal(91.44, DistanceConverter.ConvertYardToMeters(100), 9);
        }
    }
}
