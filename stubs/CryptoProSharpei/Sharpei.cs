// Stand-in for CryptoPro.Sharpei, the CSP maker's .NET library: the members RutokenCSP_Lib calls.
// Gost3410CryptoServiceProvider opens a software key container of KeyContainers.cs by its name and
// PIN (CspParameters); hashing is GOST R 34.11-94 with the CryptoPro parameters and signing
// GOST R 34.10 through Portable.BouncyCastle.
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto.Digests;

namespace CryptoPro.Sharpei
{
    public class Gost3410CryptoServiceProvider : AsymmetricAlgorithm
    {
        readonly CspParameters parameters;
        readonly KeyContainer container;

        public Gost3410CryptoServiceProvider(CspParameters parameters)
        {
            this.parameters = parameters;
            string pin = "";
            if (parameters.KeyPassword != null)
            {
                IntPtr p = Marshal.SecureStringToGlobalAllocUnicode(parameters.KeyPassword);
                try { pin = Marshal.PtrToStringUni(p); }
                finally { Marshal.ZeroFreeGlobalAllocUnicode(p); }
            }
            container = KeyContainers.Open(parameters.KeyContainerName, pin);
            KeySizeValue = 512;
        }

        public X509Certificate2 ContainerCertificate
        {
            get { return new X509Certificate2(container.Certificate); }
        }

        public CspKeyContainerInfo CspKeyContainerInfo
        {
            get { return new CspKeyContainerInfo(new CspParameters(container.ProviderType, parameters.ProviderName, container.Name)); }
        }

        public byte[] SignData(byte[] buffer, HashAlgorithm halg)
        {
            return SignHash(halg.ComputeHash(buffer));
        }

        public bool VerifyData(byte[] buffer, HashAlgorithm halg, byte[] signature)
        {
            return VerifyHash(halg.ComputeHash(buffer), signature);
        }

        internal byte[] SignHash(byte[] hash)
        {
            if (hash == null || hash.Length != 32)
                throw new CryptographicException("Неправильное значение хэша");
            return container.SignHash(hash);
        }

        internal bool VerifyHash(byte[] hash, byte[] signature)
        {
            return container.VerifyHash(hash, signature);
        }
    }

    /// <summary>GOST R 34.11-94, CryptoPro parameters</summary>
    public class Gost3411CryptoServiceProvider : HashAlgorithm
    {
        Gost3411Digest digest = new Gost3411Digest();

        public Gost3411CryptoServiceProvider()
        {
            HashSizeValue = 256;
        }

        public override void Initialize()
        {
            digest.Reset();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            digest.BlockUpdate(array, ibStart, cbSize);
        }

        protected override byte[] HashFinal()
        {
            byte[] h = new byte[32];
            digest.DoFinal(h, 0);
            return h;
        }
    }

    public class GostSignatureFormatter : AsymmetricSignatureFormatter
    {
        Gost3410CryptoServiceProvider key;

        public GostSignatureFormatter(AsymmetricAlgorithm key)
        {
            SetKey(key);
        }

        public override void SetKey(AsymmetricAlgorithm key)
        {
            this.key = (Gost3410CryptoServiceProvider)key;
        }

        public override void SetHashAlgorithm(string strName)
        {
        }

        public override byte[] CreateSignature(byte[] rgbHash)
        {
            return key.SignHash(rgbHash);
        }
    }

    public class GostSignatureDeformatter : AsymmetricSignatureDeformatter
    {
        Gost3410CryptoServiceProvider key;

        public GostSignatureDeformatter(AsymmetricAlgorithm key)
        {
            SetKey(key);
        }

        public override void SetKey(AsymmetricAlgorithm key)
        {
            this.key = (Gost3410CryptoServiceProvider)key;
        }

        public override void SetHashAlgorithm(string strName)
        {
        }

        public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
        {
            return key.VerifyHash(rgbHash, rgbSignature);
        }
    }
}
