/*
 * Thrown by Rutoken when more than one slot holds a token, since only a single device is handled.
 */
using System;

namespace DigitalSignature.Exceptions
{
    class TokenException : Exception
    {
        public TokenException() : base("Ошибка при работе с токеном.")
        {
        }

        public TokenException(string message) : base(message)
        {
        }

        public TokenException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
