/*
 * Thrown by Rutoken.Authorize when the token's login call returns CKR_PIN_LOCKED, as distinct from
 * a wrong PIN, which reports the retries left.
 */
using System;

namespace DigitalSignature.Exceptions
{
    class UserPinLockedException : Exception
    {
        public UserPinLockedException() : base("PIN заблокирован.")
        {
        }

        public UserPinLockedException(string message) : base(message)
        {
        }

        public UserPinLockedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
