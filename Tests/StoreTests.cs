/*
 * Exercises sign, verify and getCertificates jobs on the certificate the fixture put into the user
 * store My, sending requests through ServerFixture.Call so any non-200 answer fails. Sign adds the
 * type and the certificate's thumbprint to the given data fields and returns the signature string
 * the server sends back, and Verify checks it with the same certificate. Raw and CMS signatures,
 * text and Base64 data, signing dates, and the library's CmsVerifyData are each covered, as is an
 * unknown thumbprint.
 */
using DigitalSignature;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs with a certificate and its RSA key in the user's store My.
    /// </summary>
    [Collection("Server")]
    public class StoreTests
    {
        private readonly ServerFixture _server;
        private readonly X509Certificate2 _certificate;

        public StoreTests(ServerFixture server)
        {
            _server = server;
            _certificate = server.StoreCertificate;
        }

        private string Sign(object data)
        {
            var request = JObject.FromObject(data);
            request["type"] = "sign";
            request["thumbprint"] = _certificate.Thumbprint;
            return _server.Call(request).Value<string>();
        }

        private bool Verify(string signature, object data)
        {
            return _server.Verify(_certificate, signature, data);
        }

        [Fact]
        public void GetCertificatesListsTheStoreCertificateWithoutAndWithAFilter()
        {
            // Empty filterType and filterValue list every certificate, so the token's certificate
            // may appear too; the thumbprint filter must return only this one.
            var all = _server.Call(new { type = "getCertificates", filterType = "", filterValue = "" });
            var found = _server.Call(new { type = "getCertificates", filterType = "FindByThumbprint", filterValue = _certificate.Thumbprint });
            Assert.Single(found);
            foreach (var info in new[] { all.Single(c => (string)c["thumbprint"] == _certificate.Thumbprint), found[0] })
            {
                Assert.Equal("CN=store", (string)info["subject"]);
                Assert.Equal(Convert.ToBase64String(_certificate.RawData), (string)info["rawData"]);
                Assert.Equal(_certificate.NotBefore, (DateTime)info["notBefore"]);
                Assert.Equal(_certificate.NotAfter, (DateTime)info["notAfter"]);
            }
        }

        [Fact]
        public void RawSignatureVerifiesOnlyForItsDataWithinTheCertificateValidity()
        {
            var signature = Sign(new { text = "text" });
            Assert.True(Verify(signature, new { text = "text" }));
            Assert.False(Verify(signature, new { text = "other text" }));
            // The same signature with a signing date long before the certificate was made must
            // fail, even though the text matches.
            Assert.False(Verify(signature, new { text = "text", signDate = "01.01.2000 00:00:00" }));

            var data = Convert.ToBase64String(new byte[] { 1, 2, 3 });
            Assert.True(Verify(Sign(new { dataBase64 = data }), new { dataBase64 = data }));
        }

        [Fact]
        public void CmsSignatureVerifiesWithTheSignersCertificateOrWithNone()
        {
            var signature = Sign(new { text = "text", signType = "cms" });
            Assert.True(Verify(signature, new { text = "text", signType = "cms" }));
            // A CMS signature checked against the token's certificate must fail, since the store
            // key made it.
            Assert.False(_server.Verify(_server.TokenCertificate, signature, new { text = "text", signType = "cms" }));

            Assert.True(_server.Verify(null, signature, new { text = "text", signType = "cms" }));
            // dataBase64 of the UTF-16 bytes of text must match a signature made from text, so the
            // test expects text to be signed as those bytes; signDate is now, inside the
            // certificate's validity.
            var data = Convert.ToBase64String(Encoding.Unicode.GetBytes("text"));
            var signDate = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
            Assert.True(_server.Verify(null, signature, new { dataBase64 = data, signType = "cms", signDate }));
        }

        [Fact]
        public void CmsVerifyDataChecksTheSignatureAgainstTheData()
        {
            var signature = Convert.FromBase64String(Sign(new { text = "text", signType = "cms" }));
            // DSProvider is called in-process here, without the server, and must accept the CMS
            // signature only for the same UTF-16 bytes.
            var provider = new DSProvider();
            Assert.True(provider.CmsVerifyData(Encoding.Unicode.GetBytes("text"), signature));
            Assert.False(provider.CmsVerifyData(Encoding.Unicode.GetBytes("other text"), signature));
        }

        [Fact]
        public void SignWithAnUnknownThumbprintIsAnError()
        {
            // A thumbprint matching no certificate is a server error, 500, not a bad request.
            var (status, body) = _server.Post(new { type = "sign", thumbprint = "0000", text = "text" });
            Assert.Equal(500, status);
            Assert.Equal("Не удалось найти сертификат.", ServerFixture.Message(body));
        }
    }
}
