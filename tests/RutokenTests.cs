/*
 * Exercises Rutoken_Bridge end to end: token listing, certificate reading, key creation, raw GOST
 * signatures and CMS signatures, plus error replies. Results are checked with BouncyCastle, which
 * rebuilds public keys from the returned certificates or key bytes, hashes the same data with the
 * matching GOST digest and verifies the returned signatures. Every successful call is expected to
 * return resultCode 2, and failing calls return 1.
 */
using System;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using CmsAttributes = Org.BouncyCastle.Asn1.Cms.CmsAttributes;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using Rutoken_Lib;
using Xunit;

namespace Security.Tests
{
    // Rutoken_Bridge over the stand-in PKCS#11 module stubs/rutoken: two tokens, slots 0 and 1,
    // serials 3A5B0001/3A5B0002, PINs 12345671/12345672, keys "key2001" and "key2012" with certificates.
    public class RutokenTests
    {
        const string PIN = "12345671";
        /// <summary>
        /// The UTF-8 bytes of non-ASCII text; the bridge takes them as the base64 string DataB64,
        /// while the local hash is computed over these bytes.
        /// </summary>
        static readonly byte[] Data = Encoding.UTF8.GetBytes("Документ для подписи");
        static readonly string DataB64 = Convert.ToBase64String(Data);

        /// <summary>
        /// Hashes the way the bridge is expected to when given the same flag: GOST R 34.11-2012
        /// with a 256-bit output when gost2012 is true, otherwise GOST R 34.11-94. Either way the
        /// result is 32 bytes.
        /// </summary>
        static byte[] Hash(byte[] data, bool gost2012)
        {
            IDigest d = gost2012 ? (IDigest)new Gost3411_2012_256Digest() : new Gost3411Digest();
            d.BlockUpdate(data, 0, data.Length);
            byte[] h = new byte[d.GetDigestSize()];
            d.DoFinal(h, 0);
            return h;
        }

        // GOST R 34.10 signature s||r over a hash, checked with the public key
        static bool Verify(AsymmetricKeyParameter key, byte[] hash, byte[] sig)
        {
            ECGost3410Signer signer = new ECGost3410Signer();
            signer.Init(false, key);
            // The length check runs first, so a signature of the wrong size returns false instead
            // of throwing; bytes 32..63 become r and bytes 0..31 become s, both as unsigned
            // big-endian numbers.
            return sig.Length == 64 && signer.VerifySignature(hash, new BigInteger(1, sig, 32, 32), new BigInteger(1, sig, 0, 32));
        }

        static X509Certificate Certificate(string slot, string pin, string keyId)
        {
            Rutoken_Result r = Rutoken_Bridge.getCertificates(slot, pin);
            // Single throws if the slot has no certificate with keyId or has more than one, which
            // fails the calling test.
            return new X509CertificateParser().ReadCertificate(Convert.FromBase64String(r.certificates.Single(c => c.key_id == keyId).cert_base64));
        }

        [Fact]
        public void List_GivesBothTokensWithSlotsAndSerialNumbers()
        {
            Rutoken_Result r = Rutoken_Bridge.getTokensList();
            // Code 2 is success here; compare the error cases, which return 1.
            Assert.Equal(2, r.resultCode);
            Assert.Equal(new ulong[] { 0, 1 }, r.tokens.Select(t => t.slot));
            Assert.Equal(new[] { "3A5B0001", "3A5B0002" }, r.tokens.Select(t => t.serialNumber));
            Assert.Equal("Rutoken ECP 2", r.tokens[1].label);
        }

        [Fact]
        public void Certificates_OfSlotWithPin()
        {
            // Slot 1 takes its own PIN, not the PIN constant used for slot 0.
            Rutoken_Result r = Rutoken_Bridge.getCertificates("1", "12345672");
            Assert.Equal(2, r.resultCode);
            // The keys are sorted first, so the order in which the bridge returns certificates
            // does not matter.
            Assert.Equal(new[] { "key2001", "key2012" }, r.certificates.Select(c => c.key_id).OrderBy(k => k));
            Rutoken_Certificate c2012 = r.certificates.Single(c => c.key_id == "key2012");
            X509Certificate cer = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(c2012.cert_base64));
            Assert.Contains("Token 2 key 2012", cer.SubjectDN.ToString());
            Assert.Equal(cer.NotAfter, c2012.date_end);
            // Only the length of the hash field is pinned, not its value.
            Assert.Equal(40, c2012.hash.Length);
        }

        [Fact]
        public void Create_BySerialNumber_NewKeySigns()
        {
            // A fresh random ID keeps repeated runs from colliding with keys created earlier on
            // the same token.
            string id = "new" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The token is addressed by serial number, and 3A5B0002 is slot 1 in the listing test;
            // the new public key comes back in the signature field.
            Rutoken_Result r = Rutoken_Bridge.createKeyPair("3A5B0002", "12345672", id, "Новый ключ", true);
            Assert.Equal(2, r.resultCode);
            // public key CKA_VALUE: X then Y, little-endian
            byte[] pub = Convert.FromBase64String(r.signature);
            ECDomainParameters ecp = ECGost3410NamedCurves.GetByName("GostR3410-2001-CryptoPro-A");
            // Each 32-byte half is reversed into big-endian before conversion.
            BigInteger x = new BigInteger(1, pub.Take(32).Reverse().ToArray()), y = new BigInteger(1, pub.Skip(32).Reverse().ToArray());
            ECPublicKeyParameters key = new ECPublicKeyParameters("ECGOST3410", ecp.Curve.CreatePoint(x, y), CryptoProObjectIdentifiers.GostR3410x2001CryptoProA);

            // The same token is now addressed as slot "1"; the flag true means the bridge hashes
            // with the 2012 digest, which matches Hash(Data, true).
            Rutoken_Result s = Rutoken_Bridge.getSignature("1", "12345672", id, DataB64, "", true);
            Assert.Equal(2, s.resultCode);
            Assert.True(Verify(key, Hash(Data, true), Convert.FromBase64String(s.signature)));
        }

        [Theory]
        [InlineData(true, "key2012")]
        [InlineData(false, "key2001")]
        public void Sign_DataAndGivenHash_VerifyWithPublicKey(bool gost2012, string keyId)
        {
            AsymmetricKeyParameter key = Certificate("0", PIN, keyId).GetPublicKey();
            byte[] hash = Hash(Data, gost2012);

            // First path: the bridge receives the data with an empty hash and computes the hash
            // itself.
            Rutoken_Result r = Rutoken_Bridge.getSignature("0", PIN, keyId, DataB64, "", gost2012);
            Assert.Equal(2, r.resultCode);
            Assert.True(Verify(key, hash, Convert.FromBase64String(r.signature)));

            // Second path: empty data with a precomputed hash; both signatures must verify against
            // the same hash.
            r = Rutoken_Bridge.getSignature("0", PIN, keyId, "", Convert.ToBase64String(hash), gost2012);
            Assert.Equal(2, r.resultCode);
            Assert.True(Verify(key, hash, Convert.FromBase64String(r.signature)));
        }

        [Theory]
        [InlineData(true, "key2012")]
        [InlineData(false, "key2001")]
        public void CadesBC_CmsVerifiesOverDataWithTokenCertificate(bool gost2012, string keyId)
        {
            // The CMS carries the data inside it, which SignedContent below checks.
            Rutoken_Result r = Rutoken_Bridge.getSignatureCMS("0", PIN, keyId, DataB64, "", gost2012, "true");
            Assert.Equal(2, r.resultCode);
            CmsSignedData cms = new CmsSignedData(Convert.FromBase64String(r.signature));
            Assert.Equal(Data, (byte[])cms.SignedContent.GetContent());
            SignerInformation si = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            // The signer's certificate is looked up inside the CMS by SignerID and must be the
            // very certificate the token reports for keyId.
            X509Certificate cer = cms.GetCertificates("Collection").GetMatches(si.SignerID).Cast<X509Certificate>().Single();
            Assert.Equal(Certificate("0", PIN, keyId), cer);
            // signed attributes: the data's hash, then the signature over their DER with the certificate's key
            byte[] messageDigest = ((Asn1OctetString)si.SignedAttributes[CmsAttributes.MessageDigest].AttrValues[0]).GetOctets();
            Assert.Equal(Hash(Data, gost2012), messageDigest);
            Assert.NotNull(si.SignedAttributes[Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASigningCertificateV2]);
            // This verifies the raw signature outside the CMS verifier, so the check works for
            // both GOST variants.
            Assert.True(Verify(cer.GetPublicKey(), Hash(si.GetEncodedSignedAttributes(), gost2012), si.GetSignature()));
            if (!gost2012)
                Assert.True(si.Verify(cer));   // BouncyCastle 1.9.0's CMS verifier knows GOST R 34.10-2001 only
        }

        [Fact]
        public void Errors_WrongPin_UnknownSlotOrKey_EmptyData()
        {
            // A wrong PIN must be reported with both a readable message and the PKCS#11 return
            // code name.
            Rutoken_Result r = Rutoken_Bridge.getCertificates("0", "00000000");
            Assert.Equal(1, r.resultCode);
            Assert.Contains("неверный ПИН", r.errorMessage);
            Assert.Contains("CKR_PIN_INCORRECT", r.errorMessage);

            // Only slots 0 and 1 exist, so slot 5 must fail; from here on the errorCode field
            // carries the 1.
            r = Rutoken_Bridge.getSignature("5", PIN, "key2012", DataB64, "", true);
            Assert.Equal(1, r.errorCode);
            Assert.Contains("Не найден слот", r.errorMessage);

            r = Rutoken_Bridge.getSignatureCMS("0", PIN, "nokey", DataB64, "", true, "true");
            Assert.Equal(1, r.errorCode);
            Assert.Contains("Не найден ключ с ID nokey", r.errorMessage);

            // Empty data together with an empty hash is rejected, and the signature field is an
            // empty string rather than null.
            r = Rutoken_Bridge.getSignature("0", PIN, "key2012", "", "", true);
            Assert.Equal(1, r.errorCode);
            Assert.Contains("Пустая строка для подписания", r.errorMessage);
            Assert.Equal("", r.signature);

            // For an unknown serial, only the message is checked.
            r = Rutoken_Bridge.createKeyPair("FFFF0000", PIN, "x", "x", true);
            Assert.Contains("Не найден токен с серийным номером FFFF0000", r.errorMessage);
        }
    }
}
