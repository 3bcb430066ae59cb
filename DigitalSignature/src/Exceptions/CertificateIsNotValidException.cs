/*
 * Thrown by DSProvider.Sign when the current local time falls before the certificate's NotBefore
 * or after its NotAfter; the default message says exactly that.
 */
using System;

namespace DigitalSignature.Exceptions
{
    class CertificateIsNotValidException : Exception
    {
        public CertificateIsNotValidException() : base("Сертификат недействителен. Срок действия истек или еще не наступил.")
        {
        }

        public CertificateIsNotValidException(string message) : base(message)
        {
        }

        public CertificateIsNotValidException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
