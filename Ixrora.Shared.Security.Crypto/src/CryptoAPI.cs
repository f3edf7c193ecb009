/*
 * Managed CMS and signature helpers built on BouncyCastle, working on .NET X509Certificate2
 * objects and raw byte arrays. The verification methods catch every exception and answer false.
 * The hashing and parsing methods let parse errors surface, and they raise CryptoAPIException when
 * a CMS lacks a signer certificate or content. GetDigestOid links the pieces: it picks the digest
 * paired with a certificate's signature algorithm, and both CreateHash and SignatureEncoder use
 * it.
 */
using System;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace Ixrora.Shared.Security.Crypto
{
    /// <summary>
    /// Проверка подписей, хэши и разбор CMS (PKCS#7) в управляемом коде (BouncyCastle)
    /// </summary>
    public static class CryptoAPI
    {
        /// <summary>
        /// Проверка отсоединённой CMS подписи данных сертификатами из самой подписи.
        /// Неверная или повреждённая подпись даёт false.
        /// </summary>
        public static bool VerifyDetachedCMS(byte[] cms, byte[] data)
        {
            try
            {
                // The CMS itself carries no content, so the data is attached here as the detached
                // content to verify against.
                CmsSignedData signed = new CmsSignedData(new CmsProcessableByteArray(data), cms);
                var certs = signed.GetCertificates("Collection");
                int count = 0;
                foreach (SignerInformation signer in signed.GetSignerInfos().GetSigners())
                {
                    Org.BouncyCastle.X509.X509Certificate cert = null;
                    // Only the first embedded certificate that matches the signer ID is used, and
                    // candidates come from the CMS itself.
                    foreach (Org.BouncyCastle.X509.X509Certificate c in certs.GetMatches(signer.SignerID))
                    {
                        cert = c;
                        break;
                    }
                    // A single signer without a matching certificate, or with a failing signature,
                    // fails the whole check.
                    if (cert == null || !signer.Verify(cert))
                        return false;
                    count++;
                }
                // A CMS with no signers yields false rather than an empty success.
                return count > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Проверка подписи signature над данными ключом сертификата, по алгоритму подписи сертификата
        /// </summary>
        public static bool CreateHashVerifySignature(X509Certificate2 certificate, byte[] data, byte[] signature)
        {
            try
            {
                Org.BouncyCastle.X509.X509Certificate cert = DotNetUtilities.FromX509Certificate(certificate);
                // The signer algorithm comes from the certificate's own signature algorithm OID.
                // An unknown OID throws, so the method returns false.
                ISigner signer = SignerUtilities.GetSigner(cert.SigAlgOid);
                // Passing false initializes the signer for verification with the certificate's
                // public key.
                signer.Init(false, cert.GetPublicKey());
                signer.BlockUpdate(data, 0, data.Length);
                return signer.VerifySignature(signature);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Хэш данных алгоритмом, с которым подписан сертификат (ГОСТ Р 34.11 для ГОСТ сертификатов)
        /// </summary>
        public static byte[] CreateHash(byte[] data, X509Certificate2 certificate)
        {
            // Unlike in the verification methods, failures here propagate to the caller.
            IDigest digest = DigestUtilities.GetDigest(GetDigestOid(certificate));
            digest.BlockUpdate(data, 0, data.Length);
            return DigestUtilities.DoFinal(digest);
        }

        /// <summary>
        /// Сертификат первого подписанта CMS
        /// </summary>
        public static X509Certificate GetCMSSignerCertificate(byte[] cms)
        {
            CmsSignedData signed = new CmsSignedData(cms);
            var certs = signed.GetCertificates("Collection");
            // Signers without a matching embedded certificate are skipped. The first match of any
            // signer is returned, rebuilt from its DER encoding as a .NET certificate.
            foreach (SignerInformation signer in signed.GetSignerInfos().GetSigners())
            {
                foreach (Org.BouncyCastle.X509.X509Certificate c in certs.GetMatches(signer.SignerID))
                    return new X509Certificate2(c.GetEncoded());
            }
            throw new CryptoAPIException("В CMS сообщении нет сертификата подписанта");
        }

        /// <summary>
        /// Подписанное содержимое CMS
        /// </summary>
        public static byte[] DecodeCMS(byte[] cms)
        {
            CmsSignedData signed = new CmsSignedData(cms);
            // A detached signature has no encapsulated content, so it ends in this exception.
            if (signed.SignedContent == null)
                throw new CryptoAPIException("CMS сообщение не содержит данных");
            return (byte[])signed.SignedContent.GetContent();
        }

        /// <summary>
        /// OID алгоритма хэширования, парного алгоритму подписи сертификата
        /// </summary>
        internal static string GetDigestOid(X509Certificate2 certificate)
        {
            // Each group of cases maps signature algorithm OIDs to the digest returned for them,
            // and the last two return digest OIDs as literals. Any unlisted OID falls back to
            // SHA-256, so an unexpected algorithm hashes with SHA-256 instead of failing.
            switch (certificate.SignatureAlgorithm.Value)
            {
                case "1.2.840.113549.1.1.5":
                case "1.2.840.10045.4.1":
                    return CmsSignedGenerator.DigestSha1;
                case "1.2.840.113549.1.1.12":
                case "1.2.840.10045.4.3.3":
                    return CmsSignedGenerator.DigestSha384;
                case "1.2.840.113549.1.1.13":
                case "1.2.840.10045.4.3.4":
                    return CmsSignedGenerator.DigestSha512;
                case "1.2.643.2.2.3":
                case "1.2.643.2.2.4":
                    return CmsSignedGenerator.DigestGost3411;
                case "1.2.643.7.1.1.3.2":
                    return "1.2.643.7.1.1.2.2";
                case "1.2.643.7.1.1.3.3":
                    return "1.2.643.7.1.1.2.3";
                default:
                    return CmsSignedGenerator.DigestSha256;
            }
        }
    }

    /// <summary>
    /// Raised for CMS content problems that are not parse errors.
    /// </summary>
    public class CryptoAPIException : Exception
    {
        public CryptoAPIException(string message) : base(message) { }
    }
}
