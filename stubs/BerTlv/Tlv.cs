// Stand-in for the BerTlv library (namespace BerTlv): BER-TLV parsing with multi-byte tags,
// short and long definite lengths, and constructed tags parsed into their children.
using System;
using System.Collections.Generic;

namespace BerTlv
{
    public class Tlv
    {
        readonly byte[] tag;

        Tlv(byte[] tag, byte[] value, ICollection<Tlv> children)
        {
            this.tag = tag;
            Value = value;
            Children = children;
        }

        public byte[] Value { get; }

        // The TLVs inside a constructed tag (bit 6 of its first byte); empty for a primitive one.
        public ICollection<Tlv> Children { get; }

        public string HexTag { get { return BitConverter.ToString(tag).Replace("-", ""); } }

        public string HexValue { get { return BitConverter.ToString(Value).Replace("-", ""); } }

        public static ICollection<Tlv> ParseTlv(byte[] data)
        {
            return Parse(data, 0, data.Length);
        }

        static List<Tlv> Parse(byte[] data, int pos, int end)
        {
            var list = new List<Tlv>();
            while (pos < end)
            {
                int start = pos;
                // Tag: low five bits all set means more tag bytes follow while bit 8 is set.
                if ((data[pos++] & 0x1F) == 0x1F)
                    while (Need(pos, end) && (data[pos++] & 0x80) != 0) { }
                var tag = new byte[pos - start];
                Array.Copy(data, start, tag, 0, tag.Length);

                // Length: below 0x80 is the length itself, 0x81..0x84 say how many length bytes follow.
                Need(pos, end);
                int len = data[pos++];
                if (len > 0x80 && len <= 0x84)
                {
                    int n = len & 0x7F;
                    len = 0;
                    for (int i = 0; i < n; i++)
                    {
                        Need(pos, end);
                        len = (len << 8) | data[pos++];
                    }
                }
                else if (len >= 0x80)
                    throw new FormatException("BER-TLV: unsupported length byte " + len.ToString("X2") + " at " + (pos - 1));
                if (len < 0 || len > end - pos)
                    throw new FormatException("BER-TLV: length " + len + " of tag " + BitConverter.ToString(tag) + " runs past the data");

                var value = new byte[len];
                Array.Copy(data, pos, value, 0, len);
                var children = (tag[0] & 0x20) != 0 ? Parse(data, pos, pos + len) : new List<Tlv>();
                list.Add(new Tlv(tag, value, children));
                pos += len;
            }
            return list;
        }

        static bool Need(int pos, int end)
        {
            if (pos >= end) throw new FormatException("BER-TLV: data ends inside a tag or length");
            return true;
        }
    }
}
