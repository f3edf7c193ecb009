using System;
using System.Collections.Generic;
using System.Linq;
using Ixrora.Shared.Utils.Collections;

namespace Ixrora.Shared.BER
{
    /// <summary>
    /// BER TLV последовательность объектов
    /// </summary>
    public class BERSequence : List<BERObject>
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public BERSequence()
        {
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="children"></param>
        public BERSequence(params BERObject[] children)
        {
            // An explicit null passed to the params array leaves the sequence empty instead of
            // failing.
            if (children != null)
            {
                this.AddRange(children);
            }
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="raw_data"></param>
        /// <param name="index"></param>
        public BERSequence(CByte raw_data, int index = 0)
        {
            // Parsing stops when fewer than two bytes remain, so a single trailing byte is
            // ignored. Each Parse call must move index past the object it read, or this loop never
            // ends.
            while (index + 1 < raw_data.Length)
            {
                base.Add(BERObject.Parse(raw_data, ref index));
            }
        }

        /// <summary>
        /// Кодирование последовательности в массив байт
        /// </summary>
        /// <returns></returns>
        public CByte Encode()
        {
            var ret_val = (CByte) 0;
            // Objects are written in list order, so the order of the items decides the byte order.
            this.ForEach(c => ret_val += c.RawValue);
            return ret_val;
        }

        /// <summary>
        /// Поиск первого объекта по тэгу
        /// </summary>
        /// <param name="identifier"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public BERObject FindByTagFirst(int identifier, BERTagType type = BERTagType.Application)
        {
            // Both the identifier and the class must match. Returns null when nothing matches,
            // otherwise the earliest match in list order.
            var res = this.Where(t => t.Tag.Identifier == identifier && t.Tag.Type == type);
            return res.Count() > 0 ? res.First() : null;
        }
    }
}
