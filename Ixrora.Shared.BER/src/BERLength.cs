using System;
using Ixrora.Shared.Utils.Collections;

namespace Ixrora.Shared.BER
{
    /// <summary>
    /// BER длина: короткая форма (до 127) одним байтом, длинная - байт 0x80|N и N байт значения
    /// </summary>
    public class BERLength
    {
        /// <summary>
        /// Конструктор по значению длины
        /// </summary>
        public BERLength(int value)
        {
            if (value < 0)
                throw new BERException("Длина BER объекта не может быть отрицательной");
            CByte raw = (CByte)value;
            RawValue = value < 0x80 ? new CByte(new byte[] { (byte)value }) : new CByte(new byte[] { (byte)(0x80 | raw.Length) }) + raw;
        }

        protected BERLength(CByte raw_data, ref int index)
        {
            if (index >= raw_data.Length)
                throw new BERException("Неверные данные BER-TLV. Ошибка получения длины объекта.");
            int count = (raw_data[index] & 0x80) == 0 ? 1 : 1 + (raw_data[index] & 0x7F);
            if (count > 5 || index + count > raw_data.Length)
                throw new BERException("Неверные данные BER-TLV. Ошибка получения длины объекта.");
            RawValue = raw_data.GetRange(index, count);
            index += count;
        }

        public static BERLength Parse(CByte raw_data, ref int index)
        {
            return new BERLength(raw_data, ref index);
        }

        /// <summary>
        /// Разбор длины с начала данных
        /// </summary>
        public static explicit operator BERLength(CByte data)
        {
            int index = 0;
            return Parse(data, ref index);
        }

        /// <summary>
        /// Значение длины
        /// </summary>
        public int Value
        {
            get
            {
                if (RawValue.Length == 1)
                    return RawValue[0];
                int value = 0;
                for (int i = 1; i < RawValue.Length; i++)
                    value = (value << 8) | RawValue[i];
                return value;
            }
        }

        /// <summary>
        /// Число байт, занятых длиной
        /// </summary>
        public int LengthByteCount { get { return RawValue.Length; } }

        /// <summary>
        /// Сырые данные длины
        /// </summary>
        public CByte RawValue { get; private set; }
    }
}
