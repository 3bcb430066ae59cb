/*
 * Thrown by Rutoken.Authorize when the token's login call returns CKR_ARGUMENTS_BAD, as distinct
 * from a wrong or locked PIN.
 */
using System;

namespace DigitalSignature.Exceptions
{
    class IncorrectPinException : Exception
    {
        public IncorrectPinException() : base("Некорректный PIN.")
        {
        }

        public IncorrectPinException(string message) : base(message)
        {
        }

        public IncorrectPinException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
