using CSPServer;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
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
            var request = (HttpWebRequest)WebRequest.Create($"http://localhost:{_server.Port}/");
            request.Method = "OPTIONS";
            using (var response = request.GetResponse())
            {
                Assert.Equal("Content-Type", response.Headers["Access-Control-Allow-Headers"]);
                Assert.Equal("POST", response.Headers["Access-Control-Allow-Methods"]);
            }
        }

        [Fact]
        public void OriginInAvailableDomainsGetsItsCorsHeader()
        {
            var request = (HttpWebRequest)WebRequest.Create($"http://localhost:{_server.Port}/");
            request.Method = "POST";
            request.Headers["Origin"] = ServerFixture.AllowedOrigin;
            using (var writer = new StreamWriter(request.GetRequestStream()))
                writer.Write("{\"type\":\"x\"}");
            var response = (HttpWebResponse)Assert.Throws<WebException>(() => request.GetResponse()).Response;
            Assert.Equal(400, (int)response.StatusCode);
            Assert.Equal(ServerFixture.AllowedOrigin, response.Headers["Access-Control-Allow-Origin"]);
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
