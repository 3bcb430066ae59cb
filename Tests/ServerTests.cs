/*
 * Checks the server's HTTP layer through the shared fixture: preflight headers on the port taken
 * from the registry, CORS handling of allowed and other origins, the JSON error for an unknown job
 * type, and that LogsForm puts its entries into its text box.
 */
using CSPServer;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    [Collection("Server")]
    public class ServerTests
    {
        private readonly ServerFixture _server;

        public ServerTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void OptionsAnswersThePreflightHeadersOnTheRegistryPort()
        {
            using (var response = _server.Send("OPTIONS", null))
            {
                Assert.Equal("Content-Type", response.Headers["Access-Control-Allow-Headers"]);
                Assert.Equal("POST", response.Headers["Access-Control-Allow-Methods"]);
            }
        }

        [Fact]
        public void OriginInAvailableDomainsGetsItsCorsHeader()
        {
            // The unknown type x still gets 400, but the answer must carry the allowed origin, so
            // the header is added even to an error answer.
            using (var response = _server.Send("POST", "{\"type\":\"x\"}", ServerFixture.AllowedOrigin))
            {
                Assert.Equal(400, (int)response.StatusCode);
                Assert.Equal(ServerFixture.AllowedOrigin, response.Headers["Access-Control-Allow-Origin"]);
            }
        }

        [Fact]
        public void UnknownTypeGives400WithTheErrorAsJson()
        {
            var (status, body) = _server.Post(new { type = "x" });
            Assert.Equal(400, status);
            Assert.Equal("Недопустимое значение параметра type.", ServerFixture.Message(body));
        }

        [Fact]
        public void OriginOutsideAvailableDomainsGives403()
        {
            // An origin outside AvailableDomains is refused with 403 before the type is judged,
            // since x alone would give 400.
            var (status, body) = _server.Post(new { type = "x" }, "http://example.org");
            Assert.Equal(403, status);
            Assert.Equal("Источник запроса не разрешён.", ServerFixture.Message(body));
        }

        [Fact]
        public void LogsFormShowsTheEntriesItIsGiven()
        {
            using (var form = new LogsForm(new List<string> { "first entry\n", "second entry\n" }))
            {
                var text = form.Controls.OfType<TextBox>().Single().Text;
                Assert.Contains("first entry", text);
                Assert.Contains("second entry", text);
            }
        }
    }
}
