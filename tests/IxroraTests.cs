/*
 * Unit tests of the policy card library that need no reader: BER encoding and decoding of the
 * insurer record, tag and length forms, CByte conversions, CMS signing and checking, the Magma ECB
 * cipher and the mutual authentication exchange. Smo builds the record with a generated signature
 * of a chosen length, and that length drives the length forms under test. FakeCard answers APDUs
 * from in-memory files and logs each command, so a test can feed it records and then assert on the
 * exact commands sent to the policy card and to the security module. SelfSigned makes an RSA
 * certificate with an exportable private key for the CMS test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Ixrora.Policy.Smartcard;
using Ixrora.Policy.Smartcard.Crypto;
using Ixrora.Policy.Smartcard.Data;
using Ixrora.Policy.Smartcard.Shared;
using Ixrora.Shared.BER;
using Ixrora.Shared.BER.Converter;
using Ixrora.Shared.Security.Crypto;
using Ixrora.Shared.Utils.Collections;
using Ixrora.Shared.Utils.Extensions;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using SmartCard.PCSC;
using Xunit;

namespace Security.Tests
{
    public class IxroraTests
    {
        /// <summary>
        /// Length 0 gives a record without EDS; any other length gives signature bytes 0, 1, 2 and
        /// so on, wrapping at 256, with a fixed five-byte certificate.
        /// </summary>
        static SMOInformation Smo(int signatureLength)
        {
            return new SMOInformation
            {
                OGRN = "1027739008440",
                OKATO = "92000",
                InsuranceStartDate = new DateTime(2023, 12, 25),
                InsuranceExpireDate = new DateTime(2031, 1, 9),
                EDS = signatureLength == 0 ? null : new SMOInformationEDS
                {
                    Signature = Enumerable.Range(0, signatureLength).Select(i => (byte)i).ToArray(),
                    Certificate = new byte[] { 0x30, 0x03, 0x02, 0x01, 0x07 }
                }
            };
        }

        [Fact]
        public void SmoRecordEncodesAndDecodesBack()
        {
            CByte ber = BERConverter.EncodeBER(Smo(0));
            // Root: application constructed tag 4; OGRN: application tag 0x51 (long form 5F 51).
            Assert.StartsWith("6426" + "5F510D" + "1027739008440".Select(c => ((byte)c).ToString("X2")).Aggregate((a, b) => a + b), ber.ToHexString());
            // BCD dates: 25.12.2023 -> 25 12 20 23.
            Assert.Contains("5F530425122023" + "5F540409012031", ber.ToHexString());

            SMOInformation back = ber.DecodeBER<SMOInformation>();
            Assert.Equal("1027739008440", back.OGRN);
            Assert.Equal("92000", back.OKATO);
            Assert.Equal(new DateTime(2023, 12, 25), back.InsuranceStartDate);
            Assert.Equal(new DateTime(2031, 1, 9), back.InsuranceExpireDate);
            // With no signature the EDS field is left out and decodes as null.
            Assert.Null(back.EDS);
        }

        [Fact]
        public void LongLengthsOver127And255()
        {
            // Lengths above 127 take the long form after the signature tag 5F 61: 81 plus one byte
            // for 200 (C8), and 82 plus two bytes for 300 (01 2C).
            foreach (var (len, header) in new[] { (200, "5F6181C8"), (300, "5F6182012C") })
            {
                CByte ber = BERConverter.EncodeBER(Smo(len));
                Assert.Contains(header, ber.ToHexString());
                SMOInformation back = ber.DecodeBER<SMOInformation>();
                Assert.Equal(Smo(len).EDS.Signature, back.EDS.Signature);
                Assert.Equal(new byte[] { 0x30, 0x03, 0x02, 0x01, 0x07 }, back.EDS.Certificate);
            }
            // A length that runs past the data is an error, not a short object.
            int index = 0;
            // Tag 41 announces 300 bytes of data but only one byte follows, so Parse throws.
            Assert.Throws<BERException>(() => BERObject.Parse(new CByte(new byte[] { 0x41, 0x82, 0x01, 0x2C, 0x00 }), ref index));
        }

        [Fact]
        public void TagIdentifierFrom128TakesSevenBitsPerByte()
        {
            // 200 = 1×128 + 72, so the identifier follows 9F as 81 (the 1 with its continuation
            // bit) and 48 (the 72, ending the tag); then come length 01 and value 01.
            CByte raw = new BERObject(200, new CByte(new byte[] { 0x01 })).RawValue;
            Assert.Equal("9F814801" + "01", raw.ToHexString());
            int index = 0;
            BERObject back = BERObject.Parse(raw, ref index);
            Assert.Equal(200, back.Tag.Identifier);
            Assert.Equal(new byte[] { 0x01 }, back.Data.ToArray());
        }

        [Fact]
        public void RequiredFieldMissingFailsEncoding()
        {
            var smo = Smo(0);
            smo.OGRN = null;
            // OGRN is required, so encoding without it throws instead of leaving the field out.
            Assert.Throws<BERException>(() => BERConverter.EncodeBER(smo));
        }

        [Fact]
        public void CByteFromHexAndFromText()
        {
            // A string of hex digits converts as hex; FOMS_INS and foms_root are not hex and
            // convert to their ASCII bytes.
            Assert.Equal(new byte[] { 0x30, 0x01 }, ((CByte)"3001").ToArray());
            Assert.Equal(new byte[] { 0x80, 0x10 }, ((CByte)"8010").ToArray());
            Assert.Equal("FOMS_INS".Select(c => (byte)c).ToArray(), ((CByte)"FOMS_INS").ToArray());
            Assert.Equal("foms_root".Select(c => (byte)c).ToArray(), ((CByte)"foms_root").ToArray());
            Assert.True((CByte)"8010" == new CByte(new byte[] { 0x80, 0x10 }));
            // Converting the integer 0 gives an empty CByte.
            Assert.Equal(0, ((CByte)0).Length);
        }

        /// <summary>
        /// The policy card's current insurer record (longer than one 220-byte read) is read and
        /// decoded by PolicySmartcardBase.
        /// </summary>
        [Fact]
        public void PolicyCardReadsCurrentSmo()
        {
            var card = new FakeCard();
            // GET DATA answers 80 11, the id of the file that holds the record; with a 300-byte
            // signature the record spans more than one read.
            card.Files["8011"] = BERConverter.EncodeBER(Smo(300)).ToArray();
            card.GetData = new byte[] { 0x80, 0x11 };
            SMOInformation smo = new PolicySmartcardBase(card).GetCurrentSMOInformation();
            Assert.Equal("1027739008440", smo.OGRN);
            Assert.Equal(Smo(300).EDS.Signature, smo.EDS.Signature);
            // The log shows the application was selected by name before the read.
            Assert.Contains("A4 04 0C FOMS_INS", card.Log);
        }

        [Fact]
        public void CmsSignatureVerifiesAndChangedByteFails()
        {
            X509Certificate2 cert = SelfSigned();
            byte[] data = BERConverter.EncodeBER(Smo(0));
            // The signature is detached, so the data is passed separately when verifying.
            byte[] cms = new SignatureEncoder(cert).CreateSignHash(data);
            Assert.True(CryptoAPI.VerifyDetachedCMS(cms, data));
            Assert.Equal(cert.Thumbprint, new X509Certificate2(CryptoAPI.GetCMSSignerCertificate(cms)).Thumbprint);
            // Flipping the low bit of one data byte must make the same CMS fail.
            data[10] ^= 1;
            Assert.False(CryptoAPI.VerifyDetachedCMS(cms, data));

            // The insurer record's own check (PolicySignature) over the same signature.
            SMOInformation smo = Smo(0);
            // The CMS was made over the record encoded without EDS, which is what VerifyEDS checks
            // it against.
            smo.EDS = new SMOInformationEDS { Signature = cms, Certificate = cert.RawData };
            Assert.True(smo.VerifyEDS());
            // Changing a field after signing makes the check fail.
            smo.OKATO = "92001";
            Assert.False(smo.VerifyEDS());
        }

        [Fact]
        public void EcbPairGivesBackInputAndMeetsMagmaVector()
        {
            // GOST R 34.12-2015 (RFC 8891) Magma test vector.
            var hw = new PolicyCryptoHW2((ISCard)null, (ISCard)null);
            // The 256-bit key and one 64-bit block must encrypt to the vector's ciphertext.
            CByte key = "ffeeddccbbaa99887766554433221100f0f1f2f3f4f5f6f7f8f9fafbfcfdfeff".FromHexString();
            CByte data = "fedcba9876543210".FromHexString();
            hw.EncryptECB(key, ref data);
            Assert.Equal("4EE901E5C2D8CA3D", data.ToHexString());
            // Two blocks encrypted and then decrypted give the input back.
            CByte two = "fedcba98765432100011223344556677".FromHexString();
            hw.EncryptECB(key, ref two);
            hw.DecryptECB(key, ref two);
            Assert.Equal("FEDCBA98765432100011223344556677", two.ToHexString());
            // Seven bytes are not a whole 8-byte block, so encryption throws.
            CByte odd = new byte[7];
            Assert.Throws<PolicyCryptoHWException>(() => hw.EncryptECB(key, ref odd));
        }

        /// <summary>
        /// Mutual authentication of PolicySmartcard through PolicyCryptoHW2: what goes to
        /// the security module and to the policy card, and the session it opens.
        /// </summary>
        [Fact]
        public void MutualAuthenticationData()
        {
            var policy = new FakeCard();
            // File 0003 holds the card ID that the exchange reads the serial from.
            policy.Files["0003"] = BERConverter.EncodeBER(new CardID { SerialNumber = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, CardType = 1, CardVersion = 2, InstitutionID = new byte[] { 9 }, AdditionalInfo = new byte[0] }).ToArray();
            // The policy card answers INS 82 with six bytes C1 to C6, and every other unhandled
            // command with 90 00 and no data.
            policy.Other = (ins, p1, p2, d) => new ApduAnswer(0x90, 0, ins == 0x82 ? new byte[] { 0xC1, 0xC2, 0xC3, 0xC4, 0xC5, 0xC6 } : new byte[0]);
            // The module's challenges start at 0x20, so its 16 bytes (20 to 2F) differ from the
            // policy card's 01 to 10.
            var sm = new FakeCard { ChallengeBase = 0x20 };
            // Status of the module's INS 82 answer; set to 63 below so the module rejects the
            // card.
            byte acardSW = 0x90;
            // The module answers INS 4A with six bytes A1 to A6.
            sm.Other = (ins, p1, p2, d) => ins == 0x4A ? new ApduAnswer(0x90, 0, new byte[] { 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0xA6 })
                                          : new ApduAnswer(ins == 0x82 ? acardSW : (byte)0x90, 0, new byte[0]);
            var crypto = new PolicyCryptoHW2(policy, sm);
            new PolicySmartcard(policy, crypto).Authentificate_Mutual("1234");

            Assert.True(crypto.IsSMEnabled);
            // seed1 is the policy card's challenge (01 to 10) and seed2 the module's (20 to 2F).
            string seed1 = Enumerable.Range(1, 16).Select(i => ((byte)i).ToString("X2")).Aggregate((a, b) => a + b);
            string seed2 = Enumerable.Range(0x20, 16).Select(i => ((byte)i).ToString("X2")).Aggregate((a, b) => a + b);
            // PIN of the module padded to 8 bytes; the key diversified by the first 4 serial bytes, reversed.
            Assert.Contains("20 00 01 3132333400000000", sm.Log);
            Assert.Contains("2A 05 0C 04030201", sm.Log);
            // The module gets the policy card's challenge with INS 4A; the policy card then gets
            // the module's challenge followed by the module's six-byte answer, with INS 82.
            Assert.Contains("4A 00 01 " + seed1, sm.Log);
            Assert.Contains("82 00 00 " + seed2 + "A1A2A3A4A5A6", policy.Log);
            // The policy card's six-byte reply goes back to the module with INS 82, P1 05 and P2
            // 01 to be checked.
            Assert.Contains("82 05 01 C1C2C3C4C5C6", sm.Log);

            // The module rejects the policy card's answer: no session.
            acardSW = 0x63;
            Assert.Throws<Ixrora.Policy.Smartcard.PolicyAuthentificateException>(() => new PolicySmartcard(policy, crypto).Authentificate_Mutual("1234"));
            // A failed check leaves secure messaging off.
            Assert.False(crypto.IsSMEnabled);
        }

        /// <summary>
        /// Builds the certificate with BouncyCastle, then round-trips it through a
        /// password-protected PKCS#12 in memory so X509Certificate2 gets the private key, marked
        /// exportable.
        /// </summary>
        internal static X509Certificate2 SelfSigned()
        {
            var kpg = new RsaKeyPairGenerator();
            kpg.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            AsymmetricCipherKeyPair kp = kpg.GenerateKeyPair();
            var gen = new X509V3CertificateGenerator();
            var name = new X509Name("CN=СМО тест");
            gen.SetSerialNumber(BigInteger.One);
            gen.SetIssuerDN(name);
            gen.SetSubjectDN(name);
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddDays(1));
            gen.SetPublicKey(kp.Public);
            var bc = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", kp.Private));
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("k", new AsymmetricKeyEntry(kp.Private), new[] { new X509CertificateEntry(bc) });
            var ms = new MemoryStream();
            store.Save(ms, "p".ToCharArray(), new SecureRandom());
            return new X509Certificate2(ms.ToArray(), "p", X509KeyStorageFlags.Exportable);
        }
    }

    /// <summary>
    /// A card in memory for the policy card code: files by id or name, READ BINARY, GET DATA,
    /// GET CHALLENGE; anything else goes to Other. Each APDU is logged as "INS P1 P2 data".
    /// </summary>
    class FakeCard : ISCard
    {
        /// <summary>
        /// Files keyed by the hex text of the SELECT data, for example "8011".
        /// </summary>
        public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Returned as is by every GET DATA.
        /// </summary>
        public byte[] GetData = new byte[0];
        /// <summary>
        /// Each GET CHALLENGE answer counts up from this byte for Le bytes.
        /// </summary>
        public int ChallengeBase = 1;
        /// <summary>
        /// Answer for any instruction the switch does not handle: status 6D 00 with no data.
        /// </summary>
        public Func<byte, byte, byte, byte[], IAPDUAnswer> Other = (i, p1, p2, d) => new ApduAnswer(0x6D, 0x00, new byte[0]);
        public List<string> Log = new List<string>();
        /// <summary>
        /// The file last selected by id; READ BINARY reads from it.
        /// </summary>
        byte[] _current = new byte[0];

        public IAPDUAnswer RunCommand(byte CLA, byte INS, byte P1, byte P2, byte Lc, short Le, byte[] Data = null)
        {
            string hex = Data == null ? "" : Data.ToHexString();
            // SELECT by name (P1 4) is logged as ASCII so tests can match the name; all other data
            // is logged as hex.
            Log.Add(string.Format("{0:X2} {1:X2} {2:X2} {3}", INS, P1, P2, P1 == 4 && INS == 0xA4 ? System.Text.Encoding.ASCII.GetString(Data) : hex));
            switch (INS)
            {
                case 0xA4:
                    // Selects by name or with P1 3 always succeed and leave the current file as it
                    // was.
                    if (P1 == 4 || P1 == 3) return new ApduAnswer(0x90, 0, new byte[0]);
                    // An unknown file id answers 6A 82 with no data.
                    if (!Files.TryGetValue(hex, out _current)) return new ApduAnswer(0x6A, 0x82, new byte[0]);
                    return new ApduAnswer(0x90, 0, new byte[0]);
                case 0xB0:
                    // Offset is P1 as the high byte and P2 as the low byte; at most Le bytes come
                    // back, fewer near the file's end, so P1 00, P2 DC reads from byte 220.
                    int offset = P1 << 8 | P2;
                    return new ApduAnswer(0x90, 0, _current.Skip(offset).Take(Le).ToArray());
                case 0xCA:
                    return new ApduAnswer(0x90, 0, GetData);
                case 0x84:
                    // Le bytes counting up from ChallengeBase, for example 16 bytes 20 to 2F for a
                    // base of 0x20.
                    return new ApduAnswer(0x90, 0, Enumerable.Range(ChallengeBase, Le).Select(i => (byte)i).ToArray());
                default:
                    return Other(INS, P1, P2, Data);
            }
        }

        /// <summary>
        /// Always reports a card present; the connection members do nothing and the Transmit,
        /// Control and extended variants throw.
        /// </summary>
        public uint GetState(bool waitUntilChange) { return (uint)SCARDREADERSTATE.STATE_PRESENT; }
        public string Connect(SCARDSHAREMODE shareMode, SCARDPROTOCOL protocol, uint connectType) { return Atr; }
        public string Connect(SCARDSHAREMODE shareMode, SCARDPROTOCOL protocol) { return Atr; }
        public void Disconnect(SCARDDISPOSITION disposition) { }
        public void Reconnect(SCARDDISPOSITION disposition) { }
        public IAPDUAnswer Transmit(IAPDUCommand command) { throw new NotSupportedException(); }
        public IAPDUAnswer TransmitExtended(IAPDUCommandExtended command) { throw new NotSupportedException(); }
        public void Control(int nControlCode, byte[] input, out byte[] output) { throw new NotSupportedException(); }
        public IAPDUAnswer RunCommandExtended(byte CLA, byte INS, byte P1, byte P2, short Lc, short Le, byte[] Data) { throw new NotSupportedException(); }
        public void BeginTransaction() { }
        public void EndTransaction(SCARDDISPOSITION disposition) { }
        public string ReaderName { get { return "fake"; } }
        public string Atr { get { return "3B00"; } }
        public SCARDPROTOCOL ActiveProtocol { get { return SCARDPROTOCOL.PROTOCOL_T1; } }
        public event SCardReaderStateChangedDelegate SCardReaderStateChanged { add { } remove { } }
        public void Dispose() { }
    }
}
