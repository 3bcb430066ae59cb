/*
 * Carries the number of PIN attempts the token still allows, which Rutoken.Authorize reads from
 * the extended token info after a CKR_PIN_INCORRECT login failure. Every constructor passes
 * through the three-argument one that stores this count.
 */
using System;

namespace DigitalSignature.Exceptions
{
    class WrongPinException : Exception
    {
        private ulong _retryCountLeft;

        public WrongPinException(ulong retryCountLeft)
            : this(retryCountLeft, "Неверный PIN.", null)
        {
        }

        public WrongPinException(ulong retryCountLeft, string message)
        : this(retryCountLeft, message, null)
        {
        }

        public WrongPinException(ulong retryCountLeft, string message, Exception innerException)
            : base(message, innerException)
        {
            _retryCountLeft = retryCountLeft;
        }

        public ulong RetryCountLeft
        {
            get { return _retryCountLeft; }
        }
    }
}
