// Stand-in for the insurer's security module card (a device) that authorises writes to OMS policy
// cards: a virtual card in a vsmartcard-vpcd reader of pcscd (127.0.0.1:35964 = "Virtual PCD 00 01").
// It answers what PolicyAuthenticationCard and PolicyCryptoHW2 send it: SELECT of the parent
// DF and of its application, MANAGE SECURITY ENVIRONMENT, VERIFY (PIN, tries), key diversification
// by the policy card's serial number (2A 05 0C), GET CHALLENGE, the session key (4A), the check of
// the policy card's answer (82 05 01), and on that session key MAC (2A 03 09), encryption (2A 07 06)
// and decryption (2A 08 06) for secure messaging. Keys and the crypto: SmCrypto.cs, keys.txt.
// Usage: mono SecurityModule.exe [port] [data file module.txt] [key file keys.txt]
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CardKeys;
using Vpcd;

namespace SecurityModule
{
    class Module : VpcdCard
    {
        readonly byte[] _master, _aid, _pin;
        readonly int _maxTries;
        int _tries;
        bool _appSelected, _pinVerified, _authenticated;
        byte _se;
        byte[] _cardKey, _rndModule, _rndPolicy, _sessionKey;

        public Module(string dataPath, string keyPath)
        {
            foreach (var raw in File.ReadAllLines(dataPath))
            {
                var f = raw.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 2 || f[0].StartsWith("#")) continue;
                if (f[0] == "atr") Atr = SmCrypto.Hex(f[1]);
                if (f[0] == "aid") _aid = SmCrypto.Hex(f[1]);
                if (f[0] == "pin") { _pin = SmCrypto.Hex(f[1]); _maxTries = _tries = int.Parse(f[2]); }
            }
            _master = SmCrypto.LoadMaster(keyPath);
        }

        /// <summary>Power off, on or reset: the card forgets its selection, PIN and keys (the PIN tries stay).</summary>
        public override void Reset()
        {
            _appSelected = _pinVerified = _authenticated = false;
            _se = 0;
            _cardKey = _rndModule = _rndPolicy = _sessionKey = null;
        }

        protected override byte[] Command(byte ins, byte p1, byte p2, byte[] data, int le)
        {
            switch (ins)
            {
                case 0xA4: return Select(p1, data);
                case 0x22:
                    if (p1 != 0x03) return SW(0x6A86);
                    if (!_appSelected) return SW(0x6985);
                    if (p2 != 0x01 && p2 != 0x03) return SW(0x6A88);
                    _se = p2;
                    return SW(0x9000);
                case 0x20: return Verify(p1, p2, data);
                case 0x84:
                    if (le < 0) return SW(0x6700);
                    _rndModule = new byte[le];
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(_rndModule);
                    return SW(0x9000, _rndModule);
                case 0x2A: return Pso(p1, p2, data, le);
                case 0x4A: return SessionKey(p1, p2, data);
                case 0x82: return CheckPolicyCard(p1, p2, data);
                default: return SW(0x6D00);
            }
        }

        byte[] Select(byte p1, byte[] data)
        {
            if (p1 == 0x03) { _appSelected = false; return SW(0x9000); }  // parent DF: the root
            if (p1 != 0x04) return SW(0x6A86);
            if (!data.SequenceEqual(_aid)) return SW(0x6A82);
            Reset();
            _appSelected = true;
            return SW(0x9000);
        }

        byte[] Verify(byte p1, byte p2, byte[] data)
        {
            if (p1 != 0x00 || p2 != 0x01) return SW(0x6A86);
            if (!_appSelected) return SW(0x6A88);
            if (_tries == 0) return SW(0x6983);
            if (data.Length == 0) return SW(_pinVerified ? 0x9000 : 0x63C0 | _tries);
            if (data.SequenceEqual(_pin))
            {
                _tries = _maxTries;
                _pinVerified = true;
                return SW(0x9000);
            }
            _tries--;
            _pinVerified = false;
            return SW(_tries == 0 ? 0x6983 : 0x63C0 | _tries);
        }

        byte[] Pso(byte p1, byte p2, byte[] data, int le)
        {
            if (p1 == 0x05)  // the policy card's key from its serial number (sent low byte first)
            {
                if (p2 != 0x0C) return SW(0x6A86);
                if (!_pinVerified) return SW(0x6982);
                if (data.Length != 4) return SW(0x6A80);
                _cardKey = SmCrypto.Diversify(_master, data.Reverse().ToArray());
                return SW(0x9000);
            }
            if (!_authenticated) return SW(0x6985);
            if (data.Length == 0) return SW(0x6700);
            if (p1 == 0x03 && p2 == 0x09) return SW(0x9000, SmCrypto.Mac(_sessionKey, data));
            if (p1 == 0x07 && p2 == 0x06) return SW(0x9000, SmCrypto.Encrypt(_sessionKey, data));
            if (p1 == 0x08 && p2 == 0x06)
                return data.Length % 8 != 0 ? SW(0x6A80) : SW(0x9000, SmCrypto.Decrypt(_sessionKey, data));
            return SW(0x6A86);
        }

        /// <summary>4A: the policy card's challenge in; the session key is made and the module's authenticator goes out.</summary>
        byte[] SessionKey(byte p1, byte p2, byte[] data)
        {
            if (p1 != 0x00 || p2 != 0x01) return SW(0x6A86);
            if (_se != 0x01 || _cardKey == null || _rndModule == null || _rndModule.Length != 16) return SW(0x6985);
            if (data.Length != 16) return SW(0x6A80);
            _rndPolicy = data;
            _authenticated = false;
            _sessionKey = SmCrypto.SessionKey(_cardKey, _rndPolicy, _rndModule);
            return SW(0x9000, SmCrypto.Authenticator(_sessionKey, _rndPolicy, _rndModule));
        }

        /// <summary>82 05 01: the policy card's authenticator; a match opens the session.</summary>
        byte[] CheckPolicyCard(byte p1, byte p2, byte[] data)
        {
            if (p1 != 0x05 || p2 != 0x01) return SW(0x6A86);
            if (_sessionKey == null) return SW(0x6985);
            var expected = SmCrypto.Authenticator(_sessionKey, _rndModule, _rndPolicy);
            _rndModule = null;
            if (!data.SequenceEqual(expected))
            {
                _sessionKey = null;
                return SW(0x6300);
            }
            _authenticated = true;
            return SW(0x9000);
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 35964;
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            var module = new Module(args.Length > 1 ? args[1] : Path.Combine(dir, "module.txt"),
                                    args.Length > 2 ? args[2] : Path.Combine(dir, "keys.txt"));
            Console.WriteLine("Security module card on vpcd port {0}", port);
            module.Run(port);
        }
    }
}
