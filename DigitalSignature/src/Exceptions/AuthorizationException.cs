/*
 * Raised when token login cannot proceed; Rutoken.Authorize throws it with its own message when no
 * token device is found.
 */
using System;

namespace DigitalSignature.Exceptions
{
    class AuthorizationException : Exception
    {
        public AuthorizationException() : base("Ошибка авторизации.")
        {
        }

        public AuthorizationException(string message) : base(message)
        {
        }

        public AuthorizationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
