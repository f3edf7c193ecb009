// Stand-in for CERTENROLLLib, the interop library of Windows' certificate enrollment COM server
// (CertEnroll.dll), which Mono does not have. Only the classes and members SSLConsole calls.
// It does the work for real: an RSA key, a certificate signed by Portable.BouncyCastle with the
// subject, issuer, key usage and the extensions asked for, and the enrollment installs it with
// its private key into Mono's X509 store (LocalMachine for the machine context) through
// Mono.Security, which Mono's own X509Store uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using MonoStores = Mono.Security.X509.X509StoreManager;
using BcX509Extension = Org.BouncyCastle.Asn1.X509.X509Extension;

namespace CERTENROLLLib
{
    public enum X500NameFlags { X500NameFlags_None = 0 }
    public enum X509KeySpec { XCN_AT_NONE = 0, XCN_AT_KEYEXCHANGE = 1, XCN_AT_SIGNATURE = 2 }
    [Flags]
    public enum X509PrivateKeyUsageFlags
    {
        XCN_NCRYPT_ALLOW_USAGES_NONE = 0, XCN_NCRYPT_ALLOW_DECRYPT_FLAG = 1, XCN_NCRYPT_ALLOW_SIGNING_FLAG = 2,
        XCN_NCRYPT_ALLOW_KEY_AGREEMENT_FLAG = 4, XCN_NCRYPT_ALLOW_ALL_USAGES = 0xffffff
    }
    [Flags]
    public enum X509PrivateKeyExportFlags { XCN_NCRYPT_ALLOW_EXPORT_NONE = 0, XCN_NCRYPT_ALLOW_EXPORT_FLAG = 1 }
    public enum ObjectIdGroupId { XCN_CRYPT_HASH_ALG_OID_GROUP_ID = 1 }
    public enum ObjectIdPublicKeyFlags { XCN_CRYPT_OID_INFO_PUBKEY_ANY = 0 }
    public enum AlgorithmFlags { AlgorithmFlagsNone = 0 }
    public enum X509CertificateEnrollmentContext { ContextUser = 1, ContextMachine = 2 }
    public enum AlternativeNameType { XCN_CERT_ALT_NAME_DNS_NAME = 3 }
    public enum EncodingType { XCN_CRYPT_STRING_BASE64 = 1, XCN_CRYPT_STRING_BINARY = 2, XCN_CRYPT_STRING_HEX = 4 }
    public enum InstallResponseRestrictionFlags { AllowNone = 0, AllowUntrustedCertificate = 2 }
    public enum X509PrivateKeyVerify { VerifyNone = 0, VerifyAllowUI = 4 }

    static class Encoding
    {
        /// <summary>
        /// Every encoding other than hex gives Base64 on a single line, and hex comes out as one
        /// unbroken run of digits. CryptBinaryToString, behind CertEnroll, breaks Base64 into
        /// lines, returns raw bytes for the binary type and spaces its hex.
        /// </summary>
        public static string Encode(byte[] data, EncodingType encoding)
        {
            if (encoding == EncodingType.XCN_CRYPT_STRING_HEX)
                return BitConverter.ToString(data).Replace("-", "");
            return Convert.ToBase64String(data);
        }

        public static byte[] Decode(string text, EncodingType encoding)
        {
            if (encoding != EncodingType.XCN_CRYPT_STRING_HEX)
                return Convert.FromBase64String(text);
            string hex = new string(text.Where(Uri.IsHexDigit).ToArray());
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        public static StoreLocation Location(bool machine) => machine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
    }

    public class CX500DistinguishedName
    {
        internal X509Name Name;

        // "CN=a, O=b" names the RDNs from the leaf upwards, as CertStrToName reads it.
        public void Encode(string strName, X500NameFlags NameFlags = X500NameFlags.X500NameFlags_None)
        {
            var oids = new List<DerObjectIdentifier>();
            var values = new List<string>();
            // NameFlags is ignored and every comma splits the name. A quoted value that holds a
            // comma, which CertStrToName accepts, is therefore cut apart here.
            foreach (string part in strName.Split(','))
            {
                int eq = part.IndexOf('=');
                oids.Add((DerObjectIdentifier)X509Name.DefaultLookup[part.Substring(0, eq).Trim().ToLowerInvariant()]);
                values.Add(part.Substring(eq + 1).Trim());
            }
            oids.Reverse();
            values.Reverse();
            Name = new X509Name(oids, values);
        }
    }

    public class CX509PrivateKey
    {
        public string ProviderName { get; set; }
        public bool MachineContext { get; set; }
        public int Length { get; set; } = 2048;
        public X509KeySpec KeySpec { get; set; }
        public X509PrivateKeyUsageFlags KeyUsage { get; set; }
        public X509PrivateKeyExportFlags ExportPolicy { get; set; }
        internal RSA Key;

        public void Create()
        {
            // ProviderName, MachineContext and ExportPolicy are ignored, so the key is an
            // in-memory RSA key that is not persisted. CertEnroll creates the key in the named
            // provider's store.
            Key = new RSACryptoServiceProvider(Length) { PersistKeyInCsp = false };
        }

        // The certificate's key usage from the key's allowed usages (or, with none given, its spec).
        internal int CertificateKeyUsage()
        {
            var usage = KeyUsage;
            if (usage == X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_USAGES_NONE)
                usage = KeySpec == X509KeySpec.XCN_AT_SIGNATURE ? X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_SIGNING_FLAG
                    : X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_SIGNING_FLAG | X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_DECRYPT_FLAG;
            int bits = 0;
            if (usage.HasFlag(X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_SIGNING_FLAG))
                bits |= Org.BouncyCastle.Asn1.X509.KeyUsage.DigitalSignature;
            if (usage.HasFlag(X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_DECRYPT_FLAG))
                bits |= Org.BouncyCastle.Asn1.X509.KeyUsage.KeyEncipherment | Org.BouncyCastle.Asn1.X509.KeyUsage.DataEncipherment;
            if (usage.HasFlag(X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_KEY_AGREEMENT_FLAG))
                bits |= Org.BouncyCastle.Asn1.X509.KeyUsage.KeyAgreement;
            return bits;
        }
    }

    public class CObjectId
    {
        internal string Value;
        internal string AlgorithmName;

        public void InitializeFromAlgorithmName(ObjectIdGroupId GroupId, ObjectIdPublicKeyFlags KeyFlags, AlgorithmFlags AlgFlags, string strAlgorithmName)
        {
            AlgorithmName = strAlgorithmName;
            Value = CryptoConfig.MapNameToOID(strAlgorithmName);
        }

        public void InitializeFromValue(string strValue)
        {
            Value = strValue;
        }
    }

    public class CObjectIds : List<CObjectId> { }

    public abstract class CX509Extension
    {
        internal DerObjectIdentifier Oid;
        internal Asn1Encodable Value;
    }

    public class CX509Extensions : List<CX509Extension> { }

    public class CX509ExtensionEnhancedKeyUsage : CX509Extension
    {
        public void InitializeEncode(CObjectIds pValue)
        {
            Oid = X509Extensions.ExtendedKeyUsage;
            Value = new ExtendedKeyUsage(pValue.Select(o => new DerObjectIdentifier(o.Value)).ToArray());
        }
    }

    public class CAlternativeName
    {
        internal GeneralName Name;

        public void InitializeFromString(AlternativeNameType Type, string strValue)
        {
            // Type is ignored, and every value becomes a DNS name.
            Name = new GeneralName(GeneralName.DnsName, strValue);
        }
    }

    public class CAlternativeNames : List<CAlternativeName> { }

    public class CX509ExtensionAlternativeNames : CX509Extension
    {
        public void InitializeEncode(CAlternativeNames pValue)
        {
            Oid = X509Extensions.SubjectAlternativeName;
            Value = new GeneralNames(pValue.Select(n => n.Name).ToArray());
        }
    }

    // The certificate that signs a request: found with its private key in the My store.
    public class CSignerCertificate
    {
        internal X509Certificate2 Certificate;

        public void Initialize(bool MachineContext, X509PrivateKeyVerify VerifyType, EncodingType Encoding, string strCertificate)
        {
            // VerifyType is ignored and no UI is ever shown. The certificate must already be in
            // the My store with its private key.
            var raw = CERTENROLLLib.Encoding.Decode(strCertificate, Encoding);
            var store = new X509Store(StoreName.My, CERTENROLLLib.Encoding.Location(MachineContext));
            store.Open(OpenFlags.ReadOnly);
            Certificate = store.Certificates.Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey && c.RawData.SequenceEqual(raw));
            store.Close();
            if (Certificate == null)
                throw new CryptographicException("Не найден сертификат подписи с закрытым ключом");
        }
    }

    public class CX509CertificateRequestCertificate
    {
        public CX500DistinguishedName Subject { get; set; }
        public CX500DistinguishedName Issuer { get; set; }
        public DateTime NotBefore { get; set; } = DateTime.Now;
        public DateTime NotAfter { get; set; } = DateTime.Now.AddYears(1);
        public CX509Extensions X509Extensions { get; } = new CX509Extensions();
        public CObjectId HashAlgorithm { get; set; }
        public CSignerCertificate SignerCertificate { get; set; }
        internal CX509PrivateKey PrivateKey;
        internal X509CertificateEnrollmentContext Context;
        internal byte[] RawData;

        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext Context, CX509PrivateKey pPrivateKey, string strTemplateName)
        {
            // strTemplateName is ignored, and no template is looked up.
            this.Context = Context;
            PrivateKey = pPrivateKey;
        }

        // Builds and signs the certificate: by the signer's key when one is set, else self-signed.
        public void Encode()
        {
            var gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(new BigInteger(1, Guid.NewGuid().ToByteArray()));
            gen.SetSubjectDN(Subject.Name);
            gen.SetIssuerDN(SignerCertificate != null ? X509Name.GetInstance(Asn1Object.FromByteArray(SignerCertificate.Certificate.SubjectName.RawData))
                : (Issuer ?? Subject).Name);
            gen.SetNotBefore(NotBefore.ToUniversalTime());
            gen.SetNotAfter(NotAfter.ToUniversalTime());
            gen.SetPublicKey(DotNetUtilities.GetRsaPublicKey(PrivateKey.Key));
            gen.AddExtension(Org.BouncyCastle.Asn1.X509.X509Extensions.KeyUsage, false, new KeyUsage(PrivateKey.CertificateKeyUsage()));
            foreach (var ext in X509Extensions)
                gen.AddExtension(ext.Oid, false, ext.Value);
            AsymmetricKeyParameter signingKey = SignerCertificate != null
                ? DotNetUtilities.GetRsaKeyPair((RSA)SignerCertificate.Certificate.PrivateKey).Private
                : DotNetUtilities.GetRsaKeyPair(PrivateKey.Key).Private;
            string algorithm = (HashAlgorithm?.AlgorithmName ?? "SHA1").Replace("-", "") + "WITHRSA";
            RawData = gen.Generate(new Asn1SignatureFactory(algorithm, signingKey)).GetEncoded();
        }
    }

    public class CX509Enrollment
    {
        public string CertificateFriendlyName { get; set; }
        CX509CertificateRequestCertificate request;
        byte[] certificate;

        public void InitializeFromRequest(CX509CertificateRequestCertificate pRequest)
        {
            request = pRequest;
        }

        // A certificate request is its own answer: the request is the signed certificate.
        public string CreateRequest(EncodingType Encoding = EncodingType.XCN_CRYPT_STRING_BASE64)
        {
            return CERTENROLLLib.Encoding.Encode(request.RawData, Encoding);
        }

        // Installs the answer with the request's private key into the My store of the request's context.
        public void InstallResponse(InstallResponseRestrictionFlags Restrictions, string strResponse, EncodingType Encoding, string strPassword)
        {
            certificate = CERTENROLLLib.Encoding.Decode(strResponse, Encoding);
            // Mono's X509Store.Add keeps no key: Mono.Security's store takes the certificate with its key.
            var stores = request.Context == X509CertificateEnrollmentContext.ContextMachine ? MonoStores.LocalMachine : MonoStores.CurrentUser;
            // Restrictions, strPassword and CertificateFriendlyName are not used, so the stored
            // certificate gets no friendly name. CertEnroll sets the friendly name when it
            // installs the response.
            stores.Personal.Import(new Mono.Security.X509.X509Certificate(certificate) { RSA = request.PrivateKey.Key });
        }

        public string get_Certificate(EncodingType Encoding = EncodingType.XCN_CRYPT_STRING_BASE64)
        {
            return CERTENROLLLib.Encoding.Encode(certificate, Encoding);
        }
    }
}
