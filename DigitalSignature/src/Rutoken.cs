/*
 * Wraps a PKCS#11 library loaded from the system directory to list X.509 certificates on a single
 * connected token and to sign with its RSA private keys. Each operation looks up the slot again
 * and opens a short read-only session. The PIN accepted by Authorize is kept in _pinCode and
 * replayed by Login in later sessions. NeedAuthorize polls for slot events and clears the stored
 * PIN when one occurs while a token is present. When the library file is absent, every method
 * behaves as if no token were connected.
 */
using DigitalSignature.Exceptions;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using RutokenPkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DigitalSignature
{
    class Rutoken
    {
        /// <summary>
        /// Resolved once; only a file at exactly this path is loaded.
        /// </summary>
        private static readonly string _rtpkcs11LibPath = Path.Combine(Environment.SystemDirectory, "rtpkcs11.dll");        
        private static readonly Pkcs11InteropFactories _factories = new Pkcs11InteropFactories();
        /// <summary>
        /// Matches X.509 certificate objects only; GetCertificates uses it.
        /// </summary>
        private static readonly List<IObjectAttribute> certificateFilter = new List<IObjectAttribute>
        {
            _factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
            _factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
        };

        /// <summary>
        /// Matches every private key object regardless of key type, so SignData must test each one
        /// against the certificate.
        /// </summary>
        private static readonly List<IObjectAttribute> privateKeyFilter = new List<IObjectAttribute>
        {
            _factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)
        };
        
        // DER prefix of a SHA-256 DigestInfo: CKM_RSA_PKCS signs it with the digest, as PKCS#1 v1.5 verification expects
        private static readonly byte[] _sha256DigestInfo = { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };

        /// <summary>
        /// PIN that last passed a real login; null means not authorized. NeedAuthorize clears it
        /// when a slot event arrives.
        /// </summary>
        private byte[] _pinCode;
        /// <summary>
        /// Null when the library file was missing at construction; GetSlot and NeedAuthorize check
        /// for that before any library call.
        /// </summary>
        private IPkcs11Library _pkcs11;

        public Rutoken()
        {
            if (File.Exists(_rtpkcs11LibPath))
            {
                _pkcs11 = _factories.Pkcs11LibraryFactory.LoadPkcs11Library(_factories, _rtpkcs11LibPath, AppType.MultiThreaded);
            }
        }

        /// <summary>
        /// Returns the only slot holding a token, or null when there is none or no library is
        /// loaded. Two or more tokens throw TokenException instead of one being chosen.
        /// </summary>
        private ISlot GetSlot()
        {
            if (_pkcs11 == null)
            {
                return null;
            }
            var slots = _pkcs11.GetSlotList(SlotsType.WithTokenPresent);
            ISlot slot = null;
            if (slots.Count > 1)
            {
                throw new TokenException("Не поддерживается работа с несколькими токен устройствами.");
            }
            else if (slots.Count >0)
            {
                slot = slots[0];
            }
            return slot;
        }

        /// <summary>
        /// Refuses to log in without a stored PIN. Because it calls NeedAuthorize, a pending slot
        /// event can clear the PIN here and force a new Authorize.
        /// </summary>
        private void Login(ISession session)
        {
            if (NeedAuthorize())
            {
                throw new NotAuthorizedException();
            }
            session.Login(CKU.CKU_USER, _pinCode);
        }

        /// <summary>
        /// Starts from the rule "no PIN stored and a token present". A non-blocking slot event
        /// check then overrides it: any pending event with a token present discards the stored PIN
        /// and answers true, while an event with no token answers false. For example, with a PIN
        /// stored and the token re-inserted, the event is seen, the slot is found, the result is
        /// true and _pinCode becomes null.
        /// </summary>
        public bool NeedAuthorize()
        {
            if (_pkcs11 == null)
            {
                return false;
            }
            var slot = GetSlot();
            var needAuthorize = _pinCode == null && slot != null;
            // slotId is not compared with the current slot, so an event on any slot counts.
            _pkcs11.WaitForSlotEvent(WaitType.NonBlocking, out bool isEvent, out ulong slotId);
            if (isEvent)
            {
                if (slot != null)
                {
                    needAuthorize = true;
                    _pinCode = null;
                }
                else
                {
                    needAuthorize = false;
                }
            }
            return needAuthorize;
        }

        /// <summary>
        /// Tests the PIN with a real login in a throwaway read-only session and stores it only on
        /// success, so a wrong PIN leaves any earlier PIN in place.
        /// </summary>
        public void Authorize(byte[] pinCode)
        {
            var slot = GetSlot();
            if (slot != null)
            {
                using (var session = slot.OpenSession(SessionType.ReadOnly))
                {
                    try
                    {
                        session.Login(CKU.CKU_USER, pinCode);
                        _pinCode = pinCode;
                    }
                    catch (Pkcs11Exception ex)
                    {
                        // Only C_Login failures are translated. An incorrect PIN reports the
                        // retries left from the token's extended info, a locked PIN and bad
                        // arguments get their own exceptions, and anything else is rethrown.
                        if (ex.Method == "C_Login" && ex.RV == CKR.CKR_PIN_INCORRECT)
                        {
                            var tokenInfo = slot.GetTokenInfoExtended();
                            throw new WrongPinException(tokenInfo.UserRetryCountLeft);
                        }
                        else if (ex.Method == "C_Login" && ex.RV == CKR.CKR_PIN_LOCKED)
                        {
                            throw new UserPinLockedException();
                        }
                        else if (ex.Method == "C_Login" && ex.RV == CKR.CKR_ARGUMENTS_BAD)
                        {
                            throw new IncorrectPinException();
                        }
                        else
                        {
                            throw ex;
                        }
                    }
                }
            }
            else
            {
                throw new AuthorizationException("Ошибка авторизации. Устройство не обнаружено.");
            }
        }

        /// <summary>
        /// Reads the CKA_VALUE of every certificate object as DER bytes and wraps each in
        /// X509Certificate2. No login is done, so only objects readable without login are returned;
        /// with no token the list is empty.
        /// </summary>
        public List<X509Certificate2> GetCertificates()
        {
            var certificates = new List<X509Certificate2>();
            var slot = GetSlot();
            if (slot != null)
            {
                using (var session = slot.OpenSession(SessionType.ReadOnly))
                {
                    var objectHandles = session.FindAllObjects(certificateFilter);
                    foreach (var objectHandle in objectHandles)
                    {
                        // The request asks for a single attribute, so index 0 holds the
                        // certificate value.
                        byte[] certificateValue = session.GetAttributeValue(objectHandle, new List<CKA>() { CKA.CKA_VALUE })[0].GetValueAsByteArray();
                        var x509Certificate = new X509Certificate2(certificateValue);
                        certificates.Add(x509Certificate);
                    }
                }
            }
            return certificates;
        }

        /// <summary>
        /// Works out which token private key belongs to the certificate by signing a fixed probe
        /// and checking it with the certificate's public key, then signs the data with the first
        /// key that passes. The certificate's public key must be RSA, since it is cast to
        /// RSACryptoServiceProvider.
        /// </summary>
        public byte[] SignData(X509Certificate2 x509Certificate, byte[] data)
        {
            byte[] signedData = null;
            var slot = GetSlot();
            if (slot == null)
            {
                throw new PrivateKeyNotFoundException();
            }
            using (var session = slot.OpenSession(SessionType.ReadOnly))
            {
                // Login has to happen in this session before the private keys can be found and
                // used.
                Login(session);
                UnicodeEncoding encoder = new UnicodeEncoding();
                byte[] item = encoder.GetBytes("test data");
                // CKM_RSA_PKCS pads but does not hash, so its input must be the DigestInfo prefix
                // followed by the SHA-256 hash.
                var mechanism = _factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
                var sha = SHA256.Create();
                var objects = session.FindAllObjects(privateKeyFilter);
                foreach (var key in objects)
                {
                    // A key that does not belong to the certificate produces a signature that
                    // fails VerifyData, and the loop moves on to the next key.
                    byte[] digest = _sha256DigestInfo.Concat(sha.ComputeHash(item)).ToArray();
                    byte[] signature = session.Sign(mechanism, key, digest);
                    var rsa = (RSACryptoServiceProvider)x509Certificate.PublicKey.Key;
                    // VerifyData hashes item with SHA256 itself, so it checks exactly the digest
                    // signed above.
                    var signedHashResult = rsa.VerifyData(item, CryptoConfig.MapNameToOID("SHA256"), signature);
                    if (signedHashResult)
                    {
                        var hash = _sha256DigestInfo.Concat(sha.ComputeHash(data)).ToArray();
                        // Same DigestInfo construction as the probe, now over the caller's data;
                        // the result is a PKCS#1 v1.5 signature of the kind DSProvider.Verify's
                        // RSA branch checks.
                        signedData = session.Sign(mechanism, key, hash);
                        break;
                    }
                }
                // No key matched: either the token exposed no private key after login or none
                // pairs with this certificate.
                if (signedData == null)
                {
                    throw new PrivateKeyNotFoundException();
                }
            }
            return signedData;
        }
    }
}
