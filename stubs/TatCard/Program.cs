// Stand-in for the Tatarstan resident card: a virtual ISO 7816 card that connects to Debian's
// vsmartcard-vpcd on 127.0.0.1:35965 (reader "Virtual PCD 2 00 00") and answers from a data file
// (ATR, application AID and BER-TLV records; person1.txt unless another file is given):
//   mono TatCard.exe [datafile]
// vpcd's side (connection, messages, APDU parsing): stubs/vpcd/VpcdCard.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Vpcd;

namespace TatCard
{
    class Card : VpcdCard
    {
        public byte[] Aid;
        public Dictionary<(int sfi, int rec), byte[]> Records = new Dictionary<(int, int), byte[]>();
        bool selected;

        public override void Reset() { selected = false; }

        protected override byte[] Command(byte ins, byte p1, byte p2, byte[] data, int le)
        {
            switch (ins)
            {
                case 0xA4: // SELECT by DF name
                    if (p1 != 0x04) return SW(0x6A86);
                    if (!data.SequenceEqual(Aid)) { selected = false; return SW(0x6A82); }
                    selected = true;
                    return SW(0x9000);
                case 0xB2: // READ RECORD P1 = record number, P2 = SFI << 3 | 4
                    if (!selected) return SW(0x6986);
                    if ((p2 & 0x07) != 0x04) return SW(0x6A86);
                    int sfi = p2 >> 3;
                    if (!Records.Keys.Any(k => k.sfi == sfi)) return SW(0x6A82);
                    if (!Records.TryGetValue((sfi, p1), out var rec)) return SW(0x6A83);
                    if (le < 0) return SW(0x6700);
                    // Le 00 (up to 256 bytes) gets the record; another wrong Le gets 6C with the
                    // record's length, which the reader sends again.
                    if (le != rec.Length && le != 256) return SW(0x6C00 | (rec.Length & 0xFF));
                    return SW(0x9000, rec);
                default:
                    return SW(0x6D00);
            }
        }
    }

    // The data file: "atr HEX", "aid HEX", "record SFI NUMBER" followed by TLVs written as
    // TAG "text" (UTF-8), TAG HEX or TAG { TLVs }; '#' starts a comment.
    static class DataFile
    {
        public static Card Load(string path)
        {
            var tokens = Tokenize(File.ReadAllText(path));
            var card = new Card();
            int i = 0;
            while (i < tokens.Count)
            {
                string word = tokens[i++];
                if (word == "atr") card.Atr = Hex(tokens[i++]);
                else if (word == "aid") card.Aid = Hex(tokens[i++]);
                else if (word == "record")
                {
                    int sfi = int.Parse(tokens[i++]), num = int.Parse(tokens[i++]);
                    var rec = new List<byte>();
                    while (i < tokens.Count && tokens[i] != "record" && tokens[i] != "atr" && tokens[i] != "aid")
                        rec.AddRange(Tlv(tokens, ref i));
                    card.Records[(sfi, num)] = rec.ToArray();
                }
                else throw new FormatException(path + ": unexpected '" + word + "'");
            }
            if (card.Atr == null || card.Aid == null) throw new FormatException(path + ": atr and aid are needed");
            return card;
        }

        static byte[] Tlv(List<string> t, ref int i)
        {
            byte[] tag = Hex(t[i++]);
            var value = new List<byte>();
            string v = t[i++];
            if (v == "{")
            {
                while (t[i] != "}") value.AddRange(Tlv(t, ref i));
                i++;
            }
            else if (v.StartsWith("\"")) value.AddRange(Encoding.UTF8.GetBytes(v.Substring(1)));
            else value.AddRange(Hex(v));
            // BER definite length: short form below 128, else 0x81/0x82 and the length bytes.
            int n = value.Count;
            byte[] len = n < 0x80 ? new[] { (byte)n } : n < 0x100 ? new byte[] { 0x81, (byte)n } : new byte[] { 0x82, (byte)(n >> 8), (byte)n };
            return tag.Concat(len).Concat(value).ToArray();
        }

        // Words, "quoted text" (kept with its opening quote), braces; '#' comments to end of line.
        static List<string> Tokenize(string s)
        {
            var list = new List<string>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) i++;
                else if (c == '#') { while (i < s.Length && s[i] != '\n') i++; }
                else if (c == '{' || c == '}') { list.Add(c.ToString()); i++; }
                else if (c == '"')
                {
                    int end = s.IndexOf('"', i + 1);
                    list.Add(s.Substring(i, end - i));
                    i = end + 1;
                }
                else
                {
                    int start = i;
                    while (i < s.Length && !char.IsWhiteSpace(s[i]) && "{}\"#".IndexOf(s[i]) < 0) i++;
                    list.Add(s.Substring(start, i - start));
                }
            }
            return list;
        }

        static byte[] Hex(string h)
        {
            if (h.Length % 2 != 0) throw new FormatException("odd hex: " + h);
            return Enumerable.Range(0, h.Length / 2).Select(k => Convert.ToByte(h.Substring(2 * k, 2), 16)).ToArray();
        }
    }

    static class Program
    {
        const int Port = 35965;

        static void Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "person1.txt");
            var card = DataFile.Load(path);
            Console.WriteLine("TatCard: " + path + ", vpcd 127.0.0.1:" + Port);
            card.Run(Port);
        }
    }
}
