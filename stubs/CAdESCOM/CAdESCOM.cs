// Stand-in for CryptoPro's CAdESCOM COM server (CPStore, CPCertificate, CPSigner, CadesSignedData and
// the parent interfaces of CADESCOM_Lib's own ICPSignedData5 and ICPSigner6). Included into
// CADESCOM_Lib's build, because the classes implement its own interfaces.
// The "My" store lists the certificates of the software key containers of the CryptoPro.Sharpei
// stand-in (stubs/CryptoProSharpei/KeyContainers.cs); SignCades makes a CMS SignedData with the
// signer's certificate and a signing-certificate-v2 attribute, that is CAdES-BES, through
// Portable.BouncyCastle, for every CADES type asked. CAdES-T and X Long Type 1 need the time-stamp
// server at CPSigner.TSAAddress (CADESCOM_Bridge.SERVICE_URL): it is not here, so it is not called
// and no time-stamp or revocation data is added.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CryptoPro.Sharpei;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Rosstandart;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Crypto.Signers;
using BcAttribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace CAdESCOM
{
    public interface ICPSignedData { }
    public interface ICPSignedData2 { }
    public interface ICPSignedData3 { }
    public interface ICPSignedData4 { }
    public interface ICPSigner { }
    public interface ICPSigner2 { }
    public interface ICPSigner3 { }
    public interface ICPSigner4 { }
    public interface ICPSigner5 { }

    public class CPStore : CAPICOM.IStore3
    {
        List<CPCertificate> certificates = new List<CPCertificate>();

        /// <summary>
        /// StoreLocation and OpenMode are ignored, and only the name "My" yields certificates: one
        /// for each software key container, each opened without a PIN. CAdESCOM's store opens the
        /// named system store at the given location.
        /// </summary>
        public void Open(CAPICOM.CAPICOM_STORE_LOCATION StoreLocation, string StoreName, CAPICOM.CAPICOM_STORE_OPEN_MODE OpenMode)
        {
            certificates.Clear();
            if (StoreName == "My")
                certificates.AddRange(KeyContainers.List().Select(n => new CPCertificate(KeyContainers.Open(n, null))));
        }

        public CAPICOM.ICertificates Certificates
        {
            get { return new CAPICOM.Certificates(certificates); }
        }
    }

    public class CPCertificate : CAPICOM.ICertificate
    {
        readonly X509Certificate2 cert;
        internal readonly KeyContainer Container;

        internal CPCertificate(KeyContainer container)
        {
            Container = container;
            cert = new X509Certificate2(container.Certificate);
        }

        public CAPICOM.PrivateKey PrivateKey
        {
            get
            {
                return new CAPICOM.PrivateKey
                {
                    UniqueContainerName = Container.Name,
                    ProviderType = (CAPICOM.CAPICOM_PROV_TYPE)Container.ProviderType
                };
            }
        }

        public string SubjectName { get { return cert.Subject; } }
        public string IssuerName { get { return cert.Issuer; } }
        public DateTime ValidFromDate { get { return cert.NotBefore; } }
        public DateTime ValidToDate { get { return cert.NotAfter; } }
        public string Thumbprint { get { return cert.Thumbprint; } }
    }

    public class CPSigner : ICPSigner6
    {
        public CAPICOM.ICertificate Certificate { get; set; }
        public CAPICOM.CAPICOM_CERTIFICATE_INCLUDE_OPTION Options { get; set; }
        public string TSAAddress { get; set; }
        public string KeyPin { get; set; }
    }

    public class CadesSignedData : ICPSignedData5
    {
        public string Content { get; set; }
        public CADESCOM_CONTENT_ENCODING_TYPE ContentEncoding { get; set; }

        /// <summary>
        /// EncodingType is ignored and the result is always Base64. signer.Options is never read,
        /// so only the signer's certificate goes into the message. CAdESCOM returns binary for
        /// CAPICOM_ENCODE_BINARY and includes the chain that Options asks for.
        /// </summary>
        public string SignCades(object Signer, CADESCOM_CADES_TYPE CadesType = CADESCOM_CADES_TYPE.CADESCOM_CADES_DEFAULT, bool bDetached = false, CAPICOM_ENCODING_TYPE EncodingType = CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_BASE64)
        {
            CPSigner signer = (CPSigner)Signer;
            CPCertificate cpCert = (CPCertificate)signer.Certificate;
            KeyContainer container = KeyContainers.Open(cpCert.Container.Name, signer.KeyPin ?? "");
            byte[] content = ContentEncoding == CADESCOM_CONTENT_ENCODING_TYPE.CADESCOM_BASE64_TO_BINARY
                ? Convert.FromBase64String(Content) : Encoding.Unicode.GetBytes(Content);

            return Convert.ToBase64String(Cms(container, content, bDetached));
        }

        /// <summary>CMS SignedData (CAdES-BES) over content, GOST R 34.11/34.10 of the container's key</summary>
        static byte[] Cms(KeyContainer c, byte[] content, bool detached)
        {
            Org.BouncyCastle.X509.X509Certificate cert = new X509CertificateParser().ReadCertificate(c.Certificate);
            AlgorithmIdentifier digAlg = new AlgorithmIdentifier(c.Gost2012 ? RosstandartObjectIdentifiers.id_tc26_gost_3411_12_256 : CryptoProObjectIdentifiers.GostR3411);
            AlgorithmIdentifier sigAlg = new AlgorithmIdentifier(c.Gost2012 ? RosstandartObjectIdentifiers.id_tc26_gost_3410_12_256 : CryptoProObjectIdentifiers.GostR3410x2001);
            Asn1Set signedAttrs = new DerSet(new Asn1EncodableVector(
                new BcAttribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
                new BcAttribute(CmsAttributes.SigningTime, new DerSet(new Org.BouncyCastle.Asn1.Cms.Time(DateTime.UtcNow))),
                new BcAttribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(Hash(c, content)))),
                new BcAttribute(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASigningCertificateV2, new DerSet(
                    new SigningCertificateV2(new[] { new EssCertIDv2(digAlg, Hash(c, c.Certificate)) })))));

            Gost3410DigestSigner signer = new Gost3410DigestSigner(new ECGost3410Signer(), NewDigest(c));
            signer.Init(true, c.Key);
            byte[] toSign = signedAttrs.GetEncoded(Asn1Encodable.Der);
            signer.BlockUpdate(toSign, 0, toSign.Length);
            SignerInfo si = new SignerInfo(new SignerIdentifier(new IssuerAndSerialNumber(cert.IssuerDN, cert.SerialNumber)),
                digAlg, signedAttrs, sigAlg, new DerOctetString(signer.GenerateSignature()), null);
            SignedData sd = new SignedData(new DerSet(digAlg), new ContentInfo(CmsObjectIdentifiers.Data, detached ? null : new BerOctetString(content)),
                new DerSet(cert.CertificateStructure), null, new DerSet(si));
            return new ContentInfo(CmsObjectIdentifiers.SignedData, sd).GetEncoded(Asn1Encodable.Der);
        }

        static IDigest NewDigest(KeyContainer c)
        {
            return c.Gost2012 ? (IDigest)new Gost3411_2012_256Digest() : new Gost3411Digest();
        }

        static byte[] Hash(KeyContainer c, byte[] data)
        {
            IDigest d = NewDigest(c);
            d.BlockUpdate(data, 0, data.Length);
            byte[] h = new byte[d.GetDigestSize()];
            d.DoFinal(h, 0);
            return h;
        }
    }
}
