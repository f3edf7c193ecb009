// Stand-in part shared by the two card stand-ins, the OMS policy card (stubs/PolicyCard) and the
// security module card (stubs/SecurityModule): the master key both are issued with (keys.txt)
// and the GOST 28147-89 work (Portable.BouncyCastle) behind their mutual authentication and
// secure messaging: the key diversified by the policy card's serial number, the session key
// from both cards' challenges, MAC (CBC-MAC, 8 bytes) and CBC encryption, ISO/IEC 9797-1 padding 2.
using System;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace CardKeys
{
    static class SmCrypto
    {
        /// <summary>Reads the "master HEX" line (32 bytes) of a key file.</summary>
        public static byte[] LoadMaster(string path)
        {
            var line = File.ReadAllLines(path).Select(l => l.Trim()).First(l => l.StartsWith("master "));
            var key = Hex(line.Substring(7).Trim());
            if (key.Length != 32) throw new InvalidDataException("master key: 32 bytes expected");
            return key;
        }

        static Gost28147Engine Engine(byte[] key, bool encrypt)
        {
            var engine = new Gost28147Engine();
            engine.Init(encrypt, new ParametersWithSBox(new KeyParameter(key), Gost28147Engine.GetSBox("E-A")));
            return engine;
        }

        public static byte[] Ecb(byte[] key, byte[] data, bool encrypt)
        {
            var engine = Engine(key, encrypt);
            var res = new byte[data.Length];
            for (int i = 0; i < data.Length; i += 8) engine.ProcessBlock(data, i, res, i);
            return res;
        }

        /// <summary>The card's own key: four blocks of its 4-byte serial and a block number, under the master key.</summary>
        public static byte[] Diversify(byte[] master, byte[] serial4)
        {
            var blocks = Enumerable.Range(0, 4).SelectMany(i => serial4.Concat(new[] { (byte)i, (byte)~i, (byte)i, (byte)~i })).ToArray();
            return Ecb(master, blocks, true);
        }

        /// <summary>Session key: the policy card's and the module's 16-byte challenges under the card key.</summary>
        public static byte[] SessionKey(byte[] cardKey, byte[] rndPolicy, byte[] rndModule)
        {
            return Ecb(cardKey, rndPolicy.Concat(rndModule).ToArray(), true);
        }

        /// <summary>What one side shows the other: the first 6 bytes of the MAC of both challenges.</summary>
        public static byte[] Authenticator(byte[] sessionKey, byte[] first, byte[] second)
        {
            return Mac(sessionKey, first.Concat(second).ToArray()).Take(6).ToArray();
        }

        public static byte[] Pad(byte[] data)
        {
            int len = (data.Length / 8 + 1) * 8;
            var res = new byte[len];
            Array.Copy(data, res, data.Length);
            res[data.Length] = 0x80;
            return res;
        }

        /// <summary>Removes padding 2; null when there is none.</summary>
        public static byte[] Unpad(byte[] data)
        {
            int i = data.Length - 1;
            while (i >= 0 && data[i] == 0) i--;
            return i < 0 || data[i] != 0x80 ? null : data.Take(i).ToArray();
        }

        static byte[] Cbc(byte[] key, byte[] data, bool encrypt)
        {
            var engine = Engine(key, encrypt);
            var res = new byte[data.Length];
            var chain = new byte[8];
            var block = new byte[8];
            for (int i = 0; i < data.Length; i += 8)
            {
                if (encrypt)
                {
                    for (int j = 0; j < 8; j++) block[j] = (byte)(data[i + j] ^ chain[j]);
                    engine.ProcessBlock(block, 0, res, i);
                    Array.Copy(res, i, chain, 0, 8);
                }
                else
                {
                    engine.ProcessBlock(data, i, res, i);
                    for (int j = 0; j < 8; j++) res[i + j] ^= chain[j];
                    Array.Copy(data, i, chain, 0, 8);
                }
            }
            return res;
        }

        public static byte[] Encrypt(byte[] key, byte[] data) { return Cbc(key, Pad(data), true); }

        /// <summary>Decrypts whole blocks; the padding stays (the caller removes it).</summary>
        public static byte[] Decrypt(byte[] key, byte[] data) { return Cbc(key, data, false); }

        public static byte[] Mac(byte[] key, byte[] data)
        {
            var enc = Cbc(key, Pad(data), true);
            return enc.Skip(enc.Length - 8).ToArray();
        }

        public static byte[] Hex(string s)
        {
            var r = new byte[s.Length / 2];
            for (int i = 0; i < r.Length; i++) r[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return r;
        }

        /// <summary>A BER-TLV data object with a short or long length.</summary>
        public static byte[] Tlv(byte tag, byte[] value)
        {
            byte[] len = value.Length < 0x80 ? new[] { (byte)value.Length }
                : value.Length < 0x100 ? new byte[] { 0x81, (byte)value.Length }
                : new byte[] { 0x82, (byte)(value.Length >> 8), (byte)value.Length };
            return new[] { tag }.Concat(len).Concat(value).ToArray();
        }
    }
}
