/*
 * Token operations over PKCS#11: listing tokens, reading certificates, GOST signing of a given
 * hash or of data hashed on the token, building an attached CMS signature, and generating key
 * pairs. Each public method follows one pattern. newResult seeds a failing result, openLibrary
 * loads the library inside a using block, and findSlot plus login give a logged-in session. After
 * the work runs, success sets the codes and clears the message, and any exception becomes a
 * message through setError. Keys and certificates are found by CKA_ID through findObject, and
 * digest and signHash keep hashing and signing on the token itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Configuration;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.Ess;
using PkcsObjectIdentifiers = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers;
using Org.BouncyCastle.Asn1.Rosstandart;
using AlgorithmIdentifier = Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.X509;
using CmsAttribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace Rutoken_Lib
{
    /// <summary>
    /// Rutoken over PKCS#11 (Pkcs11Interop): the /Rutoken routes. Every call loads the library
    /// named by the appSettings key "Rutoken.pkcs11Library", does its work and unloads it, and
    /// answers a Rutoken_Result: resultCode 2 / errorCode 0 on success, 1 / 1 with the message
    /// on failure. The key ID (keyId, ID, key_id) is the text of the object's CKA_ID.
    /// </summary>
    public static class Rutoken_Bridge
    {
        public const string LIBRARY_SETTING = "Rutoken.pkcs11Library";
        /// <summary>
        /// Вендорский механизм хэширования ГОСТ Р 34.11-2012 (256 бит)
        /// </summary>
        public const ulong CKM_GOSTR3411_12_256 = 0xD4321012;
        // Параметры ключа: набор КриптоПро A, хэш ГОСТ Р 34.11-94 (КриптоПро) или 34.11-2012 (256)
        static readonly byte[] PARAMS_CRYPTOPRO_A = new DerObjectIdentifier("1.2.643.2.2.35.1").GetDerEncoded();
        /// <summary>
        /// These are DER-encoded OID bytes placed as-is in the CKA_GOSTR3411_PARAMS attribute of a
        /// new public key, with gost2012 choosing which one.
        /// </summary>
        static readonly byte[] HASH_GOST94 = new DerObjectIdentifier("1.2.643.2.2.30.1").GetDerEncoded();
        static readonly byte[] HASH_GOST2012 = RosstandartObjectIdentifiers.id_tc26_gost_3411_12_256.GetDerEncoded();

        /// <summary>
        /// A single factory set, shared by all calls, builds libraries, mechanisms and attribute
        /// objects.
        /// </summary>
        static Pkcs11InteropFactories factories = new Pkcs11InteropFactories();

        /// <summary>
        /// Путь к библиотеке PKCS#11 из настроек; относительный путь берется от папки программы
        /// </summary>
        static IPkcs11Library openLibrary()
        {
            string path = ConfigurationManager.AppSettings[LIBRARY_SETTING];
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("Не задан путь к библиотеке PKCS#11 (" + LIBRARY_SETTING + ")");
            string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            // A relative path is taken from the program folder only when the file exists there.
            // Otherwise the path goes to the loader exactly as written.
            if (!Path.IsPathRooted(path) && File.Exists(local))
                path = local;
            // The library is loaded for multithreaded use, and disposing the returned object
            // unloads it again.
            return factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, path, AppType.MultiThreaded);
        }

        static Rutoken_Result newResult(string message)
        {
            // The result starts as a failure with empty lists and an empty signature, so every
            // returned result has non-null collections.
            return new Rutoken_Result
            {
                signature = "",
                resultCode = 0,
                errorCode = 1,
                errorMessage = message,
                tokens = new List<Rutoken_Token>(),
                certificates = new List<Rutoken_Certificate>()
            };
        }

        static void setError(Rutoken_Result result, string prefix, Exception ex)
        {
            result.resultCode = 1;
            result.errorCode = 1;
            Pkcs11Exception pe = ex as Pkcs11Exception;
            // An incorrect PIN gets its own wording ahead of the library message, while other
            // exceptions contribute only their message.
            if (pe != null && pe.RV == CKR.CKR_PIN_INCORRECT)
                result.errorMessage = prefix + "неверный ПИН (" + pe.Message + ")";
            else
                result.errorMessage = prefix + ex.Message;
        }

        /// <summary>
        /// Слот по его номеру (строка из запроса)
        /// </summary>
        static ISlot findSlot(IPkcs11Library library, string slot)
        {
            ulong id;
            ISlot found = null;
            // Only slots with a token present are searched. A non-numeric slot string and an
            // unknown slot ID end in the same exception.
            if (ulong.TryParse(slot, out id))
                found = library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(s => s.SlotId == id);
            if (found == null)
                throw new InvalidOperationException("Не найден слот с токеном: " + slot);
            return found;
        }

        /// <summary>
        /// Сессия слота с вводом ПИН пользователя
        /// </summary>
        static ISession login(ISlot slot, string PIN)
        {
            // Checked before a session opens, so an empty PIN never reaches the token.
            if (string.IsNullOrEmpty(PIN))
                throw new ArgumentNullException("Не указан ПИН");
            // A ReadWrite session is needed by createKeyPair, which creates token objects, and it
            // is used for every route. The caller disposes the session.
            ISession session = slot.OpenSession(SessionType.ReadWrite);
            session.Login(CKU.CKU_USER, PIN);
            return session;
        }

        static IObjectHandle findObject(ISession session, CKO cls, string keyId)
        {
            // Objects are matched by class and by the UTF-8 bytes of keyId against CKA_ID, and a
            // null keyId searches for an empty ID. The first match wins, and null is returned when
            // nothing matches.
            return session.FindAllObjects(new List<IObjectAttribute>
            {
                factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, cls),
                factories.ObjectAttributeFactory.Create(CKA.CKA_ID, Encoding.UTF8.GetBytes(keyId ?? ""))
            }).FirstOrDefault();
        }

        static IObjectHandle findKey(ISession session, string keyId)
        {
            IObjectHandle key = findObject(session, CKO.CKO_PRIVATE_KEY, keyId);
            if (key == null)
                throw new InvalidOperationException("Не найден ключ с ID " + keyId);
            return key;
        }

        /// <summary>
        /// Хэш ГОСТ Р 34.11-2012 (256) или ГОСТ Р 34.11-94 на токене
        /// </summary>
        static byte[] digest(ISession session, byte[] data, bool gost2012)
        {
            // The 2012 digest is requested through the vendor mechanism number above, and the 94
            // digest through the standard constant. The token computes the hash in either case.
            IMechanism mech = gost2012 ? factories.MechanismFactory.Create(CKM_GOSTR3411_12_256)
                                       : factories.MechanismFactory.Create(CKM.CKM_GOSTR3411);
            return session.Digest(mech, data);
        }

        static byte[] signHash(ISession session, IObjectHandle key, byte[] hash)
        {
            // CKM_GOSTR3410 signs its input as given, without hashing it, so callers must pass a
            // finished hash.
            return session.Sign(factories.MechanismFactory.Create(CKM.CKM_GOSTR3410), key, hash);
        }

        /// <summary>
        /// Список токенов: слот, описание слота, производитель, модель, серийный номер, метка
        /// </summary>
        public static Rutoken_Result getTokensList()
        {
            Rutoken_Result result = newResult("Незавершенная операция чтения списка токенов");
            try
            {
                using (IPkcs11Library library = openLibrary())
                {
                    // Reading token info needs no login, so no PIN is taken. The blank-padded info
                    // fields are trimmed.
                    foreach (ISlot slot in library.GetSlotList(SlotsType.WithTokenPresent))
                    {
                        ITokenInfo info = slot.GetTokenInfo();
                        result.tokens.Add(new Rutoken_Token
                        {
                            slot = slot.SlotId,
                            slotDescription = slot.GetSlotInfo().SlotDescription.Trim(),
                            tokenManufacturerId = info.ManufacturerId.Trim(),
                            tokenModel = info.Model.Trim(),
                            serialNumber = info.SerialNumber.Trim(),
                            label = info.Label.Trim()
                        });
                    }
                }
                // The codes are set only after the library is disposed, so an error while
                // unloading is still reported as a failure.
                result.resultCode = 2;
                result.errorCode = 0;
                result.errorMessage = "";
            }
            catch (Exception ex)
            {
                setError(result, "Ошибка чтения rutoken: ", ex);
            }
            return result;
        }

        /// <summary>
        /// Сертификаты токена в слоте (по ПИН)
        /// </summary>
        public static Rutoken_Result getCertificates(string slot, string PIN)
        {
            Rutoken_Result result = newResult("Незавершенная операция чтения сертификатов");
            try
            {
                using (IPkcs11Library library = openLibrary())
                using (ISession session = login(findSlot(library, slot), PIN))
                {
                    List<IObjectHandle> certs = session.FindAllObjects(new List<IObjectAttribute>
                    {
                        factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
                    });
                    foreach (IObjectHandle handle in certs)
                    {
                        // The attributes come back in the requested order, so indexes 0, 1 and 2
                        // are the ID, the label and the DER value.
                        List<IObjectAttribute> attrs = session.GetAttributeValue(handle,
                            new List<CKA> { CKA.CKA_ID, CKA.CKA_LABEL, CKA.CKA_VALUE });
                        byte[] der = attrs[2].GetValueAsByteArray();
                        X509Certificate cer = new X509CertificateParser().ReadCertificate(der);
                        // key_id is CKA_ID read back as UTF-8, the encoding findObject uses, so it
                        // can be passed as keyId to the signing routes. The hash is BitConverter's
                        // "AB-01" form with the dashes removed, which gives "AB01".
                        result.certificates.Add(new Rutoken_Certificate
                        {
                            key_id = Encoding.UTF8.GetString(attrs[0].GetValueAsByteArray() ?? new byte[0]),
                            label = attrs[1].GetValueAsString(),
                            date_beg = cer.NotBefore,
                            date_end = cer.NotAfter,
                            // Отпечаток (SHA-1) строкой, как в хранилище Windows
                            hash = BitConverter.ToString(System.Security.Cryptography.SHA1.Create().ComputeHash(der)).Replace("-", ""),
                            cert_base64 = Convert.ToBase64String(der)
                        });
                    }
                }
                result.resultCode = 2;
                result.errorCode = 0;
                result.errorMessage = "";
            }
            catch (Exception ex)
            {
                setError(result, "Ошибка чтения сертификатов rutoken: ", ex);
            }
            return result;
        }

        /// <summary>
        /// Подпись ГОСТ Р 34.10 ключом keyId: хэша hash (base64), если он передан, иначе хэша данных
        /// dataB64, вычисленного токеном (gost2012 - ГОСТ Р 34.11-2012, иначе 34.11-94).
        /// Подпись (64 байта) - в поле signature в base64.
        /// </summary>
        public static Rutoken_Result getSignature(string slot, string PIN, string keyId, string dataB64, string hash, bool gost2012)
        {
            Rutoken_Result result = newResult("Незавершенная операция подписания");
            try
            {
                // Either input is enough, and this check runs before the library is loaded.
                if (string.IsNullOrEmpty(dataB64) && string.IsNullOrEmpty(hash))
                    throw new ArgumentNullException("Пустая строка для подписания");

                using (IPkcs11Library library = openLibrary())
                using (ISession session = login(findSlot(library, slot), PIN))
                {
                    IObjectHandle key = findKey(session, keyId);
                    // A supplied hash takes priority: the base64 hash is then signed as is, and
                    // dataB64 and gost2012 are ignored. Invalid base64 raises FormatException,
                    // which setError reports.
                    byte[] hashIn = !string.IsNullOrEmpty(hash) ? Convert.FromBase64String(hash)
                                                                : digest(session, Convert.FromBase64String(dataB64), gost2012);
                    // The raw signature from the token is base64-encoded with no CMS wrapping.
                    result.signature = Convert.ToBase64String(signHash(session, key, hashIn));
                }
                result.resultCode = 2;
                result.errorCode = 0;
                result.errorMessage = "";
            }
            catch (Exception ex)
            {
                setError(result, "Ошибка подписания rutoken: ", ex);
            }
            return result;
        }

        /// <summary>
        /// Подпись CMS (SignedData с данными, структуры BouncyCastle): хэш данных и подпись атрибутов
        /// делает токен, сертификат ключа keyId берется с токена. cades = true добавляет атрибут
        /// signingCertificateV2 (CAdES-BES). Подпись CMS - в поле signature в base64.
        /// hash не используется: хэш данных вычисляет токен.
        /// </summary>
        public static Rutoken_Result getSignatureCMS(string slot, string PIN, string keyId, string dataB64, string hash, bool gost2012, string cades)
        {
            Rutoken_Result result = newResult("Незавершенная операция подписания");
            try
            {
                if (string.IsNullOrEmpty(dataB64))
                    throw new ArgumentNullException("Пустая строка для подписания");
                // The data is decoded before the library loads, so bad base64 fails without
                // touching the token.
                byte[] data = Convert.FromBase64String(dataB64);

                using (IPkcs11Library library = openLibrary())
                using (ISession session = login(findSlot(library, slot), PIN))
                {
                    IObjectHandle key = findKey(session, keyId);
                    // The certificate is tied to the key only by sharing its CKA_ID, so a key with
                    // no certificate of the same ID fails here.
                    IObjectHandle certHandle = findObject(session, CKO.CKO_CERTIFICATE, keyId);
                    if (certHandle == null)
                        throw new InvalidOperationException("Не найден сертификат ключа с ID " + keyId);
                    byte[] der = session.GetAttributeValue(certHandle, new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray();
                    X509Certificate cer = new X509CertificateParser().ReadCertificate(der);

                    // The same flag selects these identifiers and the token digest, so the
                    // algorithms named in the CMS match the hashing actually done.
                    DerObjectIdentifier digestOid = gost2012 ? RosstandartObjectIdentifiers.id_tc26_gost_3411_12_256 : CryptoProObjectIdentifiers.GostR3411;
                    DerObjectIdentifier signOid = gost2012 ? RosstandartObjectIdentifiers.id_tc26_gost_3410_12_256 : CryptoProObjectIdentifiers.GostR3410x2001;

                    // Подписываемые атрибуты: тип данных, время подписи, хэш данных (на токене)
                    Asn1EncodableVector attrs = new Asn1EncodableVector(
                        new CmsAttribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
                        new CmsAttribute(CmsAttributes.SigningTime, new DerSet(new Time(DateTime.UtcNow))),
                        new CmsAttribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(digest(session, data, gost2012)))));
                    bool isCades;
                    // bool.TryParse ignores case, so "true" or "True" turns CAdES on. Null, empty
                    // or any other text leaves it off without an error.
                    if (bool.TryParse(cades, out isCades) && isCades)
                    {
                        // CAdES-BES: хэш сертификата подписанта в атрибуте signingCertificateV2
                        EssCertIDv2 certId = new EssCertIDv2(new AlgorithmIdentifier(digestOid), digest(session, der, gost2012));
                        // The certificate hash is the token digest of the same DER bytes that are
                        // embedded in the CMS.
                        attrs.Add(new CmsAttribute(PkcsObjectIdentifiers.IdAASigningCertificateV2,
                            new DerSet(new SigningCertificateV2(new EssCertIDv2[] { certId }))));
                    }
                    // One DerSet object is both hashed and placed in SignerInfo, so the signed
                    // bytes are exactly the attribute bytes a verifier re-encodes.
                    DerSet signedAttrs = new DerSet(attrs);
                    // The token hashes the DER attribute set and signs that hash. The data itself
                    // is covered through the MessageDigest attribute.
                    byte[] sign = signHash(session, key, digest(session, signedAttrs.GetEncoded(Asn1Encodable.Der), gost2012));

                    // The signer is identified by the issuer and serial number of the token
                    // certificate, and null leaves out unsigned attributes.
                    SignerInfo signer = new SignerInfo(
                        new SignerIdentifier(new IssuerAndSerialNumber(cer.IssuerDN, cer.SerialNumber)),
                        new AlgorithmIdentifier(digestOid), signedAttrs, new AlgorithmIdentifier(signOid),
                        new DerOctetString(sign), null);
                    // This is the attached form: the data is encapsulated as id-data content
                    // together with the signer certificate, and no CRLs are included.
                    SignedData signedData = new SignedData(new DerSet(new AlgorithmIdentifier(digestOid)),
                        new ContentInfo(CmsObjectIdentifiers.Data, new BerOctetString(data)),
                        new DerSet(cer.CertificateStructure), null, new DerSet(signer));
                    ContentInfo cms = new ContentInfo(CmsObjectIdentifiers.SignedData, signedData);
                    result.signature = Convert.ToBase64String(cms.GetEncoded(Asn1Encodable.Der));
                }
                result.resultCode = 2;
                result.errorCode = 0;
                result.errorMessage = "";
            }
            catch (Exception ex)
            {
                setError(result, "Ошибка подписания CMS rutoken: ", ex);
            }
            return result;
        }

        /// <summary>
        /// Новая ключевая пара ГОСТ Р 34.10-2012 (256) или 2001 на токене с серийным номером
        /// tokenSerNum, с CKA_ID = ID и меткой label. Открытый ключ (64 байта, как в CKA_VALUE) -
        /// в поле signature в base64.
        /// </summary>
        public static Rutoken_Result createKeyPair(string tokenSerNum, string PIN, string ID, string label, bool gost2012)
        {
            Rutoken_Result result = newResult("Незавершенная операция создания ключа");
            try
            {
                using (IPkcs11Library library = openLibrary())
                {
                    // Tokens are matched by trimmed serial number, so padding in the token info
                    // does not matter. A null tokenSerNum compares as empty.
                    ISlot slot = library.GetSlotList(SlotsType.WithTokenPresent)
                        .FirstOrDefault(s => s.GetTokenInfo().SerialNumber.Trim() == (tokenSerNum ?? "").Trim());
                    if (slot == null)
                        throw new InvalidOperationException("Не найден токен с серийным номером " + tokenSerNum);
                    using (ISession session = login(slot, PIN))
                    {
                        var f = factories.ObjectAttributeFactory;
                        // Both keys get the same CKA_ID, encoded as UTF-8 like the lookups in
                        // findObject, so the signing routes can later find the private key by this
                        // ID.
                        byte[] id = Encoding.UTF8.GetBytes(ID ?? "");
                        // The public key is a persistent token object that can be read without
                        // login and is used for verification. It carries the key parameter set and
                        // the hash parameter chosen by gost2012.
                        List<IObjectAttribute> pub = new List<IObjectAttribute>
                        {
                            f.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY), f.Create(CKA.CKA_KEY_TYPE, CKK.CKK_GOSTR3410),
                            f.Create(CKA.CKA_TOKEN, true), f.Create(CKA.CKA_PRIVATE, false), f.Create(CKA.CKA_VERIFY, true),
                            f.Create(CKA.CKA_ID, id), f.Create(CKA.CKA_LABEL, label ?? ""),
                            f.Create(CKA.CKA_GOSTR3410_PARAMS, PARAMS_CRYPTOPRO_A),
                            f.Create(CKA.CKA_GOSTR3411_PARAMS, gost2012 ? HASH_GOST2012 : HASH_GOST94)
                        };
                        // The private key is persistent, private and able to sign, and it shares
                        // the public key's ID and label.
                        List<IObjectAttribute> priv = new List<IObjectAttribute>
                        {
                            f.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY), f.Create(CKA.CKA_KEY_TYPE, CKK.CKK_GOSTR3410),
                            f.Create(CKA.CKA_TOKEN, true), f.Create(CKA.CKA_PRIVATE, true), f.Create(CKA.CKA_SIGN, true),
                            f.Create(CKA.CKA_ID, id), f.Create(CKA.CKA_LABEL, label ?? "")
                        };
                        IObjectHandle pubKey, privKey;
                        session.GenerateKeyPair(factories.MechanismFactory.Create(CKM.CKM_GOSTR3410_KEY_PAIR_GEN), pub, priv, out pubKey, out privKey);
                        // The new public key's CKA_VALUE is what returns in signature.
                        result.signature = Convert.ToBase64String(
                            session.GetAttributeValue(pubKey, new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray());
                    }
                }
                result.resultCode = 2;
                result.errorCode = 0;
                result.errorMessage = "";
            }
            catch (Exception ex)
            {
                setError(result, "Ошибка создания ключевой пары rutoken: ", ex);
            }
            return result;
        }
    }
}
