/*
 * Reads and builds BER tag headers kept as raw bytes in RawValue. Parse and the implicit
 * conversion both reach the protected constructor, which takes one leading byte plus any
 * continuation bytes from a CByte buffer and moves the caller's index past them. Type,
 * IsConstructed and Identifier decode fields from those bytes, and their setters write back into
 * them. PackedValue packs the bytes big-endian into a ulong, and BitLength and IsConstructed are
 * computed from it. BERTagType names the values of the two class bits.
 */
using System;
using Ixrora.Shared.Utils.Collections;
using Ixrora.Shared.Utils.Extensions;

namespace Ixrora.Shared.BER
{
    /// <summary>
    /// BER тэг
    /// </summary>
    public class BERTag
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public BERTag()
        {
            // A one-byte tag whose class bits and bit 5 are zero and whose low five bits hold 1,
            // so Type is Universal, IsConstructed is false and Identifier is 1.
            RawValue = new byte[] {1};
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="raw_data"></param>
        /// <param name="index"></param>
        protected BERTag(CByte raw_data, ref int index)
        {
            // byte_indexer counts the tag bytes read so far, starting with the leading byte.
            int byte_indexer = 1;
            // The value 0x1F in the low five bits marks the long form, where the tag number
            // follows in later bytes; any other value is the number itself and the tag is one
            // byte.
            bool has_next_byte = raw_data[index].GetBitRange(0, 4) == (0x1F);
            // For 9F 02, 0x9F has low bits 0x1F, and 0x02 has bit 7 clear, so the loop ends with
            // byte_indexer at 2 and RawValue becomes 9F 02.
            while (has_next_byte && byte_indexer <= 8)
            {
                // The buffer ending while a continuation byte is still expected means a truncated
                // header, so parsing fails instead of reading past the end.
                if (index + byte_indexer >= raw_data.Length)
                {
                    throw new BERException("Неверные данные BER-TLV. Ошибка получение заголовка объекта.");
                }

                // Bit 7 of each subsequent byte says whether another tag byte follows.
                has_next_byte = raw_data[index + byte_indexer].GetBitState(7);
                byte_indexer++;
            }
            RawValue = raw_data.GetRange(index, byte_indexer);
            // The caller's index lands on the first byte after the tag.
            index += byte_indexer;
        }

        /// <summary>
        /// Разбор найденного объекта под типом <see cref="BERTag"/>
        /// </summary>
        /// <param name="data"></param>
        public static implicit operator BERTag(CByte data)
        {
            // The local index starts at the first byte, and only the tag's own bytes are kept; any
            // bytes after the tag in data are ignored.
            int index = 0;
            return BERTag.Parse(data, ref index);
        }

        /// <summary>
        /// Разбор полученных данных
        /// </summary>
        /// <param name="raw_data"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static BERTag Parse(CByte raw_data, ref int index)
        {
            return new BERTag(raw_data, ref index);
        }

        /// <summary>
        /// Тип тэга
        /// </summary>
        public BERTagType Type
        {
            // The class is held in bits 6 and 7 of the first byte, matching the values of
            // BERTagType.
            get { return (BERTagType)RawValue[0].GetBitRange(6, 7); }
            set { RawValue[0] = RawValue[0].SetBitRange(6, 7, (int) value); }
        }

        /// <summary>
        /// Состоит ли тэг из дочерних элементов
        /// </summary>
        public bool IsConstructed
        {
            // The getter shifts PackedValue down by BitLength minus 8 and tests 0x20, while the
            // setter writes bit 5 of the first raw byte.
            get { return (PackedValue >> BitLength - 8 & 0x20) != 0; }
            set { RawValue[0] = RawValue[0].SetBitState(5, value); }
        }

        /// <summary>
        /// Длина тэга в битах
        /// </summary>
        public int BitLength
        {
            get { return PackedValue.GetBitLength(); }
        }

        /// <summary>
        /// Идентификатор тэга
        /// </summary>
        public int Identifier
        {
            get
            {
                // In the long form the number is built from the low seven bits of each byte after
                // the first, most significant group first; for 9F 81 05, byte 0x81 gives 1 and
                // then (1 << 7) | 5 gives 133.
                if (RawValue.Length > 1)
                {
                    int value = 0;
                    for (int i = 1; i < RawValue.Length; i++)
                    {
                        value = (i > 1)
                                    ? ((value << 7) | RawValue[i].GetBitRange(0, 6))
                                    : RawValue[i].GetBitRange(0, 6);
                    }
                    return value;
                }
                if (RawValue.Length == 1)
                {
                    return RawValue[0].GetBitRange(0, 4);
                }
                // An empty RawValue yields -1 here, though PackedValue throws for the same state.
                return -1;
            }
            set
            {
                /* до записи */
                BERTagType tagtype = Type;
                // Type and IsConstructed are read before any change because the long-form branch
                // replaces RawValue with a zeroed array.
                bool isconst = IsConstructed;

                // Numbers up to 30 fit the low five bits of the single leading byte; larger ones
                // need the long form.
                if (value > 30)
                {
                    /* определим, сколько байт нам будет необходимо, исходя из длины в битах минус 5 бит идентификатора + 1 каждый байт с 8м битом содержит признак следующего байта*/
                    int necessary_rlength = value.GetBitLength();
                    if ((value >> (necessary_rlength - 1)) > 0)
                    {
                        /* необходимо добавить ещё один байт */
                        necessary_rlength += 8;
                    }
                    // The array holds the leading byte plus necessary_rlength / 8 bytes for the
                    // seven-bit groups of the number.
                    var tmp_vl = (CByte) new byte[1 + (necessary_rlength/8)];
                    int low_bit = 0;
                    // Groups are filled from the last byte back to index 1, lowest seven bits
                    // first, and every byte except the last gets bit 7 set to mark that another
                    // byte follows.
                    for (int i = tmp_vl.Length - 1; i > 0; i--)
                    {
                        tmp_vl[i] = (byte) value.GetBitRange(low_bit, low_bit + 6);
                        low_bit += 7;
                        if (i < tmp_vl.Length - 1)
                        {
                            tmp_vl[i] = tmp_vl[i].SetBitState(7, true);
                        }
                    }
                    // This write covers bits 0 to 5, so bit 5 is cleared here and must be restored
                    // by the IsConstructed assignment that follows.
                    tmp_vl[0] = tmp_vl[0].SetBitRange(0, 5, 0x1f);
                    RawValue = tmp_vl;
                    IsConstructed = isconst;
                    Type = tagtype;
                }
                else
                {
                    // Only the low five bits of the first byte are overwritten; the class bits and
                    // bit 5 are rewritten from the saved values next.
                    RawValue[0] = RawValue[0].SetBitRange(0, 4, value);

                    IsConstructed = isconst;
                    Type = tagtype;
                }

            }
        }

        /// <summary>
        /// Необработанное значение
        /// </summary>
        public ulong PackedValue
        {
            get
            {
                switch (RawValue.Length)
                {
                    case 8:
                        return ((ulong) RawValue[0] << 56) | ((ulong) RawValue[1] << 48) | ((ulong) RawValue[2] << 40) | ((ulong) RawValue[3] << 32) |
                               ((ulong) RawValue[4] << 24) | ((ulong) RawValue[5] << 16) | ((ulong) RawValue[6] << 8) | RawValue[7];
                    case 7:
                        return
                            ((ulong) RawValue[0] << 48) | ((ulong) RawValue[1] << 40) | ((ulong) RawValue[2] << 32) | ((ulong) RawValue[3] << 24) |
                            ((ulong) RawValue[4] << 16) | ((ulong) RawValue[5] << 8) | RawValue[6];
                    case 6:
                        return
                            ((ulong) RawValue[0] << 40) | ((ulong) RawValue[1] << 32) | ((ulong) RawValue[2] << 24) | ((ulong) RawValue[3] << 16) |
                            ((ulong) RawValue[4] << 8) | RawValue[5];
                    case 5:
                        return
                            ((ulong) RawValue[0] << 32) | ((ulong) RawValue[1] << 24) | ((ulong) RawValue[2] << 16) | ((ulong) RawValue[3] << 8) |
                            RawValue[4];
                    case 4:
                        // Casting through uint keeps the result positive, because RawValue[0] <<
                        // 24 is computed as an int and is negative when the top bit of that byte
                        // is set.
                        return (ulong) (uint) ((RawValue[0] << 24) | (RawValue[1] << 16) | (RawValue[2] << 8) | (RawValue[3]));
                    case 3:
                        return (ulong) ((RawValue[0] << 16) | (RawValue[1] << 8) | (RawValue[2]));
                    // The bytes are combined big-endian. For example, 9F 02 gives 0x9F02.
                    case 2:
                        return (ulong) ((RawValue[0] << 8) | (RawValue[1]));
                    case 1:
                        return (ulong) (RawValue[0]);
                        /* не может быть меньше 1 байта */
                    default:
                        // RawValue must hold from 1 to 8 bytes; an empty array or a longer one
                        // ends here.
                        throw new BERException("Не установлены сырые данные BER заголовка");
                }
            }
        }

        /// <summary>
        /// Сырые данные тэга
        /// </summary>
        public CByte RawValue { get; set; }
    }

    /// <summary>
    /// Тип тэга
    /// </summary>
    public enum BERTagType
    {
        /// <summary>
        /// Стандартный
        /// </summary>
        Universal = 0x0,
        /// <summary>
        /// Для приложений
        /// </summary>
        Application = 0x1,
        /// <summary>
        /// Контекстный
        /// </summary>
        Context = 0x2,
        /// <summary>
        /// Закрытый
        /// </summary>
        Private = 0x3
    }
}
