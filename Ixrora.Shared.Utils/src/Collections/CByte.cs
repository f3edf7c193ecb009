using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ixrora.Shared.Utils.Extensions;

namespace Ixrora.Shared.Utils.Collections
{
    /// <summary>
    /// Байтовый буфер. Строка из шестнадцатеричных цифр (чётной длины) становится своими байтами
    /// ("3001" -> 30 01), любая другая строка - своим текстом в кодировке 1251.
    /// </summary>
    public class CByte : IEnumerable<byte>
    {
        private List<byte> _data;

        public CByte() { _data = new List<byte>(); }

        public CByte(IEnumerable<byte> data) { _data = data == null ? new List<byte>() : new List<byte>(data); }

        public int Length { get { return _data.Count; } }

        public byte this[int index]
        {
            get { return _data[index]; }
            set { _data[index] = value; }
        }

        /// <summary>Часть буфера: count байт с позиции start</summary>
        public CByte this[int start, int count]
        {
            get { return GetRange(start, count); }
        }

        public CByte GetRange(int index, int count) { return new CByte(_data.GetRange(index, count)); }

        public void AddRange(IEnumerable<byte> data) { if (data != null) _data.AddRange(data); }

        public void Clear() { _data.Clear(); }

        public byte[] ToArray() { return _data.ToArray(); }

        public List<byte> ToList() { return new List<byte>(_data); }

        /// <summary>Новый буфер с байтами в обратном порядке</summary>
        public CByte Reverse() { return new CByte(Enumerable.Reverse(_data)); }

        /// <summary>Дополняет буфер слева до length байт значением pad (на месте) и возвращает его</summary>
        public CByte PadLeft(int length, byte pad = 0x00)
        {
            if (_data.Count < length) _data.InsertRange(0, Enumerable.Repeat(pad, length - _data.Count));
            return this;
        }

        /// <summary>Дополняет буфер справа до length байт значением pad (на месте) и возвращает его</summary>
        public CByte PadRight(int length, byte pad = 0x00)
        {
            if (_data.Count < length) _data.AddRange(Enumerable.Repeat(pad, length - _data.Count));
            return this;
        }

        public IEnumerator<byte> GetEnumerator() { return _data.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return _data.GetEnumerator(); }

        public override string ToString() { return this.ToHexString(); }

        public override bool Equals(object obj)
        {
            CByte other = obj as CByte;
            return (object)other != null && _data.SequenceEqual(other._data);
        }

        public override int GetHashCode()
        {
            int h = 17;
            foreach (byte b in _data) h = h * 31 + b;
            return h;
        }

        public static bool operator ==(CByte a, CByte b)
        {
            if ((object)a == null || (object)b == null) return (object)a == (object)b;
            return a.Equals(b);
        }

        public static bool operator !=(CByte a, CByte b) { return !(a == b); }

        /// <summary>Сцепление буферов; null считается пустым буфером</summary>
        public static CByte operator +(CByte a, CByte b)
        {
            CByte res = new CByte(a);
            res.AddRange(b);
            return res;
        }

        public static implicit operator CByte(byte[] data) { return data == null ? null : new CByte(data); }

        public static implicit operator byte[](CByte data) { return (object)data == null ? null : data.ToArray(); }

        public static implicit operator CByte(string data)
        {
            if (data == null) return null;
            if (data.Length % 2 == 0 && data.All(Uri.IsHexDigit)) return new CByte(data.FromHexString());
            return new CByte(data.GetBytes(Encoding.GetEncoding(1251)));
        }

        /// <summary>Число в big-endian без старших нулевых байт; 0 даёт пустой буфер</summary>
        public static implicit operator CByte(long value)
        {
            CByte res = new CByte();
            for (; value != 0; value = (long)((ulong)value >> 8)) res._data.Insert(0, (byte)value);
            return res;
        }
    }
}
