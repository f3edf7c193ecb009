/*
 * Drives a smart card over ISO 7816 APDUs: file selection, PIN presentation, key diversification,
 * internal and external authentication, and session key generation, each as one command checked
 * against its expected status word. Most commands go through RunCommand and TESTANS from the base
 * class, which wrap the shared _card. Reading the card ID needs an order of calls: GetCardID first
 * selects the EF, and then ReadObject pulls one BER object out of it with BinaryRead. BinaryRead
 * splits long reads into SM_BLK-sized READ BINARY commands.
 */
using Ixrora.Policy.Smartcard.Data;
using Ixrora.Shared.BER;
using Ixrora.Shared.BER.Converter;
using Ixrora.Shared.Utils.Collections;
using System.Linq;
using System.Text;
using Ixrora.Shared.Utils.Extensions;
using SmartCard.PCSC;
using SmartCard.ISO7816;
using Ixrora.Policy.Smartcard.Shared;

namespace Ixrora.Policy.Smartcard.Crypto
{
    public class PolicyAuthenticationCard : PolicyDeviceBase
    {
        public PolicyAuthenticationCard(ISCard card) : base(card) { }

        /// <summary>
        /// File identifier of the EF that GetCardID selects before reading the BER-encoded card ID.
        /// </summary>
        internal static readonly CByte EF_CARDID = "3001";

        /// <summary>
        /// Largest number of bytes BinaryRead asks for in one READ BINARY; longer reads are split
        /// into chunks of this size.
        /// </summary>
        internal const int SM_BLK = 0xDC; // 220 if SM command;

        /// <summary>
        /// Splits the identifier into two bytes, high byte first, so 0x3001 becomes {0x30, 0x01}.
        /// </summary>
        public void SelectFile(ushort Id, bool IsDF = false)
        {
            byte[] data = new byte[2] {
                (byte)(Id >> 8),
                (byte)(Id & 0xFF)
            };
            SelectFile(data, false);
        }

        public void SelectFile(byte[] Id, bool IsDFByAID = false)
        {
            // P1 is 4 (select by name/AID) when IsDFByAID is set and 0 otherwise; P2 is 12 (0x0C).
            IAPDUAnswer ans = RunCommand(0x00, (byte)ISO7816Parser.INS.SELECT_FILE, (byte)(IsDFByAID ? 4 : 0), 12, (byte)Id.Length, -1, Id);
            TESTANS(ans, 0x90, 0x00);
        }

        public void SelectParentDF()
        {
            var ans = _card.RunCommand(0x00, (byte)ISO7816Parser.INS.SELECT_FILE, 0x03, 0x0C, 0x00, -1, new byte[0]);
            TESTANS(ans, 0x90, 0x00);
        }

        public void SelectSE(byte SEID)
        {
            // The SEID goes into P2, and the command carries no data field.
            var ans = _card.RunCommand(0x00, 0x22, 0x03, SEID, 0x00, -1, null);
            TESTANS(ans, 0x90, 0x00);
        }

        public override CardID GetCardID()
        {
            SelectFile((byte[])EF_CARDID, false);
            BERObject berID = ReadObject(CardDataTags.CardID_ROOT, BERTagType.Application);
            if (berID == null)
                return null;
            // Only the value bytes of the matched application-class object are decoded into
            // CardID.
            return BERConverter.DecodeBER<CardID>(berID.RawValue);
        }

        public void VerifyPIN(string pin)
        {
            // The PIN is encoded with code page 1251, one byte per character.
            CByte pinBytes = (CByte)pin.GetBytes(Encoding.GetEncoding(1251));
            // Дополнение до 8
            if (pinBytes.Length < 8) pinBytes.PadRight(8);

            IAPDUAnswer ans = RunCommand(0x00, (byte)ISO7816Parser.INS.VERIFY, 0, 1, (byte)pinBytes.Length, -1, pinBytes);
            if (!TESTANSBOOL(ans, 0x90, 0x00))
            {
                var sw1 = ans.SW1;
                // Status words starting with 0x63 or 0x69 are reported as an invalid PIN with both
                // status bytes; any other non-9000 answer becomes a generic hardware error.
                if (sw1 == 0x63 || sw1 == 0x69)
                    throw new InvalidPINException("карты модуля безопасности", ans.SW1, ans.SW2);
                throw new PolicyCryptoHWException(string.Format("Ошибка презентации пин-кода. Ответ карты 0x{0:X2}{1:X2}", sw1, ans.SW2));
            }
        }

        public void DiversifyKey(int key_num, CByte SerialNumber)
        {
            // P2 carries the key number with bit 7 set, so key 3 is sent as 0x83.
            IAPDUAnswer ans = RunCommand(0x00, 0x48, 0x00, ((byte)(0x80 | key_num)), (byte)SerialNumber.Length, -1, SerialNumber);
            TESTANS(ans, 0x90, 0x00);
        }

        public CByte DiversifyKey(CByte SerialNumber, bool ReturnDivKey = false) {
            // The serial number is sent in reversed byte order.
            SerialNumber = SerialNumber.Reverse();
            IAPDUAnswer ans = null;
            // With ReturnDivKey, P2 is 4 and 32 bytes are expected back; otherwise P2 is 0x0C and
            // no response data is requested.
            TESTANS(ans = _card.RunCommand(0x00, 0x2A, 5, (byte)(ReturnDivKey ? 4 : 0xC), (byte)SerialNumber.Length, (short)(ReturnDivKey ? 32 : -1), SerialNumber), 0x90, 0x00);
            if (ReturnDivKey)
                return (CByte)ans.Data;
            return 0;
        }

        public byte[] InternalAuthenticate(int key_num, byte[] challenge)
        {
            var ans = RunCommand(0x00, 0x88, 0x00, ((byte)(0x80 | key_num)), (byte)challenge.Length, -1, challenge);

            // 61 06 means six response bytes are waiting, and they are fetched by GetResponce.
            TESTANS(ans, 0x61, 0x06);

            return GetResponce(0x06);
        }

        public byte[] InternalAuthenticate(byte[] challenge)
        {
            IAPDUAnswer ans = null;
            // Uses key reference 1 and asks for six bytes directly (Le = 6), so success is 90 00
            // and not 61 xx.
            TESTANS(ans = RunCommand(0x00, 0x88, 0x00, 0x01, (byte)challenge.Length, 6, challenge), 0x90, 0x00);

            return ans.Data;
        }

        public void ExternalAuthenticate(CByte Cryptogram)
        {
            var ans = RunCommand(0x00, 0x82, 0x01, 0x00, (byte)Cryptogram.Length, -1, Cryptogram);
            TESTANS(ans, 0x90, 0x00);
        }

        public void ExternalAuthenticateACARD(CByte Cryptogram)
        {
            var ans = RunCommand(0x00, 0x82, 0x05, 0x01, (byte)Cryptogram.Length, -1, Cryptogram);
            TESTANS(ans, 0x90, 0x00);
        }

        public CByte GenSessionKey(CByte random, int key_num)
        {
            // Sent with class byte 0x80; the six-byte result is announced by 61 06 and fetched
            // with GetResponce.
            var ans = RunCommand(0x00 | 0x80, 0x4A, 0x00, ((byte)(0x80 | key_num)), (byte)random.Length, 6, random);

            TESTANS(ans, 0x61, 0x06);

            return GetResponce(ans.SW2);
        }

        public CByte GenSessionKey(CByte random)
        {
            IAPDUAnswer ans = null;
            TESTANS(ans = _card.RunCommand(0x00, 0x4A, 0x00, 0x01, (byte)random.Length, 6, random), 0x90, 0x00);

            return (CByte)ans.Data;
        }
        
        public override string AtrTemplate
        {
            get { return "ACARD"; }
        }

        #region Parsing responses

        /// <summary>
        /// Reads the tag byte at offset 0 and the first length byte at offset 1. A zero byte or a
        /// tag that does not match RootId and type yields null. In long form (bit 7 set), the low
        /// seven bits give how many more length bytes follow from offset 2, so 0x82 reads two
        /// bytes. Content starts right after the tag and length bytes. The parts are joined again
        /// and parsed as one object.
        /// </summary>
        internal BERObject ReadObject(CardDataTags RootId, BERTagType type)
        {
            CByte identifier = BinaryRead(0x00, 1);
            if (identifier[0] == 0)
                return null;
            BERTag tag = (BERTag)identifier;

            // Null is returned when the identifier or the tag type differs from the expected ones.
            if (tag.Identifier != (int)RootId || tag.Type != type)
                return null;

            CByte lengthPart = BinaryRead(0x01, 1);
            if (lengthPart[0] == 0)
                return null;

            if (lengthPart[0].GetBitState(7))
                lengthPart += BinaryRead(0x02, (short)(lengthPart[0] & 0x7F));

            BERLength length = (BERLength)lengthPart;

            CByte content = null;
            if (length.Value > 0)
                content = BinaryRead((short)(tag.RawValue.Length + length.LengthByteCount), (short)length.Value);

            int offset = 0;
            return BERObject.Parse(tag.RawValue + length.RawValue + content, ref offset);
        }

        internal CByte BinaryRead(short offset, short length) {
            // Reads shorter than SM_BLK go out as one command with Le equal to the length.
            if (length / SM_BLK == 0) {          // overall length less then SM_BLK, single transfer
                IAPDUAnswer ans = null;
                TESTANS(ans = _card.RunCommand(0x00, (byte)ISO7816Parser.INS.READ_BINARY, (byte)(offset >> 8), (byte)offset, 0x00, (byte)length, null), 0x90, 0x00);
                return (CByte)ans.Data;
            } else {
                CByte data = 0;
                int idx = offset; // Индекс
                // Example for offset 0 and length 500: full 220-byte reads at 0 and 220 leave idx
                // at 440, and the tail read below fetches the remaining 60 bytes.
                while (idx + SM_BLK - offset < length) {
                    IAPDUAnswer ans = null;
                    TESTANS(ans = _card.RunCommand(0x00, (byte)ISO7816Parser.INS.READ_BINARY, (byte)(idx >> 8), (byte)idx, 0x00, SM_BLK, null), 0x90, 0x00);
                    data += ans.Data;
                    idx += SM_BLK;
                }
                // Covers the remainder. When length equals SM_BLK, the loop does not run and this
                // reads all 220 bytes at once.
                if (idx < offset + length) {        // last packet of < SM_BLK bytes, if in the middle of file
                    IAPDUAnswer ans = null;
                    TESTANS(ans = _card.RunCommand(0x00, (byte)ISO7816Parser.INS.READ_BINARY, (byte)(idx >> 8), (byte)idx, 0x00, (byte)(offset + length - idx), null), 0x90, 0x00);
                    data += ans.Data;
                }
                return data;
            }

        }
        #endregion Parsing responses
    }
}
