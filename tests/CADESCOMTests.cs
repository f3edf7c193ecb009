/*
 * Checks CADESCOM_Bridge against two CryptoPro key containers: listing their certificates,
 * signing, and reporting errors. Each signature is parsed with BouncyCastle and checked on its own
 * terms: the embedded content and certificate, the message-digest attribute recomputed with the
 * GOST hash that fits the container, and the signature over the signed attributes. Certificates
 * are looked up by thumbprint, read from the container itself through KeyContainers.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CADESCOM_Lib;
using CryptoPro.Sharpei;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Signers;
using Rutoken_Lib;
using Xunit;

namespace Security.Tests
{
    public class CADESCOMTests : IClassFixture<CryptoProContainersFixture>
    {
        static readonly byte[] Data = Encoding.UTF8.GetBytes("Документ для подписи");

        static string Thumbprint(string container)
        {
            // Opens the container with a null password and returns its certificate's SHA-1
            // thumbprint, which getSignature takes as the key.
            return new X509Certificate2(KeyContainers.Open(container, null).Certificate).Thumbprint;
        }

        [Fact]
        public void CertificatesOfBothContainers()
        {
            Rutoken_Result r = CADESCOM_Bridge.getCertificates();
            Assert.Equal(2, r.resultCode);
            Assert.Equal(2, r.certificates.Count);
            Rutoken_Certificate iv = r.certificates.Single(c => c.key_id == CryptoProContainersFixture.Ivanov);
            Rutoken_Certificate pe = r.certificates.Single(c => c.key_id == CryptoProContainersFixture.Petrov);
            Assert.Equal("Иванов Иван", iv.label);
            Assert.Equal("Петров Пётр", pe.label);
            Assert.Equal(Thumbprint(CryptoProContainersFixture.Ivanov), iv.hash);
            // The certificate must be valid at the current time.
            Assert.True(iv.date_beg < DateTime.Now && DateTime.Now < iv.date_end);
        }

        [Theory]
        [InlineData(CryptoProContainersFixture.Ivanov, "1111")]
        [InlineData(CryptoProContainersFixture.Petrov, "2222")]
        public void CadesSignatureVerifiesOverData(string container, string pin)
        {
            Rutoken_Result r = CADESCOM_Bridge.getSignature(pin, Thumbprint(container), Convert.ToBase64String(Data));
            Assert.Equal(2, r.resultCode);

            CmsSignedData cms = new CmsSignedData(Convert.FromBase64String(r.signature));
            // The CMS carries the signed data itself, so the content must equal the input bytes.
            Assert.Equal(Data, (byte[])cms.SignedContent.GetContent());
            SignerInformation si = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            Org.BouncyCastle.X509.X509Certificate cert = cms.GetCertificates("Collection").GetMatches(si.SignerID)
                .Cast<Org.BouncyCastle.X509.X509Certificate>().Single();
            Assert.Equal(KeyContainers.Open(container, null).Certificate, cert.GetEncoded());

            // The second container holds a GOST 2012 key, so its digest is Streebog-256; the first
            // uses GOST R 34.11-94.
            bool gost2012 = container == CryptoProContainersFixture.Petrov;
            // A factory, because the signer below needs a fresh digest instance of its own.
            Func<IDigest> digest = () => gost2012 ? (IDigest)new Gost3411_2012_256Digest() : new Gost3411Digest();
            IDigest d = digest();
            d.BlockUpdate(Data, 0, Data.Length);
            byte[] hash = new byte[32];
            d.DoFinal(hash, 0);
            // Both digests are 32 bytes, and the message-digest attribute must equal the hash of
            // the data.
            Assert.Equal(hash, ((Asn1OctetString)si.SignedAttributes[CmsAttributes.MessageDigest].AttrValues[0]).GetOctets());

            // The signature is checked over the DER-encoded signed attributes, not over the raw
            // data.
            Gost3410DigestSigner v = new Gost3410DigestSigner(new ECGost3410Signer(), digest());
            v.Init(false, cert.GetPublicKey());
            byte[] attrs = si.GetEncodedSignedAttributes();
            v.BlockUpdate(attrs, 0, attrs.Length);
            Assert.True(v.VerifySignature(si.GetSignature()));
        }

        [Theory]
        [InlineData("1111", "", 1, "Пустая строка для подписания")]
        [InlineData("", "data", 1, "Не указан ПИН")]
        [InlineData("0000", "data", 1, "неправильный пароль")]
        [InlineData("1111", "data", 0, "Незавершенная операция подписания", "0000000000000000000000000000000000000000")]
        public void ErrorsOfSignature(string pin, string data, int resultCode, string message, string hash = null)
        {
            // In the empty-data case an empty string is sent instead of base64; every case must
            // give errorCode 1 and an empty signature, while resultCode varies by case.
            Rutoken_Result r = CADESCOM_Bridge.getSignature(pin, hash ?? Thumbprint(CryptoProContainersFixture.Ivanov), data == "" ? "" : Convert.ToBase64String(Data));
            Assert.Equal(resultCode, r.resultCode);
            Assert.Equal(1, r.errorCode);
            Assert.Contains(message, r.errorMessage);
            Assert.Equal("", r.signature);
        }
    }
}
