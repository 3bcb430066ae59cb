/*
 * Front end for signing and verifying data with a certificate from the current user's personal
 * store or from a Rutoken device. GetCertificates merges both sources, drops token duplicates by
 * thumbprint and applies an optional filter. Sign and Verify decode the input, choose between raw
 * and CMS format, and dispatch by key type to the RSA CSP, the reflected GOST providers or the
 * token. The token's PIN state lives in the single Rutoken instance, so NeedAuthorize and
 * Authorize must be called on the same DSProvider that later signs with a token key.
 */
using DigitalSignature.Exceptions;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DigitalSignature
{
    public class DSProvider
    {
        /// <summary>
        /// One token wrapper per provider; it keeps the PIN accepted by Authorize for later token
        /// signing.
        /// </summary>
        private Rutoken _rutoken;

        /// <summary>
        /// Hash name used for RSA raw signatures, RSA CMS digests and RSA verification;
        /// CryptoConfig maps it to its OID at each use.
        /// </summary>
        private string _hashAlgorithm = "SHA256";

        public DSProvider()
        {
            _rutoken = new Rutoken();
        }


        /// <summary>
        /// Returns true only when three things hold: a certificate with this thumbprint is found,
        /// it has no private key reachable through the platform (so signing would go to the token),
        /// and the token still wants a PIN. An unknown thumbprint gives false, and the token check
        /// is then skipped.
        /// </summary>
        public bool NeedAuthorize(string thumbprint)
        {
            X509Certificate2Collection certificates = GetCertificates(X509FindType.FindByThumbprint, thumbprint);
            var needAuthorize = false;
            if (certificates.Count > 0)
            {
                var certificate = certificates[0];
                needAuthorize = certificate.PrivateKey == null && _rutoken.NeedAuthorize();
            }
            return needAuthorize;
        }

        /// <summary>
        /// Авторизация для выполнения операций с токеном.
        /// </summary>
        /// <param name="password">Пароль.</param>
        public void Authorize(byte[] password)
        {
            _rutoken.Authorize(password);
        }

        /// <summary>
        /// Store certificates come first; a token certificate is appended only when no store
        /// certificate has the same thumbprint. A certificate present in both therefore keeps its
        /// store copy, whose PrivateKey may be set. A null filterType returns the whole merged set;
        /// otherwise Find runs with validOnly false, so expired certificates are kept.
        /// </summary>
        public X509Certificate2Collection GetCertificates(X509FindType? filterType, object filterValue)
        {
            X509Certificate2Collection certificates;
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // OpenExistingOnly opens the store without creating it.
            store.Open(OpenFlags.OpenExistingOnly);
            try
            {
                // A new collection is built from the store's certificates, so adding token
                // certificates and filtering do not change the store itself.
                certificates = new X509Certificate2Collection(store.Certificates);
                var rutokenCertificates = _rutoken.GetCertificates();
                foreach (var x509Certificate in rutokenCertificates)
                {
                    var foundCertificates = certificates.Find(X509FindType.FindByThumbprint, x509Certificate.Thumbprint, false);
                    if (foundCertificates.Count < 1)
                    {
                        certificates.Add(x509Certificate);
                    }
                }
                if (filterType.HasValue)
                {
                    certificates = certificates.Find(filterType.Value, filterValue, false);
                }
            }
            finally
            {
                // Runs even when the token lookup or Find throws.
                store.Close();
            }
            return certificates;
        }

        /// <summary>
        /// filterType must be an X509FindType member name, matched case-insensitively; for example
        /// "findbythumbprint" parses to FindByThumbprint. An unknown name makes Enum.Parse throw
        /// ArgumentException. A null or empty filterType lists every merged certificate and ignores
        /// filterValue.
        /// </summary>
        public List<CertificateInfo> GetCertificatesInfo(string filterType, string filterValue)
        {
            X509FindType? findType = null;
            if (!string.IsNullOrEmpty(filterType))
            {
                findType = (X509FindType)Enum.Parse(typeof(X509FindType), filterType, true);
            }
            var certificates = GetCertificates(findType, filterValue);
            var info = new List<CertificateInfo>();
            foreach (var certificate in certificates)
            {
                string subjectKeyIdentifier = null;
                // If several subject key identifier extensions are present, the last one wins;
                // with none, the field stays null.
                foreach (var extension in certificate.Extensions)
                {
                    if (extension is X509SubjectKeyIdentifierExtension)
                    {
                        subjectKeyIdentifier = (extension as X509SubjectKeyIdentifierExtension).SubjectKeyIdentifier;
                    }
                }
                // Verify holds the certificate's chain validation result at listing time;
                // SignatureAlgorithm is the friendly name of the algorithm that signed the
                // certificate, not of its key.
                info.Add(new CertificateInfo
                {
                    Archived = certificate.Archived,
                    FriendlyName = certificate.FriendlyName,
                    NameInfo = certificate.GetNameInfo(X509NameType.SimpleName, true),
                    Subject = certificate.Subject,
                    SubjectName = certificate.SubjectName.Name,
                    Verify = certificate.Verify(),
                    SerialNumber = certificate.SerialNumber,
                    RawData = certificate.RawData,
                    NotAfter = certificate.NotAfter,
                    NotBefore = certificate.NotBefore,
                    SignatureAlgorithm = certificate.SignatureAlgorithm.FriendlyName,
                    Thumbprint = certificate.Thumbprint,
                    SubjectKeyIdentifier = subjectKeyIdentifier
                });
            }
            return info;
        }

        /// <summary>
        /// Подписание данных
        /// </summary>
        /// <param name="strData">Данные</param>
        /// <param name="thumbprint">Thumbprint сертификата</param>
        /// <param name="signType">Тип подписи: none, cms</param>
        /// <param name="dataType">Тип входных данных: text, base64.</param>
        /// <returns>Base64 подписи</returns>
        public string Sign(string strData, string thumbprint, string signType, string dataType)
        {
            string signature = null;
            byte[] data;
            // Only the exact value "base64" is decoded; any other dataType, null included, is
            // treated as text.
            if (dataType == "base64")
            {
                data = Convert.FromBase64String(strData);
            }
            else
            {
                // UnicodeEncoding.GetBytes produces UTF-16 little-endian without a byte order
                // mark, e.g. "A" becomes 0x41 0x00, so the verifier must encode text the same way.
                var encoder = new UnicodeEncoding();
                data = encoder.GetBytes(strData);
            }
            X509Certificate2 certificate = null;
            X509Certificate2Collection certificates = GetCertificates(X509FindType.FindByThumbprint, thumbprint);
            // Anything other than exactly one match throws CertificateNotFoundException.
            if (certificates.Count == 1)
            {
                certificate = certificates[0];
                // Compared in local time, which matches the local NotBefore and NotAfter values of
                // X509Certificate2.
                var date = DateTime.Now;
                if (date < certificate.NotBefore || date > certificate.NotAfter)
                {
                    throw new CertificateIsNotValidException();
                }
                // Only "cms" selects a detached CMS message; every other signType produces raw
                // signature bytes through the private Sign overload.
                if (signType == "cms")
                {
                    signature = CmsSignData(certificate, data);
                }
                else
                {
                    signature = Sign(data, certificate);
                }
            }
            else
            {
                throw new CertificateNotFoundException();
            }
            return signature;
        }

        /// <summary>
        /// Создает подпись данных закрытым ключом сертификата.
        /// </summary>
        /// <param name="data">Данные</param>
        /// <param name="certificate">Сертификат</param>
        /// <returns>Подпись</returns>
        private string Sign(byte[] data, X509Certificate2 certificate)
        {
            byte[] signature = null;
            // Order matters: an RSA CSP key is tried first, then the reflected GOST types. A null
            // PrivateKey means the key is expected on the token. Any other key type throws
            // NotSupportedException.
            if (certificate.PrivateKey is RSACryptoServiceProvider)
            {
                var privateKey = (RSACryptoServiceProvider)certificate.PrivateKey;
                // With no named key container the key object signs directly; otherwise a new
                // provider is opened on the same container name, and PersistKeyInCsp true keeps
                // that container's key from being deleted when the provider is released.
                if (string.IsNullOrEmpty(privateKey.CspKeyContainerInfo.KeyContainerName))
                {
                    // SignData with an OID string hashes the data with SHA256 and produces a
                    // PKCS#1 v1.5 signature.
                    signature = privateKey.SignData(data, CryptoConfig.MapNameToOID(_hashAlgorithm));
                }
                else
                {
                    CspParameters cspParameters = new CspParameters();
                    cspParameters.KeyContainerName = privateKey.CspKeyContainerInfo.KeyContainerName;
                    var rsaProvider = new RSACryptoServiceProvider(cspParameters);
                    rsaProvider.PersistKeyInCsp = true;
                    signature = rsaProvider.SignData(data, CryptoConfig.MapNameToOID(_hashAlgorithm));
                }
            }
            else if (CryptoPro.isGost3410(certificate.PrivateKey))
            {
                signature = CryptoPro.SignData(certificate.PrivateKey, data);
            }
            else if (certificate.PrivateKey == null)
            {
                // Token signing needs an earlier successful Authorize; otherwise Rutoken.Login
                // throws NotAuthorizedException.
                signature = _rutoken.SignData(certificate, data);
            }
            else
            {
                throw new NotSupportedException("Сертификат не поддерживается");
            }
            // All three paths yield raw signature bytes, which are returned as base64.
            return Convert.ToBase64String(signature);
        }

        /// <summary>
        /// Проверка подписи
        /// </summary>
        /// <param name="strData">Данные. Если dataType base64, то данные передаются в виде base64 строки</param>
        /// <param name="signatureBase64">Подпись в base64</param>
        /// <param name="certificateRawData">Сертификат в base64</param>
        /// <param name="signDateStr">Дата подписи в формате "dd.MM.yyyy HH:mm:ss"</param>
        /// <param name="signType">Тип подписи: none, cms</param>
        /// <param name="dataType">Тип входных данных: text, base64.</param>
        public bool Verify(string strData, string signatureBase64, string certificateRawData, string signDateStr, string signType, string dataType)
        {
            bool isVerify = false;
            byte[] data;
            X509Certificate2 certificate = null;
            // The signature is decoded first, so a malformed base64 signature throws
            // FormatException before anything else happens.
            var signature = Convert.FromBase64String(signatureBase64);
            if (dataType == "base64")
            {
                data = Convert.FromBase64String(strData);
            }
            else
            {
                var encoder = new UnicodeEncoding();
                data = encoder.GetBytes(strData);
                if (!string.IsNullOrEmpty(certificateRawData))
                {
                    certificate = new X509Certificate2(Convert.FromBase64String(certificateRawData));
                }
            }
            // Covers the base64 branch, which does not build the certificate; on either branch a
            // non-empty certificateRawData yields a certificate.
            if (certificate == null && !string.IsNullOrEmpty(certificateRawData))
            {
                certificate = new X509Certificate2(Convert.FromBase64String(certificateRawData));
            }
            // CMS verification can run without a certificate, relying on the signer data inside
            // the message. The raw branches read certificate.PublicKey, so they require
            // certificateRawData.
            if (signType == "cms")
            {
                isVerify = CmsVerifyData(data, signature, certificate);
            }
            else if (certificate.PublicKey.Key is RSACryptoServiceProvider)
            {
                var rsa = (RSACryptoServiceProvider)certificate.PublicKey.Key;
                // Only succeeds if the signer used the same hash and, for text, the same UTF-16
                // bytes as Sign.
                isVerify = rsa.VerifyData(data, CryptoConfig.MapNameToOID(_hashAlgorithm), signature);
            }
            else if (CryptoPro.isGost3410(certificate.PublicKey.Key))
            {
                isVerify = CryptoPro.VerifyData(certificate.PublicKey.Key, data, signature);
            }
            else
            {
                throw new NotSupportedException("Сертификат не поддерживается");
            }
            // The date check runs after the cryptographic result. A signing date outside the
            // certificate's validity turns a valid result into false, while an invalid signature
            // stays false. With no certificate or no date, the check is skipped.
            if (certificate != null && !string.IsNullOrEmpty(signDateStr))
            {
                // Needs two-digit day, month, hours, minutes and seconds and a four-digit year.
                // The null provider means the current culture is used, and any other shape throws
                // FormatException.
                var signDate = DateTime.ParseExact(signDateStr, "dd.MM.yyyy HH:mm:ss", null);
                if (signDate < certificate.NotBefore || signDate > certificate.NotAfter)
                {
                    isVerify = false;
                }
            }
            return isVerify;
        }

        /// <summary>
        /// Builds a detached CMS message: the true argument keeps the content out of the encoding,
        /// so verification must be handed the same data bytes. The signing time is added as a
        /// signed attribute, so it is covered by the signature.
        /// </summary>
        private string CmsSignData(X509Certificate2 cert, byte[] data)
        {
            var contentInfo = new ContentInfo(data);
            var signedCms = new SignedCms(contentInfo, true);
            var cmsSigner = new CmsSigner(cert);
            // The digest is set to _hashAlgorithm only for RSA keys; other keys keep CmsSigner's
            // default digest algorithm.
            if (cert.PublicKey.Oid.Value == CryptoConfig.MapNameToOID("rsa"))
            {
                cmsSigner.DigestAlgorithm = new Oid(CryptoConfig.MapNameToOID(_hashAlgorithm));
            }
            cmsSigner.SignedAttributes.Add(new Pkcs9SigningTime());
            // Requires the certificate's private key to be reachable through the platform, so the
            // token-only path of the raw Sign is not available here.
            signedCms.ComputeSignature(cmsSigner);
            return Convert.ToBase64String(signedCms.Encode());
        }

        /// <summary>
        /// Checks the CMS signature against the data without requiring any particular signer.
        /// </summary>
        public bool CmsVerifyData(byte[] data, byte[] signature)
        {
            return CmsVerifyData(data, signature, null);
        }

        /// <summary>
        /// The data must be exactly the signed bytes, because the message is detached.
        /// CheckSignature(true) checks signatures only, not certificate chains, and any
        /// CryptographicException from it counts as false. A malformed message still throws from
        /// Decode, which is outside the try.
        /// </summary>
        private bool CmsVerifyData(byte[] data, byte[] signature, X509Certificate2 signerCertificate)
        {
            var isVerify = false;
            var contentInfo = new ContentInfo(data);
            var signedCms = new SignedCms(contentInfo, true);
            signedCms.Decode(signature);
            try
            {
                signedCms.CheckSignature(true);
                isVerify = true;
            }
            catch (CryptographicException)
            {
                isVerify = false;
            }
            // When a certificate is given, every signer must carry a certificate with the same
            // thumbprint, compared case-insensitively. One missing or different certificate makes
            // the result false, e.g. a message with two signers where only one matches fails.
            if (isVerify && signerCertificate != null)
            {
                foreach (SignerInfo signerInfo in signedCms.SignerInfos)
                {
                    if (signerInfo.Certificate == null
                        || !string.Equals(signerInfo.Certificate.Thumbprint, signerCertificate.Thumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        isVerify = false;
                        break;
                    }
                }
            }
            return isVerify;
        }
    }
}
