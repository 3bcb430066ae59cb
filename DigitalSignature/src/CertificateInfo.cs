/*
 * Plain data holder that DSProvider.GetCertificatesInfo fills with one entry per found
 * certificate, copying its names, validity dates, serial number, thumbprint, raw bytes, signature
 * algorithm name and subject key identifier.
 */
using System;

namespace DigitalSignature
{
    public class CertificateInfo
    {
        public string SubjectName { get; set; }
        public string Subject { get; set; }
        public string FriendlyName { get; set; }
        public bool Verify { get; set; }
        public string NameInfo { get; set; }
        public bool Archived { get; set; }
        public string SerialNumber { get; set; }
        public byte[] RawData { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public string SignatureAlgorithm { get; set; }
        public string Thumbprint { get; set; }
        public string SubjectKeyIdentifier { get; set; }
    }
}
