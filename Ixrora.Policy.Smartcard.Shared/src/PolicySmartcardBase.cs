using System;

using SmartCard.PCSC;
using SmartCard.ISO7816;

using Ixrora.Shared.Utils.Collections;
using Ixrora.Shared.Utils.Extensions;

using Ixrora.Shared.BER;
using Ixrora.Shared.BER.Converter;

using Ixrora.Policy.Smartcard.Data;
using Ixrora.Policy.Smartcard.Shared;

namespace Ixrora.Policy.Smartcard.Shared
{
    /// <summary>
    /// Базоый класс для работы с картой полиса ОМС
    /// </summary>
    public class PolicySmartcardBase : PolicyDeviceBase, IPolicySmartcardBase
    {
        /// <summary>
        /// Атрибут карты соответсвующий типу карты
        /// </summary>
        public override string AtrTemplate { get { return "FOMSOMS"; } }

        /// <summary>
        /// The FOMS_* application names below are selected as DFs with P1 0x04. The two-byte IDs
        /// are selected as EFs inside the current DF with P1 0x02.
        /// </summary>
        protected static readonly CByte EF_CARDID           = "0003";
        protected static readonly CByte EF_ICCD             = "0002";
        protected static readonly CByte FOMS_ROOT           = "foms_root"; // Root FOMS Application
        protected static readonly CByte FOMS_INS            = "FOMS_INS"; // SMO Application
        protected static readonly CByte FOMS_ID             = "FOMS_ID"; // Owner ID Application
        protected static readonly CByte FOMS_OWNER          = "0201"; // Owner Information
        protected static readonly CByte FOMS_SECR           = "0202"; // SecurityInformation
        protected static readonly CByte FIRST_HIST          = "8010"; // HistoryInformation first record

        /// <summary>
        /// Each READ BINARY requests at most this many bytes. The length goes into a single Le
        /// byte, so it must stay at or below 255.
        /// </summary>
        protected static readonly int MAX_BLOCK_LENGTH      = 220; // размер читаемого блока данных
        /// <summary>
        /// Прототип работы с картой
        /// </summary>
        /// <param name="card"></param>
        public PolicySmartcardBase(ISCard card) : base(card) { }

        /// <summary>
        /// Выбор карты, указанного ID
        /// </summary>
        /// <param name="Id">Ид выбираемого файла</param>
        /// <param name="IsDF">Указание на DF</param>
        /// <param name="GetFCP">Запрос FCP данных (невалидно)</param>
        /// <returns>Описатель FCP файла (невалидно)</returns>
        public BERObject SelectFile(UInt16 Id = 0x02, Boolean IsDF = true, Boolean GetFCP = false)
        {
            // Big-endian split, for example 0x0201 becomes {0x02, 0x01}.
            Byte[] file_id = new Byte[2] 
            {
                (Byte)((Id & 0xFF00) >> 8),
                (Byte)(Id & 0xFF)
            };

            return SelectFile((CByte)file_id, IsDF, GetFCP);
        }

        /// <summary>
        /// Выбор карты, указанного ID
        /// </summary>
        /// <param name="Id">Ид выбираемого файла</param>
        /// <param name="IsDF">Указание на DF</param>
        /// <param name="GetFCP">Запрос FCP данных (невалидно)</param>
        /// <returns>Описатель FCP файла (невалидно)</returns>
        public BERObject SelectFile(CByte Id, Boolean IsDF = true, Boolean GetFCP = false)
        {
            // Under T1 the FCP request carries Le 0. Otherwise -1 is passed, and the T0 branch
            // fetches the data with GET RESPONSE.
            Int16 Le = ((int)_card.ActiveProtocol & (int)SCARDPROTOCOL.PROTOCOL_T1) > 0 ? (Int16)0x00 : (Int16)(-1);
            // P2 0x0C asks for no response data, so without GetFCP only the status word matters.
            IAPDUAnswer ans = RunCommand(0x00, (Byte)ISO7816Parser.INS.SELECT_FILE, (Byte)(IsDF ? 0x04 : 0x02), (Byte)(GetFCP ? 0x00 : 0x0C), (Byte)Id.Length, GetFCP ? Le : (Int16)(-1), (Byte[])Id);

            if( GetFCP )
            {
                int index = 0;
                if ((_card.ActiveProtocol & SCARDPROTOCOL.PROTOCOL_T1) == 0) // T0
                {
                    // Under T0, a reply with SW1 0x61 (response bytes available) is not checked,
                    // and its SW2 is used as the GET RESPONSE length. Any other status besides
                    // 90 00 throws.
                    if (ans.SW1 != 0x61)
                        TESTANS(ans);

                    return BERObject.Parse(GetResponce(ans.SW2), ref index);
                }
                else
                {
                    // Under T1, an empty reply gives null instead of a parse error.
                    if (ans.Data == null || ans.Data.Length <= 0)
                        return null;

                    return BERObject.Parse((CByte)ans.Data, ref index);
                }
            }
            else
            {
                TESTANS(ans);
                return null;
            }
        }

        /// <summary>
        /// Метод чтения двоичного значения EF файла (offset всегда указывается из начала)
        /// </summary>
        /// <param name="offset">Смещение в байтах</param>
        /// <param name="length">Длина данных</param>
        /// <returns>Байтовая последовательность</returns>
        public virtual CByte BinaryRead(Int16 offset, Int16 length)
        {
            // Lengths under 220 take one read. From 220 up, the data is split into 220-byte blocks
            // plus a tail. For offset 0 and length 500, the reads are 220 at 0, 220 at 220 and 60
            // at 440.
            if (length / MAX_BLOCK_LENGTH == 0) // если размер блока меньше максимального
            {
                IAPDUAnswer ans = null;
                // The offset goes big-endian into P1/P2. Lc 0 and a null body make this a pure
                // read.
                TESTANS(ans = RunCommand(0x00, (byte)ISO7816Parser.INS.READ_BINARY, (byte)(offset >> 8), (byte)(offset), 0x00, (byte)length, null));
                return (CByte)ans.Data;
            }
            else
            {
                CByte res = (CByte)0;
                int i = offset;
                for (; i + MAX_BLOCK_LENGTH - offset < length; i += MAX_BLOCK_LENGTH)
                {
                    IAPDUAnswer ans = null;
                    TESTANS(ans = RunCommand(0x00, (byte)ISO7816Parser.INS.READ_BINARY, (byte)(i >> 8), (byte)(i), 0x00, (byte)MAX_BLOCK_LENGTH, null));
                    res += ans.Data;
                }
                if (i < offset + length)
                {
                    IAPDUAnswer ans = null;
                    TESTANS(ans = RunCommand(0x00, (byte)ISO7816Parser.INS.READ_BINARY, (byte)(i >> 8), (byte)(i), 0x00, (byte)(offset + length - i), null));
                    res += ans.Data;
                }

                return res;
            }
        }

        /// <summary>
        /// Возврат объекта с карты
        /// </summary>
        /// <param name="P1">Значение P1</param>
        /// <param name="P2">Значение P2</param>
        public CByte GetData(Byte P1, Byte P2)
        {
            IAPDUAnswer ans = null;
            // GET DATA (INS 0xCA) with Le 2. For 01 B0 the reply is used as the two-byte file ID
            // of the current insurer record.
            TESTANS(ans = RunCommand(0x00, 0xCA, P1, P2, 0x00, 0x02, null));
            return (CByte)ans.Data;
        }

        /// <summary>
        /// Считывание информации о "безопасности"
        /// </summary>
        public SecurityInformation GetSecurityInformation()
        {
            // The application must be selected first, because the EF select with P1 0x02 resolves
            // relative to the current DF.
            SelectApplication(PolicyApplication.ID);
            SelectFile(FOMS_SECR, false);
            
            return new SecurityInformation((CByte)ReadASNObject());            
        }

        /// <summary>
        /// Получение CardId
        /// </summary>
        public override CardID GetCardID()
        {
            SelectApplication(PolicyApplication.Root);
            SelectFile(EF_CARDID, false);

            BERObject obj = ReadObject(CardDataTags.CardID_ROOT, BERTagType.Application);
            if (obj == null)
                return null;

            return BERConverter.DecodeBER<CardID>(obj.RawValue);
        }

        /// <summary>
        /// Получение ICCID
        /// </summary>
        public ICCID GetICCD()
        {
            SelectApplication(PolicyApplication.Root);
            SelectFile(EF_ICCD, false);

            BERObject obj = ReadObject(CardDataTags.ICCID_ROOT, BERTagType.Application);
            if (obj == null)
                return null;

            return BERConverter.DecodeBER<ICCID>(obj.RawValue);
        }

        /// <summary>
        /// Получение информации о владельце
        /// </summary>
        public OwnerInformation GetOwnerInformation()
        {
            SelectApplication(PolicyApplication.ID);
            BERObject obj;
                
            SelectFile(FOMS_OWNER, false);
            obj = ReadObject(CardDataTags.OwnerInfo_ROOT, BERTagType.Application);

            if (obj == null)
                return null;

            return BERConverter.DecodeBER<OwnerInformation>(obj.RawValue);
        }

        /// <summary>
        /// Получение информации о текущей СМО
        /// </summary>
        public SMOInformation GetCurrentSMOInformation()
        {
            SelectApplication(PolicyApplication.INS);
            CByte insFile = GetData(0x01, 0xB0);

            // Only a two-byte reply is used as a file ID. Any other length yields null.
            if ( insFile.Length > 0 && insFile.Length == 2)
            {
                BERObject obj;
                SelectFile(insFile, false);
                obj = ReadObject(CardDataTags.SMO_ROOT, BERTagType.Application);

                if (obj == null)
                    return null;

                return BERConverter.DecodeBER<SMOInformation>(obj.RawValue);
            }

            return null;
        }

        /// <summary>
        /// Выбор приложения
        /// </summary>
        /// <param name="app">Тип приложения</param>
        public virtual void SelectApplication(PolicyApplication app)
        {
            // Root is always reselected first, so the result does not depend on earlier
            // selections. Root itself needs no further step.
            SelectFile(FOMS_ROOT, true);
            switch (app)
            {
                case PolicyApplication.INS:
                    SelectFile(FOMS_INS, true);
                    break;
                case PolicyApplication.ID:
                    SelectFile(FOMS_ID, true);
                    break;

                default: break;
            }
        }
                       
        /// <summary>
        /// Чтение объекта типа файла
        /// </summary>
        protected byte[] ReadASNObject()
        {
            // Assumes a one-byte tag at offset 0 and reads the length byte at offset 1. A zero
            // length gives an empty array.
            int ObjectLength = BinaryRead(1, 1)[0];
            if (ObjectLength == 0)
                return new byte[] { };

            // Short form: total = L + 2. Long form, for example 82 01 2C: the length is 300 and
            // the total is 300 + 2 + 2 = 304 bytes.
            int LengthBytes = (ObjectLength & 0x80) == 0x80 ? ObjectLength & ~0x80 : 0;
            if (LengthBytes > 0)
            {
                ObjectLength = GetFileLength((byte[])BinaryRead(2, (Int16)LengthBytes));
            }
            ObjectLength += LengthBytes + 2;

            return (byte[])BinaryRead(0, (Int16)ObjectLength);
        }

        /// <summary>
        /// Перерасчет значения для длины объекта если он длинный
        /// </summary>
        protected int GetFileLength(byte[] ld)
        {
            // Big-endian, for example {0x01, 0x2C} gives 300. ld must not be empty.
            int v = ld[0];
            for (int i = 1; i < ld.Length; i++)
            {
                v <<= 8;
                v |= ld[i];
            }

            return v;
        }
        
        // чтение и декодирование объекта
        protected virtual BERObject ReadObject(CardDataTags RootId, BERTagType type)
        {
            // A zero first byte is read as an empty file and yields null.
            CByte BERIdentifier = BinaryRead(0, 1);

            if (BERIdentifier[0] == 0) // опередение размера не блокируем работу и позволяем дальше прочитать кусок объекта. Могут быть пустые значения в карте
                return null;

            BERTag tag = (BERTag)BERIdentifier;            

            // Returns null when the identifier or the type differs.
            if (tag.Identifier != (int)RootId || tag.Type != type) // если двоичный файл не соответствует подкласс объекта
                return null;

            // длина объекта - байты перед данными
            CByte BERLengthRaw = BinaryRead(1, 1);
            if (BERLengthRaw[0] == 0) // опередение размера не блокируем работу и позволяем дальше прочитать кусок объекта. Могут быть пустые значения в карте
                return null;
            // длинная форма размера
            if (BERLengthRaw[0].GetBitState(7))
                BERLengthRaw += BinaryRead(2, (short)(BERLengthRaw[0] & 0x7F));

            BERLength length = (BERLength)BERLengthRaw;
            CByte content = null;
            if (length.Value > 0)
                content = BinaryRead((short)(tag.RawValue.Length + length.LengthByteCount), (Int16)length.Value);

            int index = 0;
            // Tag, length and content are joined so the parser sees a complete TLV.
            return BERObject.Parse(tag.RawValue + length.RawValue + content, ref index);
        }
    }
}
