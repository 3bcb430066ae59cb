/*
 * Exercises the token certificate the fixture wrote with SoftHSM. It must be listed, and it must
 * need authorization while the store certificate does not. Signing must be refused before
 * authorize, a wrong PIN must be refused, and signing must succeed once authorized with the
 * fixture's PIN. The tests share the fixture's server, and needAuthorize turns false after
 * authorize, so authorization carries over to later requests.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs with a key and certificate on the token (SoftHSM behind the rtpkcs11.dll stand-in).
    /// </summary>
    [Collection("Server")]
    public class TokenTests
    {
        private readonly ServerFixture _server;
        private readonly X509Certificate2 _certificate;

        public TokenTests(ServerFixture server)
        {
            _server = server;
            _certificate = server.TokenCertificate;
        }

        private static string Pin(string pin)
        {
            // PINs are sent as the Base64 of their ASCII bytes, e.g. 1234 becomes MTIzNA==.
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(pin));
        }

        [Fact]
        public void GetCertificatesListsTheTokenCertificate()
        {
            var all = _server.Call(new { type = "getCertificates", filterType = "", filterValue = "" });
            Assert.Contains(all, c => (string)c["thumbprint"] == _certificate.Thumbprint);
        }

        [Fact]
        public void TokenKeySignsOnlyAfterAuthorizeWithTheRightPin()
        {
            var needAuthorize = new { type = "needAuthorize", thumbprint = _certificate.Thumbprint };
            var sign = new { type = "sign", thumbprint = _certificate.Thumbprint, text = "text" };
            // This check runs before authorize; since all tests share one server, it relies on no
            // earlier test having authorized the token.
            Assert.True(_server.Call(needAuthorize).Value<bool>());
            Assert.False(_server.Call(new { type = "needAuthorize", thumbprint = _server.StoreCertificate.Thumbprint }).Value<bool>());
            var (status, error) = _server.Post(sign);
            Assert.Equal(500, status);
            Assert.Equal("Требуется ввод PIN.", ServerFixture.Message(error));

            (status, error) = _server.Post(new { type = "authorize", pin = Pin("0000") });
            Assert.Equal(500, status);
            Assert.Equal("Неверный PIN.", ServerFixture.Message(error));
            _server.Call(new { type = "authorize", pin = Pin(ServerFixture.TokenPin) });
            Assert.False(_server.Call(needAuthorize).Value<bool>());

            var signature = _server.Call(sign).Value<string>();
            // The token signature is checked with the token certificate through the same verify
            // job as the store key.
            Assert.True(_server.Verify(_certificate, signature, new { text = "text" }));
        }
    }
}
