/*
 * Builds an isolated environment for end-to-end tests and runs the built server in it under Mono.
 * The environment is a temporary HOME holding a registry value with a free port, a certificate
 * with its key in the user store My, and a SoftHSM token with a second key and certificate. The
 * constructor does this setup in order, starts the server with HOME and SoftHSM settings in its
 * environment, and polls it until it answers; Dispose kills it and removes the directory. Send,
 * Post, Call and Verify build on each other, adding JSON parsing, success checks and verify
 * requests for the test classes.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// Unique per fixture; the registry files, certificate store, token directory and generated
        /// keys all live here, and Dispose deletes it.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "csp-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        public readonly X509Certificate2 StoreCertificate;
        public readonly X509Certificate2 TokenCertificate;
        public const string TokenPin = "1234";
        public const string AllowedOrigin = "http://allowed.test";
        private readonly Process _server;

        public ServerFixture()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped at once so
            // the server can bind the same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Mono keeps the current user's registry as files under HOME; values.xml here gives
            // the server a string value port holding the chosen number, which the OPTIONS test
            // relies on.
            var registryKey = Path.Combine(Home, ".mono/registry/CurrentUser/software/bravatec.net/usersettings/signaturesettings");
            Directory.CreateDirectory(registryKey);
            File.WriteAllText(Path.Combine(registryKey, "values.xml"),
                $"<values><value name=\"port\" type=\"string\">{Port}</value></values>");

            StoreCertificate = MakeCertificate("store");
            // The PKCS#12 password test is the one certmgr -importKey receives below; store.pem
            // and store.key come from MakeCertificate, which must run first.
            Run("openssl", "pkcs12 -export -legacy -passout pass:test -in store.pem -inkey store.key -out store.pfx");
            // Adds the certificate to the user store My, then imports its private key from the
            // PKCS#12 file so the server can sign with it.
            Run("certmgr", "-add -c My store.cer");
            Run("certmgr", "-importKey -c -p test My store.pfx");

            // SoftHSM finds this file through SOFTHSM2_CONF, which Run and the server start both
            // set, so tokens are kept in the directory created next.
            File.WriteAllText(Path.Combine(Home, "softhsm2.conf"), $"directories.tokendir = {Home}/tokens\n");
            Directory.CreateDirectory(Path.Combine(Home, "tokens"));
            // --free initializes the first free slot; the user PIN set here is the one TokenTests
            // must send to authorize.
            Run("softhsm2-util", $"--init-token --free --label test --so-pin 87654321 --pin {TokenPin}");
            TokenCertificate = MakeCertificate("token");
            // pkcs11-tool takes the private key in DER form; key and certificate get the same id
            // 01, which is how PKCS#11 pairs a certificate with its key.
            Run("openssl", "pkey -in token.key -outform der -out token.der");
            Run("pkcs11-tool", $"--module /usr/lib/softhsm/libsofthsm2.so --login --pin {TokenPin} --write-object token.der --type privkey --id 01");
            Run("pkcs11-tool", $"--module /usr/lib/softhsm/libsofthsm2.so --login --pin {TokenPin} --write-object token.cer --type cert --id 01");
            // The server runs with Home as its working directory and LD_LIBRARY_PATH set to the
            // current directory, so the library copied here is loaded from Home.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "token", "rtpkcs11.dll"), Path.Combine(Home, "rtpkcs11.dll"));

            var config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CSPServer.exe.config");
            // Adds AllowedOrigin as an entry of the AvailableDomains list in the server's
            // configuration file before the process starts; the CORS tests depend on it.
            File.WriteAllText(config, File.ReadAllText(config).Replace("</ArrayOfString>", $"<string>{AllowedOrigin}</string></ArrayOfString>"));
            // The path is quoted so Mono receives it as one argument even if it contains spaces.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CSPServer.exe") + "\"") { UseShellExecute = false, WorkingDirectory = Home };
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables["SOFTHSM2_CONF"] = Path.Combine(Home, "softhsm2.conf");
            start.EnvironmentVariables["LD_LIBRARY_PATH"] = ".";
            _server = Process.Start(start);
            // Polls every 500 ms until the server answers OPTIONS; Send lets WebException through
            // only when no response came, and the assertion stops after 120 failed tries, about 60
            // seconds, or as soon as the process has exited.
            for (var i = 0; ; i++)
            {
                try
                {
                    Send("OPTIONS", null).Close();
                    break;
                }
                catch (WebException)
                {
                    Assert.True(i < 120 && !_server.HasExited, "CSPServer did not start");
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Makes the RSA key name.key and its self-signed certificate name.pem, name.cer.
        /// </summary>
        private X509Certificate2 MakeCertificate(string name)
        {
            // Mono's key store loads no key with a part shorter than its full length (a leading zero byte): make another.
            int[] lengths;
            do
            {
                Run("openssl", $"genrsa -traditional -out {name}.key 2048");
                // asn1parse prints the key's integers in PKCS#1 order (version, modulus, public
                // exponent, private exponent, two primes, three CRT values), and each length
                // counts the hex digits after the last colon; a 2048-bit modulus has 512, so a key
                // is kept only when the private exponent also has 512 and the five later values
                // 256 each.
                lengths = Run("openssl", $"asn1parse -in {name}.key").Split('\n').Where(line => line.Contains("INTEGER"))
                    .Select(line => line.Substring(line.LastIndexOf(':') + 1).Trim().Length).ToArray();
            }
            while (lengths[3] != lengths[1] || lengths.Skip(4).Any(length => length != lengths[1] / 2));
            // Self-signed with the subject CN=name, which StoreTests checks; validity starts now,
            // so a signing date long before it falls outside.
            Run("openssl", $"req -x509 -key {name}.key -out {name}.pem -days 30 -subj /CN={name}");
            Run("openssl", $"x509 -in {name}.pem -outform der -out {name}.cer");
            // Loaded from the DER file just written, so it is the certificate whose thumbprint and
            // raw data the tests compare.
            return new X509Certificate2(Path.Combine(Home, name + ".cer"));
        }

        private string Run(string program, string arguments)
        {
            // Every tool runs in Home with HOME and SOFTHSM2_CONF pointing there, so certmgr,
            // softhsm2-util and pkcs11-tool act on this fixture's store and token.
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = Home, RedirectStandardOutput = true };
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables["SOFTHSM2_CONF"] = Path.Combine(Home, "softhsm2.conf");
            using (var process = Process.Start(start))
            {
                // Standard output is read to the end before waiting, since waiting first could
                // block once the tool fills the pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Any nonzero exit fails the fixture with the command line as the message;
                // standard error is not captured.
                Assert.True(process.ExitCode == 0, program + " " + arguments);
                return output;
            }
        }

        public HttpWebResponse Send(string method, string json, string origin = null)
        {
            // Each call is a new request to the server's root path on the chosen port.
            var request = (HttpWebRequest)WebRequest.Create($"http://localhost:{Port}/");
            request.Method = method;
            if (origin != null)
                request.Headers["Origin"] = origin;
            try
            {
                // With null json no body is written, as in the OPTIONS calls.
                if (json != null)
                    using (var writer = new StreamWriter(request.GetRequestStream()))
                        writer.Write(json);
                // GetResponse throws WebException for error statuses such as 400, 403 and 500; the
                // filter returns that response so tests can read its status and body, while a
                // failure with no response, such as a refused connection, reaches the startup
                // loop.
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return (HttpWebResponse)ex.Response;
            }
        }

        /// <summary>
        /// POST of a request object; the answer is parsed as JSON.
        /// </summary>
        public (int Status, JToken Body) Post(object request, string origin = null)
        {
            // Anonymous objects serialize with their property names as written, so they give the
            // JSON field names directly.
            using (var response = Send("POST", JObject.FromObject(request).ToString(), origin))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var body = reader.ReadToEnd();
                // An empty body becomes null instead of a parse error; any other body must be
                // valid JSON.
                return ((int)response.StatusCode, body == "" ? null : JToken.Parse(body));
            }
        }

        /// <summary>
        /// POST that must succeed; its answer.
        /// </summary>
        public JToken Call(object request)
        {
            var (status, body) = Post(request);
            // A non-200 answer fails the test with the server's JSON body as the message.
            Assert.True(status == 200, body?.ToString());
            return body;
        }

        /// <summary>
        /// The verify job for the signature of the data (text or dataBase64, signType, signDate) with the certificate, or with none.
        /// </summary>
        public bool Verify(X509Certificate2 certificate, string signature, object data)
        {
            // The data object's fields (text or dataBase64, signType, signDate) are copied first,
            // and the verify fields are set on top of them.
            var request = JObject.FromObject(data);
            request["type"] = "verify";
            request["signature"] = signature;
            // A null certificate is sent as JSON null, which StoreTests uses to verify CMS
            // signatures with no certificate given.
            request["certificateRawData"] = certificate == null ? null : Convert.ToBase64String(certificate.RawData);
            // The answer must be a JSON boolean.
            return Call(request).Value<bool>();
        }

        /// <summary>
        /// The message of an exception that the server sent as JSON.
        /// </summary>
        public static string Message(JToken error)
        {
            // The property name is matched ignoring case, so message and Message are both found;
            // the cast fails if error is not an object, such as null from an empty body.
            return ((JObject)error).GetValue("message", StringComparison.OrdinalIgnoreCase).Value<string>();
        }

        public void Dispose()
        {
            // The process is killed first so the server is no longer using Home when it is
            // deleted.
            _server.Kill();
            Directory.Delete(Home, true);
        }
    }

    /// <summary>
    /// xUnit builds one ServerFixture for all classes marked Collection("Server"), so they share
    /// one server process, store and token, runs their tests one at a time, and disposes the
    /// fixture after the last one.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
