/*
 * Produces detached CMS signatures with the private key of a .NET certificate through
 * BouncyCastle. The digest follows CryptoAPI.GetDigestOid for the same certificate, and the signer
 * certificate is embedded, so CryptoAPI.VerifyDetachedCMS can check the result when given the
 * original data.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509.Store;

namespace Ixrora.Shared.Security.Crypto
{
    /// <summary>
    /// Подпись данных закрытым ключом сертификата: отсоединённая CMS с сертификатом подписанта
    /// </summary>
    public class SignatureEncoder
    {
        private readonly X509Certificate2 _certificate;

        public SignatureEncoder(X509Certificate2 certificate)
        {
            _certificate = certificate;
        }

        /// <summary>
        /// Хэширует данные и подписывает хэш; возвращает отсоединённую CMS подпись (DER)
        /// </summary>
        public byte[] CreateSignHash(byte[] data)
        {
            // This check runs first, so a certificate without a key fails with CryptoAPIException
            // before any key conversion.
            if (!_certificate.HasPrivateKey)
                throw new CryptoAPIException("У сертификата нет закрытого ключа");
            AsymmetricKeyParameter key = DotNetUtilities.GetKeyPair(_certificate.PrivateKey).Private;
            Org.BouncyCastle.X509.X509Certificate cert = DotNetUtilities.FromX509Certificate(_certificate);

            CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
            generator.AddSigner(key, cert, CryptoAPI.GetDigestOid(_certificate));
            // Embedding the signer certificate lets a verifier find it by signer ID inside the
            // CMS.
            generator.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { cert })));
            // Passing false leaves the data out of the CMS, so the caller must keep the data to
            // verify later.
            return generator.Generate(new CmsProcessableByteArray(data), false).GetEncoded();
        }
    }
}
