/*
 * Checks the Jacarta_Bridge wrapper from end to end against software tokens that the fixture
 * builds by running JaCarta_Bridge.exe under mono. The tests cover certificate listing, raw GOST
 * signing, key generation and error codes. RHash is checked against fixed hash vectors. Each
 * signature is checked separately with BouncyCastle: Digest hashes the data, and Verify splits the
 * 64-byte signature into its two halves for ECGost3410Signer. xUnit builds the fixture once for
 * the class, before any test runs, so all tests share the token folder it creates; two tests add a
 * key or a folder to it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Jacarta_Lib;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using System_Lib;
using Xunit;

namespace Security.Tests
{
    // Software tokens of the stand-in bridges beside Jacarta_Lib.dll: slot 0 of every kind, PIN 1234,
    // key 01 (eToken with a GOST 2001 key, the others 2012-256); slot 1 holds only a JaCarta-2 token.
    public class JacartaTokensFixture
    {
        /// <summary>
        /// The old JaCartaTokens folder is deleted first so each run starts with only the five
        /// tokens set up below. Anything left from an earlier run, such as key 07 or the slot 9
        /// folder that later tests create, would otherwise stay in the folder.
        /// </summary>
        public JacartaTokensFixture()
        {
            string dir = Path.GetDirectoryName(typeof(Jacarta_Bridge).Assembly.Location);
            if (Directory.Exists(Path.Combine(dir, "JaCartaTokens")))
                Directory.Delete(Path.Combine(dir, "JaCartaTokens"), true);
            Init(dir, "jacarta 0 1234 01 \"CN=Иванов JaCarta,O=Org\" 2012");
            Init(dir, "etoken 0 1234 01 \"CN=Петров eToken,O=Org\" 2001");
            Init(dir, "etokenpro 0 1234 01 \"CN=Сидоров eTokenPro,O=Org\" 2012");
            Init(dir, "jacarta2 0 1234 01 \"CN=Смирнов JaCarta2,O=Org\" 2012");
            Init(dir, "jacarta2 1 5678 01 \"CN=Only JaCarta2,O=Org\" 2012");
        }

        /// <summary>
        /// Each args string gives card kind, slot, PIN, key id, quoted subject and GOST year, in
        /// that order. A nonzero exit code fails the fixture, so no test runs against tokens that
        /// are only partly set up.
        /// </summary>
        static void Init(string dir, string args)
        {
            // The bridge path is quoted so that a directory with spaces stays a single argument to
            // mono.
            Process p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "JaCarta_Bridge.exe") + "\" init " + args) { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
    }

    public class JacartaTests : IClassFixture<JacartaTokensFixture>
    {
        /// <summary>
        /// Data is held as Base64 because signDocumentRaw takes its data that way; the tests decode
        /// it back to bytes before hashing it themselves.
        /// </summary>
        static readonly string Data = Convert.ToBase64String(Encoding.UTF8.GetBytes("Документ для подписи"));

        [Fact]
        public void RHash_GivesGost94HashOfKnownVector()
        {
            byte[] msg = Encoding.ASCII.GetBytes("message digest");
            // The boolean flag selects between two different digests of the same message. Both are
            // compared as lowercase hex: 64 characters, or 32 bytes.
            Assert.Equal("bc6041dd2aa401ebfa6e9886734174febdb4729aa972d60f549ac39b29721ba0", RHash.runRHash(msg, true));
            Assert.Equal("ad4434ecb18f2c99b60cbe59ec3d2469582b65273f48de72db2fde16a4889a4d", RHash.runRHash(msg, false));
            // Each pair of hex digits becomes one byte, so "bc6041" turns into the three bytes
            // 0xbc, 0x60 and 0x41.
            Assert.Equal(new byte[] { 0xbc, 0x60, 0x41 }, RHash.HexStringToByteArray("bc6041"));
        }

        [Theory]
        [InlineData(AladdinCardType.JACARTA, "Иванов JaCarta")]
        [InlineData(AladdinCardType.ETOKEN, "Петров eToken")]
        [InlineData(AladdinCardType.ETOKEN_PRO, "Сидоров eTokenPro")]
        [InlineData(AladdinCardType.JACARTA2, "Смирнов JaCarta2")]
        public void CertificateListAndTokenCertificate(AladdinCardType type, string label)
        {
            Jacarta_Result list = Jacarta_Bridge.getCertificateList("0", "1234", type);
            // 2 is the success result code throughout these tests; the fixture put exactly one
            // certificate, under key 01, in slot 0 of each kind.
            Assert.Equal(2, list.resultCode);
            Jacarta_Certificate c = Assert.Single(list.certificates);
            Assert.Equal(label, c.label);
            Assert.Equal("01", c.key);
            // The label must also appear in the subject DN decoded from cert_base64, which ties
            // the listed entry to the certificate it carries.
            Assert.Contains(label, new X509CertificateParser().ReadCertificate(Convert.FromBase64String(c.cert_base64)).SubjectDN.ToString());

            // getCertificate for the same slot and PIN must return the same certificate bytes as
            // the single list entry.
            Jacarta_Result one = Jacarta_Bridge.getCertificate("0", "1234", type);
            Assert.Equal(2, one.resultCode);
            Assert.Equal(c.cert_base64, one.certificates[0].cert_base64);
        }

        [Fact]
        public void JaCartaTokenFoundThroughJaCarta2Bridge()
        {
            // Slot 1 exists only as a JaCarta-2 token with PIN 5678, yet a JACARTA request finds
            // it, so a JACARTA query also reaches the JaCarta-2 tokens.
            Jacarta_Result list = Jacarta_Bridge.getCertificateList("1", "5678", AladdinCardType.JACARTA);
            Assert.Equal(2, list.resultCode);
            Assert.Equal("Only JaCarta2", Assert.Single(list.certificates).label);
        }

        [Theory]
        [InlineData(AladdinCardType.JACARTA)]
        [InlineData(AladdinCardType.ETOKEN)]
        [InlineData(AladdinCardType.ETOKEN_PRO)]
        [InlineData(AladdinCardType.JACARTA2)]
        public void SignatureVerifiesWithCertificateKey(AladdinCardType type)
        {
            AsymmetricKeyParameter pub = new X509CertificateParser().ReadCertificate(
                Convert.FromBase64String(Jacarta_Bridge.getCertificate("0", "1234", type).certificates[0].cert_base64)).GetPublicKey();
            byte[] data = Convert.FromBase64String(Data);

            Jacarta_Result r = Jacarta_Bridge.signDocumentRaw("0", "1234", "01", Data, "", type);
            Assert.Equal(2, r.resultCode);
            // JaCarta-2 hashes the data itself (GOST R 34.11-2012); the others sign the RHash GOST R 34.11-94 hash
            byte[] hash = type == AladdinCardType.JACARTA2 ? Digest(new Gost3411_2012_256Digest(), data) : Digest(new Gost3411Digest(), data);
            Assert.True(Verify(pub, hash, r.signature));
            // The negative check shows that Verify rejects a signature when the hash comes from
            // other text.
            Assert.False(Verify(pub, Digest(new Gost3411_2012_256Digest(), Encoding.UTF8.GetBytes("другое")), r.signature));

            // The second call passes empty data and a ready hash in Base64. The bridge signs that
            // hash as given, and Verify checks the signature against those same 32 bytes.
            if (type != AladdinCardType.JACARTA2)
            {
                byte[] given = Digest(new Gost3411_2012_256Digest(), data);
                r = Jacarta_Bridge.signDocumentRaw("0", "1234", "01", "", Convert.ToBase64String(given), type);
                Assert.Equal(2, r.resultCode);
                Assert.True(Verify(pub, given, r.signature));
            }
        }

        [Fact]
        public void JaCarta2GenerateKeyThenNewKeySigns()
        {
            // generateKey creates key 07 in slot 0 and returns a PEM PKCS#10 request in the
            // signature field, holding the new public key and the requested subject.
            Jacarta_Result g = Jacarta_Bridge.generateKey("0", "1234", "07", "CN=Новый ключ,O=Org", AladdinCardType.JACARTA2);
            Assert.Equal(2, g.resultCode);
            Pkcs10CertificationRequest req;
            using (StreamReader sr = new StreamReader(g.signature))
                req = (Pkcs10CertificationRequest)new PemReader(sr).ReadObject();
            Assert.Contains("Новый ключ", req.GetCertificationRequestInfo().Subject.ToString());

            Jacarta_Result r = Jacarta_Bridge.signDocumentRaw("0", "1234", "07", Data, "", AladdinCardType.JACARTA2);
            Assert.Equal(2, r.resultCode);
            // No certificate exists for key 07, so the signature is checked with the public key
            // taken from the request.
            Assert.True(Verify(req.GetPublicKey(), Digest(new Gost3411_2012_256Digest(), Convert.FromBase64String(Data)), r.signature));
        }

        [Theory]
        [InlineData(AladdinCardType.JACARTA)]
        [InlineData(AladdinCardType.ETOKEN)]
        [InlineData(AladdinCardType.ETOKEN_PRO)]
        [InlineData(AladdinCardType.JACARTA2)]
        public void WrongPinAndEmptyDataGiveErrors(AladdinCardType type)
        {
            // A wrong PIN gives result code 160 with errorCode 1, and a PKCS#11 message that names
            // C_Login as the failing call.
            Jacarta_Result r = Jacarta_Bridge.signDocumentRaw("0", "0000", "01", Data, "", type);
            Assert.Equal(160, r.resultCode);
            Assert.Equal(1, r.errorCode);
            Assert.Equal("CKR_PIN_INCORRECT (pkcs11 function: C_Login)", r.errorMessage);

            r = Jacarta_Bridge.getCertificateList("0", "0000", type);
            Assert.Equal(160, r.resultCode);
            // A list request with the wrong PIN also gives 160, and certificates is an empty
            // collection rather than null.
            Assert.Empty(r.certificates);

            // With both data and hash empty, the call returns result code 1 and the message for
            // missing data.
            r = Jacarta_Bridge.signDocumentRaw("0", "1234", "01", "", "", type);
            Assert.Equal(1, r.resultCode);
            Assert.Equal("Ошибка подписания Jacarta: Нет данных для подписи", r.errorMessage);
        }

        [Fact]
        public void BridgeThatWritesNoAnswerGivesAnErrorNotTheLastAnswer()
        {
            // A token folder without its PIN file: the bridge fails there and writes no answer.
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(typeof(Jacarta_Bridge).Assembly.Location), "JaCartaTokens", "jacarta", "9"));
            // A successful call comes first so that an earlier answer exists. The slot 9 call must
            // then fail with code 1 and a null signature instead of returning that earlier
            // signature.
            Assert.Equal(2, Jacarta_Bridge.signDocumentRaw("0", "1234", "01", Data, "", AladdinCardType.JACARTA).resultCode);
            Jacarta_Result r = Jacarta_Bridge.signDocumentRaw("9", "1234", "01", Data, "", AladdinCardType.JACARTA);
            Assert.Equal(1, r.resultCode);
            Assert.Null(r.signature);
        }

        /// <summary>
        /// All bytes are fed to the digest, then DoFinal writes GetDigestSize bytes: 32 for both
        /// GOST digests used here.
        /// </summary>
        static byte[] Digest(IDigest d, byte[] data)
        {
            d.BlockUpdate(data, 0, data.Length);
            byte[] h = new byte[d.GetDigestSize()];
            d.DoFinal(h, 0);
            return h;
        }

        // signature s || r, 32 bytes each
        static bool Verify(AsymmetricKeyParameter pub, byte[] hash, string signature)
        {
            byte[] sig = Convert.FromBase64String(signature);
            ECGost3410Signer v = new ECGost3410Signer();
            v.Init(false, pub);
            // The sign argument 1 reads each 32-byte half as a positive big-endian number; the
            // second half is passed as r and the first as s.
            return v.VerifySignature(hash, new BigInteger(1, sig, 32, 32), new BigInteger(1, sig, 0, 32));
        }
    }
}
