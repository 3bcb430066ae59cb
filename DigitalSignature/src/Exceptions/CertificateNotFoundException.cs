/*
 * Thrown by DSProvider.Sign when the thumbprint lookup over store and token certificates yields
 * anything other than exactly one certificate.
 */
using System;

namespace DigitalSignature.Exceptions
{
    class CertificateNotFoundException : Exception
    {
        public CertificateNotFoundException() : base("Не удалось найти сертификат.")
        {
        }

        public CertificateNotFoundException(string message) : base(message)
        {
        }

        public CertificateNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
