/*
 * Reaches the Gost3410 signature providers and Gost3411 hash providers only through reflection, so
 * nothing here needs a compile-time reference to their assembly. The static constructor resolves
 * the provider types once. isGost3410 tells callers whether a key object is one of the three
 * signature provider types. SignData and VerifyData pair that key with its matching hash type and
 * invoke the key's own overloads that take a hash object. Callers must check isGost3410 first,
 * because GetHashAlgorithm throws for any other key type.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;

namespace DigitalSignature
{
    class CryptoPro
    {
        private static Assembly _cryptoPro;
        private static Type _gost3410CspType;
        private static Type _gost3410_2012_256_CspType;
        private static Type _gost3410_2012_512_CspType;
        private static Type _gost3411CspType;
        private static Type _gost3411_2012_256_CspType;
        private static Type _gost3411_2012_512_CspType;

        /// <summary>
        /// Runs once, before the class is first used. If loading or any GetType call throws,
        /// _cryptoPro is reset to null, and isGost3410 then answers false for every key. A type
        /// missing from a loaded assembly instead leaves its field null, since
        /// Assembly.GetType(string) returns null rather than throwing.
        /// </summary>
        static CryptoPro()
        {
            try
            {
                _cryptoPro = Assembly.Load("CryptoPro.Sharpei.Base, Version=1.4.0.10, Culture=neutral, PublicKeyToken=473b8c5086e795f5");
                _gost3410CspType = _cryptoPro.GetType("CryptoPro.Sharpei.Gost3410CryptoServiceProvider");
                _gost3410_2012_256_CspType = _cryptoPro.GetType("CryptoPro.Sharpei.Gost3410_2012_256CryptoServiceProvider");
                _gost3410_2012_512_CspType = _cryptoPro.GetType("CryptoPro.Sharpei.Gost3410_2012_512CryptoServiceProvider");
                _gost3411CspType = _cryptoPro.GetType("CryptoPro.Sharpei.Gost3411CryptoServiceProvider");
                _gost3411_2012_256_CspType = _cryptoPro.GetType("CryptoPro.Sharpei.Gost3411_2012_256CryptoServiceProvider");
                _gost3411_2012_512_CspType = _cryptoPro.GetType("CryptoPro.Sharpei.Gost3411_2012_512CryptoServiceProvider");
            }
            catch (Exception)
            {
                _cryptoPro = null;
            }
        }

        /// <summary>
        /// Maps each signature provider type to the hash provider of the same generation: Gost3410
        /// to Gost3411, 2012_256 to 2012_256, and 2012_512 to 2012_512. The match is on the exact
        /// runtime type, so any other key type, RSA included, throws NotImplementedException.
        /// </summary>
        private static Type GetHashAlgorithm(AsymmetricAlgorithm alg)
        {
            var type = alg.GetType();
            if (type == _gost3410CspType)
                return _gost3411CspType;
            if (type == _gost3410_2012_256_CspType)
                return _gost3411_2012_256_CspType;
            if (type == _gost3410_2012_512_CspType)
                return _gost3411_2012_512_CspType;
            throw new NotImplementedException("Хэш алгоритм для используемого закрытого ключа не реализован");
        }

        public static byte[] SignData(AsymmetricAlgorithm alg, byte[] data)
        {
            var type = alg.GetType();
            // Looks up the overload that takes the data array and an object; the object passed is
            // a fresh instance of the matching hash provider.
            var methodInfo = type.GetMethod("SignData", new Type[] { data.GetType(), typeof(object) });
            var hashType = GetHashAlgorithm(alg);
            var hash = Activator.CreateInstance(hashType);
            // Invoke returns object, which is cast to the signature bytes; exceptions raised by
            // the provider arrive wrapped in TargetInvocationException.
            return (byte[])methodInfo.Invoke(alg, new object[] { data, hash });
        }

        public static bool VerifyData(AsymmetricAlgorithm alg, byte[] data, byte[] signature)
        {
            // An empty signature is rejected before any reflection work is done.
            if (signature.Length == 0)
                throw new ArgumentException("Не передана подпись");
            var hashType = GetHashAlgorithm(alg);
            var type = alg.GetType();
            // Looks up the overload that takes the data, the hash object and the signature, in
            // that order.
            var methodInfo = type.GetMethod("VerifyData", new Type[] { data.GetType(), typeof(object), signature.GetType() });
            var hash = Activator.CreateInstance(hashType);
            return (bool)methodInfo.Invoke(alg, new object[] { data, hash, signature });
        }

        public static bool isGost3410(AsymmetricAlgorithm alg)
        {
            // A null key or a failed assembly load both answer false, so callers fall through to
            // their other branches.
            if (_cryptoPro == null || alg == null)
                return false;
            var type = alg.GetType();
            if (type == _gost3410CspType)
                return true;
            if (type == _gost3410_2012_256_CspType)
                return true;
            if (type == _gost3410_2012_512_CspType)
                return true;
            return false;
        }
    }
}
