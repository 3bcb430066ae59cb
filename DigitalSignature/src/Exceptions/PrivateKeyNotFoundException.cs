/*
 * Thrown by Rutoken.SignData when no token is present or none of the token's private keys matches
 * the certificate's public key.
 */
using System;

namespace DigitalSignature.Exceptions
{
    class PrivateKeyNotFoundException : Exception
    {
        public PrivateKeyNotFoundException() : base("Приватный ключ не найден.")
        {
        }

        public PrivateKeyNotFoundException(string message) : base(message)
        {
        }

        public PrivateKeyNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
