/*
 * Checks RutokenCSP_Bridge against the CryptoPro software key containers that the fixture
 * recreates. The tests cover token listing, certificates in the machine store, signing, and
 * signing errors. Each signature is checked with BouncyCastle against the public key in the
 * container's certificate. The error theory pairs a PIN, data and key id with the message fragment
 * each must produce.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CryptoPro.Sharpei;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using Rutoken_Lib;
using RutokenCSP_Lib;
using Xunit;

namespace Security.Tests
{
    // Two software key containers of the CryptoPro stand-in: ivanov (GOST 2001, PIN 1111) and
    // petrov (GOST 2012-256, PIN 2222); the CAdES tests use the same containers.
    public class CryptoProContainersFixture
    {
        /// <summary>
        /// Verbatim strings keep single backslashes; KeyId below doubles them.
        /// </summary>
        public const string Ivanov = @"\\.\HDIMAGE\ivanov", Petrov = @"\\.\HDIMAGE\petrov";

        public CryptoProContainersFixture()
        {
            // The container root is deleted so both containers are created fresh with the PINs and
            // subjects given here.
            if (Directory.Exists(KeyContainers.Root))
                Directory.Delete(KeyContainers.Root, true);
            KeyContainers.Create(Ivanov, "1111", "C=RU,O=Org,CN=Иванов Иван", false);
            KeyContainers.Create(Petrov, "2222", "C=RU,O=Org,CN=Петров Пётр", true);
        }
    }

    public class RutokenCSPTests : IClassFixture<CryptoProContainersFixture>
    {
        // the REST callers send the container name with doubled backslashes
        static readonly string KeyId = CryptoProContainersFixture.Ivanov.Replace(@"\", @"\\");
        static readonly byte[] Data = Encoding.UTF8.GetBytes("Документ для подписи");

        [Fact]
        public void TokensListIsEmptyThroughCsp()
        {
            Rutoken_Result r = RutokenCSP_Bridge.getTokensList();
            Assert.Equal(2, r.resultCode);
            Assert.Equal(0, r.errorCode);
            Assert.Empty(r.tokens);
        }

        [Fact]
        public void CertificatesOfMachineStoreHaveNoGostKeyUnderMono()
        {
            // The machine store exists once anything was put there (here: opened for writing).
            new X509Store(StoreName.My, StoreLocation.LocalMachine).Open(OpenFlags.ReadWrite);
            Rutoken_Result r = RutokenCSP_Bridge.getCertificates();
            Assert.Equal(2, r.resultCode);
            Assert.Empty(r.certificates);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SignatureVerifiesWithContainerCertificate(bool useRHash)
        {
            // With the flag on or off, the signature must verify against the GOST R 34.11-94 hash
            // computed below, so the flag must not change the digest that gets signed.
            Rutoken_Result r = RutokenCSP_Bridge.getSignature("1111", KeyId, Convert.ToBase64String(Data), useRHash);
            Assert.Equal(2, r.resultCode);
            Assert.Equal("", r.errorMessage);

            Gost3411Digest d = new Gost3411Digest();
            d.BlockUpdate(Data, 0, Data.Length);
            // 32 bytes is the output size of Gost3411Digest.
            byte[] hash = new byte[32];
            d.DoFinal(hash, 0);
            byte[] sig = Convert.FromBase64String(r.signature);
            ECGost3410Signer v = new ECGost3410Signer();
            v.Init(false, new X509CertificateParser().ReadCertificate(KeyContainers.Open(CryptoProContainersFixture.Ivanov, null).Certificate).GetPublicKey());
            // The signature uses the same layout as the Jacarta tests: bytes 32 to 63 give r and
            // bytes 0 to 31 give s.
            Assert.True(v.VerifySignature(hash, new BigInteger(1, sig, 32, 32), new BigInteger(1, sig, 0, 32)));
        }

        [Theory]
        [InlineData("1111", "", "Пустая строка для подписания")]
        [InlineData("", "data", "Не указан ПИН")]
        [InlineData("1111", "data", "Набор ключей не существует", @"\\\\.\\HDIMAGE\\nobody")]
        [InlineData("0000", "data", "неправильный пароль")]
        public void ErrorsOfSignature(string pin, string data, string message, string keyId = null)
        {
            // A null keyId falls back to the existing container; empty data is passed as "" and
            // anything else as the Base64 of Data.
            Rutoken_Result r = RutokenCSP_Bridge.getSignature(pin, keyId ?? KeyId, data == "" ? "" : Convert.ToBase64String(Data));
            Assert.Equal(1, r.resultCode);
            Assert.Equal(1, r.errorCode);
            Assert.StartsWith("Ошибка подписания rutoken: ", r.errorMessage);
            Assert.Contains(message, r.errorMessage);
            // On error signature is an empty string, not null.
            Assert.Equal("", r.signature);
        }
    }
}
