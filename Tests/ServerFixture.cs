using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the real CSPServer.exe under Mono with its own HOME (registry, certificate store) and a free port.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public readonly string Home = Path.Combine(Path.GetTempPath(), "csp-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        public readonly X509Certificate2 StoreCertificate;
        private readonly Process _server;

        public ServerFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var registryKey = Path.Combine(Home, ".mono/registry/CurrentUser/software/bravatec.net/usersettings/signaturesettings");
            Directory.CreateDirectory(registryKey);
            File.WriteAllText(Path.Combine(registryKey, "values.xml"),
                $"<values><value name=\"port\" type=\"string\">{Port}</value></values>");

            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout store.key -out store.pem -days 30 -subj /CN=Store");
            Run("openssl", "x509 -in store.pem -outform der -out store.cer");
            Run("openssl", "pkcs12 -export -legacy -passout pass:test -in store.pem -inkey store.key -out store.pfx");
            Run("certmgr", "-add -c My store.cer");
            Run("certmgr", "-importKey -c -p test My store.pfx");
            StoreCertificate = new X509Certificate2(Path.Combine(Home, "store.cer"));

            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CSPServer.exe") + "\"") { UseShellExecute = false, WorkingDirectory = Home };
            start.EnvironmentVariables["HOME"] = Home;
            _server = Process.Start(start);
            for (var i = 0; Send("OPTIONS", null, null).Status != 200; i++)
            {
                Assert.True(i < 120 && !_server.HasExited, "CSPServer did not start");
                Thread.Sleep(500);
            }
        }

        private void Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = Home, RedirectStandardOutput = true };
            start.EnvironmentVariables["HOME"] = Home;
            using (var process = Process.Start(start))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, program + " " + arguments);
            }
        }

        public (int Status, string Body) Send(string method, string json, string origin)
        {
            var request = (HttpWebRequest)WebRequest.Create($"http://localhost:{Port}/");
            request.Method = method;
            if (origin != null)
                request.Headers["Origin"] = origin;
            try
            {
                if (json != null)
                    using (var writer = new StreamWriter(request.GetRequestStream()))
                        writer.Write(json);
                return Read((HttpWebResponse)request.GetResponse());
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return Read((HttpWebResponse)ex.Response);
            }
            catch (WebException)
            {
                return (0, null);
            }
        }

        /// <summary>
        /// POST of a request object; the answer is parsed as JSON.
        /// </summary>
        public (int Status, JToken Body) Post(object request, string origin = null)
        {
            var (status, body) = Send("POST", JObject.FromObject(request).ToString(), origin);
            return (status, JToken.Parse(body));
        }

        /// <summary>
        /// POST that must succeed; its answer.
        /// </summary>
        public JToken Call(object request)
        {
            var (status, body) = Post(request);
            Assert.True(status == 200, body.ToString());
            return body;
        }

        /// <summary>
        /// The message of an exception that the server sent as JSON.
        /// </summary>
        public static string Message(JToken error)
        {
            return ((JObject)error).GetValue("message", StringComparison.OrdinalIgnoreCase).Value<string>();
        }

        private static (int, string) Read(HttpWebResponse response)
        {
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return ((int)response.StatusCode, reader.ReadToEnd());
        }

        public void Dispose()
        {
            _server.Kill();
            Directory.Delete(Home, true);
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
