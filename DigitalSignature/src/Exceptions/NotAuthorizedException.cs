/*
 * Thrown by Rutoken.Login when a token operation needs a PIN that Authorize has not yet stored or
 * that a slot event has cleared.
 */
using System;

namespace DigitalSignature.Exceptions
{
    class NotAuthorizedException : Exception
    {
        public NotAuthorizedException() : base("Требуется ввод PIN.")
        {
        }

        public NotAuthorizedException(string message) : base(message)
        {
        }

        public NotAuthorizedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
