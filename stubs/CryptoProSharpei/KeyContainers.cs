// Stand-in for the key containers of the CryptoPro CSP (the store behind CryptoPro.Sharpei and the
// CAdESCOM COM server): software containers in folders under CryptoProContainers/ beside this
// assembly. Each folder holds "name" (the container name, e.g. \\.\HDIMAGE\ivanov), "pin", "key"
// (GOST R 34.10-2001 or 2012-256 private key) and "cert.cer" (the container's certificate, DER).
// Keys, signatures and certificates through Portable.BouncyCastle; a signature is s || r,
// 32 bytes each, big-endian.
// KeyContainers.Create sets up a container with a self-signed certificate (what csptest/certmgr do).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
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
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CryptoPro.Sharpei
{
    public class KeyContainer
    {
        static readonly SecureRandom Rnd = new SecureRandom();

        public string Name;
        public bool Gost2012;
        public ECPrivateKeyParameters Key;
        public byte[] Certificate;

        /// <summary>75: PROV_GOST_2001_DH, 80: PROV_GOST_2012_256</summary>
        public int ProviderType { get { return Gost2012 ? 80 : 75; } }

        public byte[] SignHash(byte[] hash)
        {
            ECGost3410Signer signer = new ECGost3410Signer();
            signer.Init(true, new ParametersWithRandom(Key, Rnd));
            BigInteger[] rs = signer.GenerateSignature(hash);
            return Fixed(rs[1]).Concat(Fixed(rs[0])).ToArray();
        }

        public bool VerifyHash(byte[] hash, byte[] signature)
        {
            if (signature == null || signature.Length != 64)
                return false;
            ECGost3410Signer v = new ECGost3410Signer();
            v.Init(false, new X509CertificateParser().ReadCertificate(Certificate).GetPublicKey());
            return v.VerifySignature(hash, new BigInteger(1, signature, 32, 32), new BigInteger(1, signature, 0, 32));
        }

        static byte[] Fixed(BigInteger v)
        {
            byte[] b = v.ToByteArrayUnsigned();
            byte[] r = new byte[32];
            Array.Copy(b, 0, r, 32 - b.Length, b.Length);
            return r;
        }
    }

    public static class KeyContainers
    {
        static readonly SecureRandom Rnd = new SecureRandom();

        public static string Root
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(KeyContainers).Assembly.Location), "CryptoProContainers"); }
        }

        static string Folder(string name)
        {
            return Path.Combine(Root, string.Concat(name.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_')));
        }

        /// <summary>Names of all containers</summary>
        public static string[] List()
        {
            if (!Directory.Exists(Root))
                return new string[0];
            return Directory.GetDirectories(Root).Where(d => File.Exists(Path.Combine(d, "name")))
                .Select(d => File.ReadAllText(Path.Combine(d, "name"))).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        /// <summary>Opens a container; the PIN is checked unless pin is null (public part only).</summary>
        public static KeyContainer Open(string name, string pin)
        {
            string dir = Folder(name ?? "");
            if (string.IsNullOrEmpty(name) || !File.Exists(Path.Combine(dir, "name")))
                throw new CryptographicException("Набор ключей не существует (0x80090016)");
            if (pin != null && File.ReadAllText(Path.Combine(dir, "pin")) != pin)
                throw new CryptographicException("Указан неправильный пароль (0x8010006B)");
            string[] k = File.ReadAllLines(Path.Combine(dir, "key"));
            bool gost2012 = k[0] == "2012";
            return new KeyContainer
            {
                Name = name,
                Gost2012 = gost2012,
                Key = new ECPrivateKeyParameters("ECGOST3410", new BigInteger(k[1], 16), ParamSet(gost2012)),
                Certificate = File.ReadAllBytes(Path.Combine(dir, "cert.cer"))
            };
        }

        static DerObjectIdentifier ParamSet(bool gost2012)
        {
            return gost2012 ? RosstandartObjectIdentifiers.id_tc26_gost_3410_12_256_paramSetA : CryptoProObjectIdentifiers.GostR3410x2001CryptoProA;
        }

        /// <summary>New container with a new key pair and a self-signed certificate for subject.</summary>
        public static void Create(string name, string pin, string subject, bool gost2012)
        {
            string dir = Folder(name);
            Directory.CreateDirectory(dir);
            DerObjectIdentifier pset = ParamSet(gost2012);
            ECKeyPairGenerator gen = new ECKeyPairGenerator("ECGOST3410");
            gen.Init(gost2012
                ? new ECKeyGenerationParameters(new ECGost3410Parameters(new ECNamedDomainParameters(pset, ECGost3410NamedCurves.GetByOid(pset)),
                    pset, RosstandartObjectIdentifiers.id_tc26_gost_3411_12_256, null), Rnd)
                : new ECKeyGenerationParameters(pset, Rnd));
            AsymmetricCipherKeyPair kp = gen.GenerateKeyPair();

            X509Name dn = new X509Name(subject);
            X509V3CertificateGenerator cg = new X509V3CertificateGenerator();
            cg.SetSerialNumber(new BigInteger(64, Rnd));
            cg.SetIssuerDN(dn);
            cg.SetSubjectDN(dn);
            cg.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            cg.SetNotAfter(DateTime.UtcNow.AddYears(1));
            cg.SetPublicKey(kp.Public);
            ISignatureFactory sf = gost2012 ? (ISignatureFactory)new Gost2012SignatureFactory(kp.Private)
                : new Asn1SignatureFactory("GOST3411WITHECGOST3410", kp.Private, Rnd);

            File.WriteAllText(Path.Combine(dir, "name"), name);
            File.WriteAllText(Path.Combine(dir, "pin"), pin);
            File.WriteAllLines(Path.Combine(dir, "key"), new[] { gost2012 ? "2012" : "2001", ((ECPrivateKeyParameters)kp.Private).D.ToString(16) });
            File.WriteAllBytes(Path.Combine(dir, "cert.cer"), cg.Generate(sf).GetEncoded());
        }
    }

    /// <summary>GOST R 34.10-2012-256 with GOST R 34.11-2012-256 (not among BouncyCastle 1.9.0's X.509 names)</summary>
    public class Gost2012SignatureFactory : ISignatureFactory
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
