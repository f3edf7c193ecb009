// Stand-in for an OMS policy smart card (a device): a virtual card in a vsmartcard-vpcd reader
// of pcscd. It connects to vpcd's socket (127.0.0.1:35963 = "Virtual PCD 00 00") and answers
// the ISO 7816-4 APDUs that PolicySmartcardBase, PolicySmartcard and ISO7816Card
// send: SELECT (DF by name, EF by id), READ BINARY, UPDATE BINARY, GET DATA, PUT DATA, VERIFY,
// GET CHALLENGE. Its files come from a data file (card.txt: one line per DF, EF and data object,
// BER-encoded as Ixrora.Policy.Smartcard.Data decodes them); the card works on a copy of it, so writes stay for the
// card's life. Unknown commands get the status word a card gives (6D00, 6E00, 6A82, ...).
// With the security module card (stubs/SecurityModule, keys from its keys.txt and SmCrypto.cs) it
// does mutual authentication (82 00 00) and then secure messaging (CLA 0C); insurer records
// (FOMS_INS) are written only through secure messaging after VERIFY.
// Usage: mono PolicyCard.exe [port] [seed data file] [working data file] [key file]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CardKeys;
using Vpcd;

namespace PolicyCard
{
    class Card : VpcdCard
    {
        readonly string _path;
        readonly List<string> _dfs = new List<string>();                       // DF names, the first is the root
        readonly Dictionary<string, byte[]> _efs = new Dictionary<string, byte[]>();  // "DF/ID" -> contents
        readonly Dictionary<string, byte[]> _objects = new Dictionary<string, byte[]>(); // "DF/TAG" -> GET DATA value
        byte[] _pin;
        int _tries, _maxTries;
        string _df, _ef;
        bool _pinVerified;
        readonly byte[] _master;
        byte[] _challenge, _sessionKey;
        ulong _ssc;
        bool _viaSM;

        public Card(string path, string keyPath)
        {
            _path = path;
            _master = SmCrypto.LoadMaster(keyPath);
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (f[0])
                {
                    case "atr": Atr = Hex(f[1]); break;
                    case "pin": _pin = Hex(f[1]); _maxTries = int.Parse(f[2]); _tries = int.Parse(f[3]); break;
                    case "df": _dfs.Add(f[1]); break;
                    // ef DF/ID SIZE HEX: a transparent EF of SIZE bytes, the rest filled with 00.
                    case "ef":
                        var body = new byte[int.Parse(f[2])];
                        var data = f.Length > 3 ? Hex(f[3]) : new byte[0];
                        Array.Copy(data, body, data.Length);
                        _efs[f[1].ToUpperInvariant()] = body;
                        break;
                    case "data": _objects[f[1].ToUpperInvariant()] = Hex(f[2]); break;
                }
            }
            Reset();
        }

        public override void Reset()
        {
            _df = _dfs[0];
            _ef = null;
            _pinVerified = false;
            _challenge = _sessionKey = null;
        }

        void Save()
        {
            var lines = new List<string> { "# OMS policy card stand-in: working copy of its data file",
                "atr " + Hex(Atr), "pin " + Hex(_pin) + " " + _maxTries + " " + _tries };
            lines.AddRange(_dfs.Select(d => "df " + d));
            foreach (var e in _efs)
            {
                int used = e.Value.Length;
                while (used > 0 && e.Value[used - 1] == 0) used--;
                lines.Add("ef " + e.Key + " " + e.Value.Length + " " + Hex(e.Value.Take(used).ToArray()));
            }
            lines.AddRange(_objects.Select(o => "data " + o.Key + " " + Hex(o.Value)));
            File.WriteAllLines(_path + ".tmp", lines);
            File.Copy(_path + ".tmp", _path, true);
            File.Delete(_path + ".tmp");
        }

        protected override byte[] OtherClass(byte cla, byte ins, byte p1, byte p2, byte[] data, int le)
        {
            if (cla == 0x0C) return Secure(ins, p1, p2, data);
            return base.OtherClass(cla, ins, p1, p2, data, le);
        }

        protected override byte[] Command(byte ins, byte p1, byte p2, byte[] data, int le)
        {
            switch (ins)
            {
                case 0xA4: return Select(p1, data);
                case 0xB0: return ReadBinary(p1, p2, le);
                case 0xD6: return UpdateBinary(p1, p2, data);
                case 0xCA: return GetData(p1, p2, le);
                case 0xDA: return PutData(p1, p2, data);
                case 0x20: return Verify(p2, data);
                case 0x84:
                    if (le < 0) return SW(0x6700);
                    var rnd = new byte[le];
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(rnd);
                    _challenge = rnd;
                    return SW(0x9000, rnd);
                case 0x82: return MutualAuthenticate(p1, p2, data);
                default: return SW(0x6D00);
            }
        }

        byte[] Select(byte p1, byte[] id)
        {
            if (id.Length == 0) return SW(0x6700);
            if (p1 == 0x04)
            {
                var name = new string(id.Select(b => (char)b).ToArray());
                var df = _dfs.FirstOrDefault(d => d == name);
                if (df == null) return SW(0x6A82);
                _df = df;
                _ef = null;
                return SW(0x9000);
            }
            if (p1 != 0x00 && p1 != 0x02) return SW(0x6A86);
            if (id.Length != 2) return SW(0x6700);
            if (id[0] == 0x3F && id[1] == 0x00 && p1 == 0x00) { Reset(); return SW(0x9000); }
            var key = _df.ToUpperInvariant() + "/" + Hex(id);
            if (!_efs.ContainsKey(key)) return SW(0x6A82);
            _ef = key;
            return SW(0x9000);
        }

        byte[] ReadBinary(byte p1, byte p2, int le)
        {
            if ((p1 & 0x80) != 0) return SW(0x6981);    // short EF identifiers are not used here
            if (_ef == null) return SW(0x6986);
            if (le < 0) return SW(0x6700);
            var body = _efs[_ef];
            int offset = (p1 << 8) | p2;
            if (offset > body.Length) return SW(0x6B00);
            int n = Math.Min(le, body.Length - offset);
            var part = body.Skip(offset).Take(n).ToArray();
            return SW(n < le ? 0x6282 : 0x9000, part);
        }

        byte[] UpdateBinary(byte p1, byte p2, byte[] data)
        {
            if ((p1 & 0x80) != 0) return SW(0x6981);
            if (_ef == null) return SW(0x6986);
            if (data.Length == 0) return SW(0x6700);
            if (!_pinVerified || (_df == "FOMS_INS" && !_viaSM)) return SW(0x6982);
            var body = _efs[_ef];
            int offset = (p1 << 8) | p2;
            if (offset + data.Length > body.Length) return SW(0x6B00);
            Array.Copy(data, 0, body, offset, data.Length);
            Save();
            return SW(0x9000);
        }

        string ObjectKey(byte p1, byte p2)
        {
            return _df.ToUpperInvariant() + "/" + Hex(new[] { p1, p2 });
        }

        byte[] GetData(byte p1, byte p2, int le)
        {
            byte[] value;
            if (!_objects.TryGetValue(ObjectKey(p1, p2), out value)) return SW(0x6A88);
            if (le < 0) return SW(0x6700);
            if (le < value.Length) return SW(0x6C00 | value.Length);
            return SW(0x9000, value);
        }

        byte[] PutData(byte p1, byte p2, byte[] data)
        {
            if (data.Length == 0) return SW(0x6700);
            if (!_objects.ContainsKey(ObjectKey(p1, p2))) return SW(0x6A88);
            if (!_pinVerified || (_df == "FOMS_INS" && !_viaSM)) return SW(0x6982);
            _objects[ObjectKey(p1, p2)] = data;
            Save();
            return SW(0x9000);
        }

        /// <summary>VERIFY: the PIN reference is P2 1 (0 is taken too); an empty body asks for the tries left.</summary>
        byte[] Verify(byte p2, byte[] data)
        {
            if (p2 > 0x01) return SW(0x6A88);
            if (_tries == 0) return SW(0x6983);
            if (data.Length == 0) return SW(_pinVerified ? 0x9000 : 0x63C0 | _tries);
            if (data.SequenceEqual(_pin))
            {
                _tries = _maxTries;
                _pinVerified = true;
                Save();
                return SW(0x9000);
            }
            _tries--;
            _pinVerified = false;
            Save();
            return SW(_tries == 0 ? 0x6983 : 0x63C0 | _tries);
        }

        /// <summary>82 00 00: the module's challenge and authenticator in; with the session key both
        /// make from the card key (the master key diversified by the serial) the card answers its own.</summary>
        byte[] MutualAuthenticate(byte p1, byte p2, byte[] data)
        {
            if (p1 != 0x00 || p2 != 0x00) return SW(0x6A86);
            if (data.Length != 22) return SW(0x6700);
            var rndPolicy = _challenge;
            _challenge = _sessionKey = null;
            if (rndPolicy == null || rndPolicy.Length != 16) return SW(0x6985);
            // The serial number: tag 51 inside the CardID object (61) of foms_root/0003.
            var id = _efs["FOMS_ROOT/0003"];
            int i = 2;
            while (id[i] != 0x51) i += 2 + id[i + 1];
            var cardKey = SmCrypto.Diversify(_master, id.Skip(i + 2).Take(4).ToArray());
            var rndModule = data.Take(16).ToArray();
            var key = SmCrypto.SessionKey(cardKey, rndPolicy, rndModule);
            if (!data.Skip(16).SequenceEqual(SmCrypto.Authenticator(key, rndPolicy, rndModule))) return SW(0x6300);
            _sessionKey = key;
            _ssc = 0;
            return SW(0x9000, SmCrypto.Authenticator(key, rndModule, rndPolicy));
        }

        /// <summary>Secure messaging (ISO 7816-4): DO87 (01 + data encrypted on the session key),
        /// DO97 (Le), DO8E (MAC over the counter, the padded header, DO87 and DO97). The command runs
        /// as a plain one; the answer is DO87 (data), DO99 (status) and DO8E. A wrong MAC ends the session.</summary>
        byte[] Secure(byte ins, byte p1, byte p2, byte[] data)
        {
            if (_sessionKey == null) return SW(0x6882);
            byte[] do87 = null, do97 = null, do8e = null, signed = new byte[0];
            for (int i = 0; i < data.Length;)
            {
                byte tag = data[i];
                int len = data[i + 1], hl = 2;
                if (len == 0x81) { len = data[i + 2]; hl = 3; }
                else if (len == 0x82) { len = (data[i + 2] << 8) | data[i + 3]; hl = 4; }
                if (i + hl + len > data.Length) { _sessionKey = null; return SW(0x6987); }
                var value = data.Skip(i + hl).Take(len).ToArray();
                if (tag == 0x87) do87 = value;
                else if (tag == 0x97) do97 = value;
                else if (tag == 0x8E) do8e = value;
                if (tag != 0x8E) signed = signed.Concat(data.Skip(i).Take(hl + len)).ToArray();
                i += hl + len;
            }
            _ssc++;
            var header = new byte[] { 0x0C, ins, p1, p2, 0x80, 0, 0, 0 };
            var mac = SmCrypto.Mac(_sessionKey, Counter().Concat(header).Concat(signed).ToArray());
            byte[] plain = new byte[0];
            if (do87 != null && do87.Length > 1 && do87[0] == 0x01 && (do87.Length - 1) % 8 == 0)
                plain = SmCrypto.Unpad(SmCrypto.Decrypt(_sessionKey, do87.Skip(1).ToArray()));
            if (do8e == null || do8e.Length < 4 || !mac.Take(do8e.Length).SequenceEqual(do8e) || plain == null
                || (do87 != null && plain.Length == 0))
            {
                _sessionKey = null;
                return SW(do8e == null ? 0x6987 : 0x6988);
            }
            var apdu = new byte[] { 0x00, ins, p1, p2 }.ToList();
            if (plain.Length > 0) { apdu.Add((byte)plain.Length); apdu.AddRange(plain); }
            if (do97 != null) apdu.Add(do97.Length == 0 ? (byte)0 : do97[do97.Length - 1]);
            byte[] answer;
            _viaSM = true;
            try { answer = Process(apdu.ToArray()); }
            finally { _viaSM = false; }
            _ssc++;
            var resp = new byte[0];
            if (answer.Length > 2)
                resp = SmCrypto.Tlv(0x87, new byte[] { 0x01 }.Concat(SmCrypto.Encrypt(_sessionKey, answer.Take(answer.Length - 2).ToArray())).ToArray());
            resp = resp.Concat(SmCrypto.Tlv(0x99, answer.Skip(answer.Length - 2).ToArray())).ToArray();
            resp = resp.Concat(SmCrypto.Tlv(0x8E, SmCrypto.Mac(_sessionKey, Counter().Concat(resp).ToArray()))).ToArray();
            return SW(0x9000, resp);
        }

        byte[] Counter()
        {
            return Enumerable.Range(0, 8).Select(i => (byte)(_ssc >> (56 - 8 * i))).ToArray();
        }

        public static byte[] Hex(string s)
        {
            var r = new byte[s.Length / 2];
            for (int i = 0; i < r.Length; i++) r[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return r;
        }

        public static string Hex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "");
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 35963;
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            string seed = args.Length > 1 ? args[1] : Path.Combine(exeDir, "card.txt");
            string work = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "policycard-" + port + ".txt");
            // The card's life: its data starts from the seed file each time the card is "issued".
            File.Copy(seed, work, true);
            var card = new Card(work, args.Length > 3 ? args[3] : Path.Combine(exeDir, "keys.txt"));
            Console.WriteLine("OMS policy card on vpcd port {0}, data file {1}", port, work);
            card.Run(port);
        }
    }
}
