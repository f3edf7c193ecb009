using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Ixrora.Shared.Utils.Collections;

namespace Ixrora.Shared.Utils.Extensions
{
    /// <summary>
    /// Битовые операции над числами. Диапазон битов [from, to] включает оба конца,
    /// порядок концов не важен (SetBitRange(7, 4, v) то же, что SetBitRange(4, 7, v)).
    /// </summary>
    public static class BitExtensions
    {
        public static int GetBitRange(this byte value, int from, int to) { return (int)GetBits((ulong)value, from, to); }

        public static int GetBitRange(this int value, int from, int to) { return (int)GetBits((ulong)(uint)value, from, to); }

        public static byte SetBitRange(this byte value, int from, int to, int bits) { return (byte)SetBits(value, from, to, (ulong)bits); }

        public static bool GetBitState(this byte value, int bit) { return (value >> bit & 1) != 0; }

        public static byte SetBitState(this byte value, int bit, bool state)
        {
            return (byte)(state ? value | (1 << bit) : value & ~(1 << bit));
        }

        /// <summary>Длина значения в битах, по целым байтам (0x61 -> 8, 0x5F51 -> 16, 0 -> 0)</summary>
        public static int GetBitLength(this ulong value)
        {
            int bytes = 0;
            for (; value != 0; value >>= 8) bytes++;
            return bytes * 8;
        }

        public static int GetBitLength(this int value) { return GetBitLength((ulong)(uint)value); }

        /// <summary>Байты числа в big-endian, всегда 8 байт</summary>
        public static CByte ToArray(this ulong value)
        {
            byte[] res = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian) Array.Reverse(res);
            return res;
        }

        private static ulong GetBits(ulong value, int from, int to)
        {
            int lo = Math.Min(from, to), hi = Math.Max(from, to);
            return (value >> lo) & Mask(hi - lo + 1);
        }

        private static ulong SetBits(ulong value, int from, int to, ulong bits)
        {
            int lo = Math.Min(from, to), hi = Math.Max(from, to);
            ulong mask = Mask(hi - lo + 1);
            return (value & ~(mask << lo)) | ((bits & mask) << lo);
        }

        private static ulong Mask(int width) { return width >= 64 ? ulong.MaxValue : (1UL << width) - 1; }
    }

    /// <summary>
    /// Преобразования строк и байтовых массивов
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>Число из строки ("7" -> 7)</summary>
        public static int ToInt8(this string value) { return sbyte.Parse(value, CultureInfo.InvariantCulture); }

        /// <summary>Байты в виде шестнадцатеричной строки заглавными буквами без разделителей</summary>
        public static string ToHexString(this IEnumerable<byte> data)
        {
            if (data == null) return null;
            StringBuilder sb = new StringBuilder();
            foreach (byte b in data) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>Байты из шестнадцатеричной строки ("414B" -> 41 4B); пробелы пропускаются</summary>
        public static byte[] FromHexString(this string hex)
        {
            hex = hex.Replace(" ", "");
            if (hex.Length % 2 != 0)
                throw new FormatException("Нечётная длина шестнадцатеричной строки");
            byte[] res = new byte[hex.Length / 2];
            for (int i = 0; i < res.Length; i++)
                res[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return res;
        }

        public static byte[] GetBytes(this string value, Encoding encoding) { return encoding.GetBytes(value); }

        /// <summary>Часть массива: count байт с позиции index</summary>
        public static CByte GetRange(this byte[] data, int index, int count) { return new CByte(data).GetRange(index, count); }
    }
}
