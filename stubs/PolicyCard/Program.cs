// Stand-in for an OMS policy smart card (a device): a virtual card in a vsmartcard-vpcd reader
// of pcscd. It connects to vpcd's socket (127.0.0.1:35963 = "Virtual PCD 00 00") and answers
// the ISO 7816-4 APDUs that 013/010 (PolicySmartcardBase, PolicySmartcard) and 015 (ISO7816Card)
// send: SELECT (DF by name, EF by id), READ BINARY, UPDATE BINARY, GET DATA, PUT DATA, VERIFY,
// GET CHALLENGE. Its files come from a data file (card.txt: one line per DF, EF and data object,
// BER-encoded as 012 decodes them); the card works on a copy of it, so writes stay for the
// card's life. Unknown commands get the status word a card gives (6D00, 6E00, 6A82, ...).
// Usage: mono PolicyCard.exe [port] [seed data file] [working data file]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace PolicyCard
{
    class Card
    {
        readonly string _path;
        byte[] _atr;
        readonly List<string> _dfs = new List<string>();                       // DF names, the first is the root
        readonly Dictionary<string, byte[]> _efs = new Dictionary<string, byte[]>();  // "DF/ID" -> contents
        readonly Dictionary<string, byte[]> _objects = new Dictionary<string, byte[]>(); // "DF/TAG" -> GET DATA value
        byte[] _pin;
        int _tries, _maxTries;
        string _df, _ef;
        bool _pinVerified;

        public Card(string path)
        {
            _path = path;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (f[0])
                {
                    case "atr": _atr = Hex(f[1]); break;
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

        public byte[] Atr { get { return _atr; } }

        public void Reset()
        {
            _df = _dfs[0];
            _ef = null;
            _pinVerified = false;
        }

        void Save()
        {
            var lines = new List<string> { "# OMS policy card stand-in: working copy of its data file",
                "atr " + Hex(_atr), "pin " + Hex(_pin) + " " + _maxTries + " " + _tries };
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

        static byte[] SW(int sw, byte[] data = null)
        {
            data = data ?? new byte[0];
            return data.Concat(new[] { (byte)(sw >> 8), (byte)sw }).ToArray();
        }

        /// <summary>Answers one command APDU (short form, ISO 7816-3 cases 1-4).</summary>
        public byte[] Process(byte[] apdu)
        {
            if (apdu.Length < 4) return SW(0x6700);
            byte cla = apdu[0], ins = apdu[1], p1 = apdu[2], p2 = apdu[3];
            byte[] data = new byte[0];
            int le = -1;
            if (apdu.Length == 5) le = apdu[4] == 0 ? 256 : apdu[4];
            else if (apdu.Length > 5)
            {
                int lc = apdu[4];
                if (lc == 0 || apdu.Length < 5 + lc || apdu.Length > 6 + lc) return SW(0x6700);
                data = apdu.Skip(5).Take(lc).ToArray();
                if (apdu.Length == 6 + lc) le = apdu[5 + lc] == 0 ? 256 : apdu[5 + lc];
            }
            if (cla != 0x00) return SW(0x6E00);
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
                    return SW(0x9000, rnd);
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
            if (!_pinVerified) return SW(0x6982);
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
            if (!_pinVerified) return SW(0x6982);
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
        static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 35963;
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            string seed = args.Length > 1 ? args[1] : Path.Combine(exeDir, "card.txt");
            string work = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "policycard-" + port + ".txt");
            // The card's life: its data starts from the seed file each time the card is "issued".
            File.Copy(seed, work, true);
            var card = new Card(work);
            Console.WriteLine("OMS policy card on vpcd port {0}, data file {1}", port, work);
            while (true)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                    {
                        client.NoDelay = true;
                        Serve(client.Client, card);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("vpcd: " + ex.Message);
                }
                Thread.Sleep(1000); // pcscd is not (yet) listening, or it went away: come back
            }
        }

        /// <summary>vpcd's protocol: each message is a 2-byte big-endian length and its bytes. A
        /// 1-byte message is a control code (0 power off, 1 power on, 2 reset, 4 ATR request);
        /// anything longer is a command APDU, answered with the response APDU.</summary>
        static void Serve(Socket socket, Card card)
        {
            var s = new NetworkStream(socket);
            while (true)
            {
                // vpcd sends the length and the APDU in two writes; a quick ACK keeps Nagle on its
                // side from holding the second one for our delayed ACK (TCP_QUICKACK = 12, Linux).
                int on = 1;
                setsockopt(socket.Handle, 6, 12, ref on, 4);
                var head = ReadExactly(s, 2);
                if (head == null) return;
                var msg = ReadExactly(s, (head[0] << 8) | head[1]);
                if (msg == null) return;
                byte[] answer = null;
                if (msg.Length == 1)
                {
                    if (msg[0] == 4) answer = card.Atr;
                    else card.Reset();
                }
                else
                    answer = card.Process(msg);
                if (answer != null)
                {
                    var frame = new byte[answer.Length + 2];
                    frame[0] = (byte)(answer.Length >> 8);
                    frame[1] = (byte)answer.Length;
                    Array.Copy(answer, 0, frame, 2, answer.Length);
                    s.Write(frame, 0, frame.Length);
                }
            }
        }

        [DllImport("libc", SetLastError = true)]
        static extern int setsockopt(IntPtr socket, int level, int name, ref int value, int length);

        static byte[] ReadExactly(Stream s, int n)
        {
            var buf = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = s.Read(buf, got, n - got);
                if (r <= 0) return null;
                got += r;
            }
            return buf;
        }
    }
}
