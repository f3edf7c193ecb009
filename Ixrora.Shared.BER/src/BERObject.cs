using System;
using Ixrora.Shared.Utils.Collections;

namespace Ixrora.Shared.BER
{
    /// <summary>
    /// BER TLV объект: тэг, длина и данные
    /// </summary>
    public class BERObject
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public BERObject()
        {
            Tag = new BERTag();
            Data = new CByte();
        }

        /// <summary>
        /// Примитивный объект с тэгом identifier класса type (по умолчанию контекстный, как объекты
        /// защищённого обмена 87, 8E, 97, 99)
        /// </summary>
        public BERObject(int identifier, CByte data, BERTagType type = BERTagType.Context)
        {
            Tag = new BERTag { Type = type, Identifier = identifier };
            Data = data ?? new CByte();
        }

        /// <summary>
        /// Составной объект из дочерних объектов
        /// </summary>
        public BERObject(int identifier, BERTagType type, BERSequence children)
        {
            Tag = new BERTag { Type = type, Identifier = identifier, IsConstructed = true };
            Data = children.Encode();
        }

        /// <summary>
        /// Тэг объекта
        /// </summary>
        public BERTag Tag { get; set; }

        /// <summary>
        /// Данные объекта
        /// </summary>
        public CByte Data { get; set; }

        /// <summary>
        /// Длина данных
        /// </summary>
        public BERLength Length { get { return new BERLength(Data == null ? 0 : Data.Length); } }

        /// <summary>
        /// Объект целиком: тэг, длина, данные
        /// </summary>
        public CByte RawValue { get { return Tag.RawValue + Length.RawValue + Data; } }

        /// <summary>
        /// Дочерние объекты (данные, разобранные как последовательность)
        /// </summary>
        public BERSequence Children { get { return new BERSequence(Data ?? new CByte()); } }

        /// <summary>
        /// Разбор объекта с позиции index; index переходит за объект
        /// </summary>
        public static BERObject Parse(CByte raw_data, ref int index)
        {
            BERObject obj = new BERObject();
            obj.Tag = BERTag.Parse(raw_data, ref index);
            BERLength length = BERLength.Parse(raw_data, ref index);
            if (index + length.Value > raw_data.Length)
                throw new BERException("Неверные данные BER-TLV. Длина данных объекта больше полученных данных.");
            obj.Data = raw_data.GetRange(index, length.Value);
            index += length.Value;
            return obj;
        }
    }
}
