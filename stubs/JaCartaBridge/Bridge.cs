// Stand-in for JaCarta_Bridge.exe and JaCarta2_Bridge.exe, the token maker's bridge programs that
// Jacarta_Lib.Jacarta_Bridge runs (one source, two programs; JaCarta2_Bridge serves JaCarta-2 tokens).
// Tokens are software tokens in folders beside the program: JaCartaTokens/<kind>/<slot>/ with the
// file "pin", key pairs "<key id>.key" and certificates "<key id>.cer" (DER).
// <kind> is jacarta (jaCarta_bridge_in.txt), etoken (eTok_bridge_in.txt), etokenpro
// (eTokPro_bridge_in.txt) or jacarta2 (JaCarta2_Bridge, jaCarta_bridge_in.txt).
// Commands come in the *_in.txt file, answer lines go to the matching *_out.txt file.
// GOST R 34.10-2001 / 2012-256 keys and signatures through Portable.BouncyCastle; a signature is
// s || r, 32 bytes each, big-endian (the PKCS#11 CKM_GOSTR3410 form).
// Setting up a token (what the maker's token tool does):
//   mono JaCarta_Bridge.exe init <kind> <slot> <pin> <key id> <subject> <2001|2012>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.Rosstandart;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

namespace JaCartaBridgeStandIn
{
    class TokenError : Exception
    {
        public int Code; public string Name; public string Func;
        public TokenError(int code, string name, string func) : base(name) { Code = code; Name = name; Func = func; }
    }

    static class Program
    {
        static readonly SecureRandom Rnd = new SecureRandom();
        static string ExeDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

        static int Main(string[] args)
        {
            if (args.Length == 7 && args[0] == "init")
            {
                string dir = TokenDir(args[1], args[2]);
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "pin"), args[3]);
                NewKey(dir, args[4], args[5], args[6] == "2012", true);
                return 0;
            }

            bool v2 = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location) == "JaCarta2_Bridge";
            string[][] files = v2
                ? new[] { new[] { "jaCarta_bridge_in.txt", "jaCarta_bridge_out.txt", "jacarta2" } }
                : new[] { new[] { "jaCarta_bridge_in.txt", "jaCarta_bridge_out.txt", "jacarta" },
                          new[] { "eTok_bridge_in.txt", "eTok_bridge_out.txt", "etoken" },
                          new[] { "eTokPro_bridge_in.txt", "eTokPro_bridge_out.txt", "etokenpro" } };
            foreach (string[] f in files)
            {
                string inFile = Path.Combine(ExeDir, f[0]);
                if (!File.Exists(inFile))
                    continue;
                string[] cmd = File.ReadAllLines(inFile, Encoding.UTF8);
                List<string> answer = new List<string>();
                try
                {
                    answer = Run(cmd, f[2], v2);
                }
                catch (TokenError e)
                {
                    answer = new List<string> { "Result=" + e.Code, "Error=" + e.Name, "Error func=" + e.Func };
                }
                File.WriteAllLines(Path.Combine(ExeDir, f[1]), answer, new UTF8Encoding(false));
                return 0;
            }
            return 1;
        }

        static string TokenDir(string kind, string slot)
        {
            return Path.Combine(ExeDir, "JaCartaTokens", kind, slot);
        }

        static string Arg(string[] cmd, int i)
        {
            return cmd.Length > i ? cmd[i] : "";
        }

        static List<string> Run(string[] cmd, string kind, bool v2)
        {
            string dir = TokenDir(kind, Arg(cmd, 1));
            if (!Directory.Exists(dir))
                throw new TokenError(0xE0, "CKR_TOKEN_NOT_FOUND", "C_GetSlotList");
            // A wrong PIN here only yields CKR_PIN_INCORRECT. No tries are counted and nothing is
            // stored, so this token never locks. A hardware PKCS#11 token counts failed user-PIN
            // logins and locks the PIN after too many.
            if (File.ReadAllText(Path.Combine(dir, "pin")) != Arg(cmd, 2))
                throw new TokenError(0xA0, "CKR_PIN_INCORRECT", "C_Login");

            List<string> lines = new List<string>();
            string[] certs = Directory.GetFiles(dir, "*.cer").OrderBy(p => p, StringComparer.Ordinal).ToArray();
            switch (Arg(cmd, 0))
            {
                case "getCertList":
                    if (certs.Length == 0)
                        return new List<string> { "Result=0" };
                    lines.Add("[");
                    for (int i = 0; i < certs.Length; i++)
                    {
                        byte[] der = File.ReadAllBytes(certs[i]);
                        X509Certificate c = new X509CertificateParser().ReadCertificate(der);
                        string label = c.SubjectDN.GetValueList(X509Name.CN).Cast<string>().FirstOrDefault() ?? "";
                        string hash = Hex.ToHexString(DigestUtilities.CalculateDigest("SHA1", der)).ToUpperInvariant();
                        lines.Add("{label:\"" + label + "\",hash:\"" + hash + "\",key:\"" + Path.GetFileNameWithoutExtension(certs[i]) +
                            "\",cert_base64:\"" + Convert.ToBase64String(der) + "\"}" + (i < certs.Length - 1 ? "," : ""));
                    }
                    lines.Add("]");
                    return lines;

                case "readTokenCert":
                    if (certs.Length == 0)
                        throw new TokenError(0x82, "CKR_OBJECT_HANDLE_INVALID", "C_FindObjects");
                    lines.Add("Result=0");
                    lines.Add("RawCert64Coded");
                    string b64 = Convert.ToBase64String(File.ReadAllBytes(certs[0]));
                    for (int i = 0; i < b64.Length; i += 64)
                        lines.Add(b64.Substring(i, Math.Min(64, b64.Length - i)));
                    return lines;

                case "signDocumentRaw":
                {
                    byte[] data;
                    try { data = Convert.FromBase64String(Arg(cmd, 3)); }
                    catch (FormatException) { throw new TokenError(0x20, "CKR_DATA_INVALID", "C_Sign"); }
                    bool gost2012 = Arg(cmd, 5) == "true";
                    // JaCarta-2 gets the data and hashes it on the token; the others get the hash.
                    byte[] hash = v2 ? Digest(data, gost2012) : data;
                    if (hash.Length != 32)
                        throw new TokenError(0x21, "CKR_DATA_LEN_RANGE", "C_Sign");
                    ECPrivateKeyParameters key = LoadKey(dir, Arg(cmd, 4));
                    ECGost3410Signer signer = new ECGost3410Signer();
                    signer.Init(true, new ParametersWithRandom(key, Rnd));
                    BigInteger[] rs = signer.GenerateSignature(hash);
                    byte[] sig = BigIntegers(rs[1]).Concat(BigIntegers(rs[0])).ToArray();
                    lines.Add("Result=0");
                    lines.Add("SignedData=" + Convert.ToBase64String(sig));
                    return lines;
                }

                case "generateKeys":
                {
                    string req = NewKey(dir, Arg(cmd, 4), Arg(cmd, 3), Arg(cmd, 5) == "true", false);
                    lines.Add("Result=0");
                    lines.Add("CertQueryFileName");
                    lines.Add(req);
                    return lines;
                }
            }
            throw new TokenError(0x54, "CKR_FUNCTION_NOT_SUPPORTED", Arg(cmd, 0));
        }

        public static byte[] Digest(byte[] data, bool gost2012)
        {
            IDigest d = gost2012 ? (IDigest)new Gost3411_2012_256Digest() : new Gost3411Digest();
            d.BlockUpdate(data, 0, data.Length);
            byte[] h = new byte[d.GetDigestSize()];
            d.DoFinal(h, 0);
            return h;
        }

        static byte[] BigIntegers(BigInteger v)
        {
            byte[] b = v.ToByteArrayUnsigned();
            byte[] r = new byte[32];
            Array.Copy(b, 0, r, 32 - b.Length, b.Length);
            return r;
        }

        static DerObjectIdentifier ParamSet(bool gost2012)
        {
            return gost2012 ? RosstandartObjectIdentifiers.id_tc26_gost_3410_12_256_paramSetA : CryptoProObjectIdentifiers.GostR3410x2001CryptoProA;
        }

        static ECPrivateKeyParameters LoadKey(string dir, string keyId)
        {
            string file = Path.Combine(dir, keyId + ".key");
            if (keyId == "" || !File.Exists(file))
                throw new TokenError(0x60, "CKR_KEY_HANDLE_INVALID", "C_SignInit");
            string[] k = File.ReadAllLines(file);
            return new ECPrivateKeyParameters("ECGOST3410", new BigInteger(k[1], 16), ParamSet(k[0] == "2012"));
        }

        /// <summary>
        /// New key pair under keyId; with selfSigned a certificate is stored beside it, otherwise a
        /// PKCS#10 request is written into the token folder and its path returned.
        /// </summary>
        static string NewKey(string dir, string keyId, string subject, bool gost2012, bool selfSigned)
        {
            DerObjectIdentifier pset = ParamSet(gost2012);
            ECKeyPairGenerator gen = new ECKeyPairGenerator("ECGOST3410");
            gen.Init(gost2012
                ? new ECKeyGenerationParameters(new ECGost3410Parameters(new ECNamedDomainParameters(pset, ECGost3410NamedCurves.GetByOid(pset)),
                    pset, RosstandartObjectIdentifiers.id_tc26_gost_3411_12_256, null), Rnd)
                : new ECKeyGenerationParameters(pset, Rnd));
            AsymmetricCipherKeyPair kp = gen.GenerateKeyPair();
            File.WriteAllLines(Path.Combine(dir, keyId + ".key"),
                new[] { gost2012 ? "2012" : "2001", ((ECPrivateKeyParameters)kp.Private).D.ToString(16) });

            ISignatureFactory sf = gost2012 ? (ISignatureFactory)new Gost2012SignatureFactory(kp.Private)
                : new Asn1SignatureFactory("GOST3411WITHECGOST3410", kp.Private, Rnd);
            X509Name name = new X509Name(subject);
            if (selfSigned)
            {
                X509V3CertificateGenerator cg = new X509V3CertificateGenerator();
                cg.SetSerialNumber(new BigInteger(64, Rnd));
                cg.SetIssuerDN(name);
                cg.SetSubjectDN(name);
                cg.SetNotBefore(DateTime.UtcNow.AddDays(-1));
                cg.SetNotAfter(DateTime.UtcNow.AddYears(1));
                cg.SetPublicKey(kp.Public);
                string cer = Path.Combine(dir, keyId + ".cer");
                File.WriteAllBytes(cer, cg.Generate(sf).GetEncoded());
                return cer;
            }
            Pkcs10CertificationRequest csr = new Pkcs10CertificationRequest(sf, name, kp.Public, null);
            string reqFile = Path.Combine(dir, keyId + ".req");
            File.WriteAllText(reqFile, "-----BEGIN CERTIFICATE REQUEST-----\n" +
                Convert.ToBase64String(csr.GetEncoded(), Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE REQUEST-----\n");
            return reqFile;
        }
    }

    /// <summary>GOST R 34.10-2012-256 with GOST R 34.11-2012-256 for certificates and requests.</summary>
    class Gost2012SignatureFactory : ISignatureFactory
    {
        readonly AsymmetricKeyParameter key;
        public Gost2012SignatureFactory(AsymmetricKeyParameter key) { this.key = key; }
        public object AlgorithmDetails
        {
            get { return new AlgorithmIdentifier(RosstandartObjectIdentifiers.id_tc26_signwithdigest_gost_3410_12_256); }
        }
        public IStreamCalculator CreateCalculator()
        {
            Gost3410DigestSigner s = new Gost3410DigestSigner(new ECGost3410Signer(), new Gost3411_2012_256Digest());
            s.Init(true, key);
            return new DefaultSignatureCalculator(s);
        }
    }
}
