/*
 * Talks to PC/SC smart-card readers and returns its results as data-contract objects.
 * getReadersList opens a system-scope context and reports every reader with its ATR in hex and
 * whether a card is present. getPCSC_TatCard connects to the reader whose name matches, uses
 * readTLV to SELECT an application by AID and READ RECORD 1, and copies tagged fields from the
 * record's first TLV into Person_Result. Each APDU goes through Transmit, then CheckErr for the
 * transport result, then CheckSW for the card's status word. Results start as resultCode 0 and
 * errorCode 1 and become 2 and 0 on success; getPCSC_TatCard turns any exception into resultCode 1
 * with its message, while getReadersList lets exceptions escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

using BerTlv;

namespace PCSC_Lib
{
    [DataContract]
    public class PCSCReader
    {
        [DataMember]
        public string ReaderName { set; get; }

        [DataMember]
        public string ATR { set; get; }

        [DataMember]
        public bool IsReady { set; get; }
    }

    /// <summary>
    /// Shared status envelope: as set by PCSC_Reader, resultCode is 0 while pending, 1 on a caught
    /// failure and 2 on success, and errorCode stays 1 until success sets it to 0.
    /// </summary>
    [DataContract]
    public class PCSC_Result
    {
        [DataMember]
        public List<PCSCReader> readers;

        [DataMember]
        public int resultCode { set; get; }
        [DataMember]
        public int errorCode { set; get; }

        [DataMember]
        public string errorMessage { set; get; }
    }

    /// <summary>
    /// Result of a card read; getPCSC_TatCard creates both nested objects up front, so they are
    /// non-null even when the read fails.
    /// </summary>
    [DataContract]
    public class PCSC_Pers_Result:PCSC_Result
    {
        [DataMember]
        public Polis_Result polisResult;
        [DataMember]
        public Person_Result personResult;
    }

    [DataContract]
    public class Polis_Result
    {
        [DataMember]
        public string smoOGRN { set; get; }

        [DataMember]
        public string smoOKATO { set; get; }

        /// <summary>
        /// Not nullable, so an unset start date serializes as DateTime.MinValue, unlike the
        /// nullable expiry date below.
        /// </summary>
        [DataMember]
        public DateTime smoInsuranceStartDate { set; get; }

        [DataMember]
        public DateTime? smoInsuranceExpireDate { set; get; }
    }

    [DataContract]
    public class Person_Result
    {
        [DataMember]
        public string surname { set; get; }

        [DataMember]
        public string firname { set; get; }

        [DataMember]
        public string secname { set; get; }

        [DataMember]
        public string gender { set; get; }

        [DataMember]
        public DateTime? birthDay { set; get; }

        [DataMember]
        public string birthPlace { set; get; }

        [DataMember]
        public string PoliceNum { set; get; }

        [DataMember]
        public DateTime? cardBegDate { set; get; }

        [DataMember]
        public DateTime? cardEndDate { set; get; }

        [DataMember]
        public string SNILS { set; get; }

        [DataMember]
        public string TechNumber { set; get; }
    }

    public static class PCSC_Reader
    {

        /// <summary>
        /// Converts a non-success PC/SC return code into a PCSCException carrying the library's
        /// text for that code.
        /// </summary>
        static void CheckErr(PCSC.SCardError err)
        {
            if (err != PCSC.SCardError.Success)
                throw new PCSC.PCSCException(err, PCSC.SCardHelper.StringifyError(err));
        }

        static void CheckSW(byte INS, byte[] SW)
        {
            // Only SW1 is checked, so 0x90 or 0x61 passes with any SW2; e.g. INS 0xb0 with SW 6A
            // 82 throws with "READ BINARY: SW=6A82" in the message.
            if ((SW[0] != 0x90) && (SW[0] != 0x61))
            {
                // An INS other than the three listed leaves the command name empty in the message.
                string commandName = "";

                if (INS == 0xa4) commandName = "SELECT FILE";
                else
                    if (INS == 0xb0) commandName = "READ BINARY";
                    else
                        if (INS == 0xb2) commandName = "READ RECORD";

                throw new Exception("Ошибка команды APDU " + commandName + ": SW=" + ByteArrayToHexString(SW));
            }
        }

        public static string ByteArrayToHexString(byte[] Bytes)
        {
            StringBuilder Result = new StringBuilder(Bytes.Length * 2);
            string HexAlphabet = "0123456789ABCDEF";

            foreach (byte b in Bytes)
            {
                // The high nibble picks the first digit and the low nibble the second; e.g. 0x6A
                // gives "6A", and an empty array gives "".
                Result.Append(HexAlphabet[b >> 4]);
                Result.Append(HexAlphabet[b & 0xF]);
            }

            return Result.ToString();
        }

        /// <summary>
        /// Appends to res.readers, so that list must already exist; exceptions from the PC/SC calls
        /// are not caught here.
        /// </summary>
        public static PCSC_Result getReadersList(PCSC_Result res)
        {
            using (var context = new PCSC.SCardContext())
            {
                context.Establish(PCSC.SCardScope.System);
                var readers = context.GetReaders();
                var readersStatus = context.GetReaderStatus(readers);

                string ATR;
                foreach (var readerStatus in readersStatus)
                {
                    // A reader with no ATR gets an empty string instead of a null conversion.
                    ATR = BitConverter.ToString(readerStatus.Atr ?? new byte[0]).Replace("-", "");
                    // IsReady follows only the Present flag of the reader's event state.
                    res.readers.Add(new PCSCReader { ReaderName = readerStatus.ReaderName, ATR = ATR, IsReady = readerStatus.EventState.HasFlag(PCSC.SCRState.Present) });
                    readerStatus.Dispose();
                }
            }

            return res;
        }

        static byte[] concatBytes(byte[] one, byte[] two)
        {
            // The first array is copied first, then the second; e.g. a 5-byte header and a 9-byte
            // AID give 14 bytes.
            byte[] output = new byte[one.Length + two.Length];

            int i = 0;
            foreach (byte o in one)
                output[i++] = o;

            foreach (byte t in two)
                output[i++] = t;

            return output;
        }

        /// <summary>
        /// Selects the application by AID, reads one record (again with the exact length when the
        /// card asks for it) and returns the first top-level TLV, or null when the record holds none.
        /// </summary>
        static Tlv readTLV(PCSC.SCardReader reader, byte[] AID, byte record)
        {
            Tlv output = null;
            IntPtr pioSendPci;
            byte[] recvBuffer, cmd;
            PCSC.SCardError sc;
            PCSC.SCardProtocol Protocol = reader.ActiveProtocol;

            // Only T0 and T1 are handled; the protocol control information passed to Transmit has
            // to match the protocol negotiated at Connect.
            switch (Protocol)
            {
                case PCSC.SCardProtocol.T0:
                    pioSendPci = PCSC.SCardPCI.T0;
                    break;
                case PCSC.SCardProtocol.T1:
                    pioSendPci = PCSC.SCardPCI.T1;
                    break;
                default:
                    throw new PCSC.PCSCException(PCSC.SCardError.ProtocolMismatch, "Протокол не поддерживается: " + reader.ActiveProtocol.ToString());
            }

            recvBuffer = new byte[256];
            // SELECT with P1 0x04 selects by name; the placeholder Lc byte is overwritten with the
            // AID length, so a 9-byte AID yields Lc 0x09.
            cmd = concatBytes(new byte[] { 0x00, 0xA4, 0x04, 0X00, 0x00 }, AID);
            cmd[4] = (byte)(AID.Length);

            sc = reader.Transmit(pioSendPci, cmd, ref recvBuffer);
            CheckErr(sc);
            // The code relies on Transmit trimming the ref buffer to the bytes received, so its
            // last two bytes are SW1 and SW2.
            CheckSW(0xa4, new byte[] { recvBuffer[recvBuffer.Length - 2], recvBuffer[recvBuffer.Length - 1] });

            recvBuffer = new byte[256 + 2];
            // First READ RECORD is sent with Le = 0: the card replies with the record (up to 256
            // bytes and the status word), or with the length it actually holds for this record.
            cmd = new byte[] { 0x00, 0xB2, record, 0x0C, 0x00 };
            sc = reader.Transmit(pioSendPci, cmd, ref recvBuffer);
            CheckErr(sc);
            // An SW1 of 0x6C means the card rejected the requested length and put the correct one
            // in SW2, so the record is read again; any other answer already holds the record.
            if (recvBuffer[recvBuffer.Length - 2] != 0x6c)
            {
                CheckSW(0xb2, new byte[] { recvBuffer[recvBuffer.Length - 2], recvBuffer[recvBuffer.Length - 1] });
            }
            else
            {
                // The retry uses SW2 as Le; e.g. SW 6C 1E re-sends the command with Le 0x1E.
                cmd[4] = recvBuffer[recvBuffer.Length - 1];

                // Sized for the record plus the two status bytes, so 0x1E gives a 32-byte buffer.
                recvBuffer = new byte[recvBuffer[recvBuffer.Length - 1] + 2];

                sc = reader.Transmit(pioSendPci, cmd, ref recvBuffer);
                CheckErr(sc);
                CheckSW(0xb2, new byte[] { recvBuffer[recvBuffer.Length - 2], recvBuffer[recvBuffer.Length - 1] });
            }

            // Copies everything except the trailing status word so that only record data reaches
            // the TLV parser.
            byte[] readOutput = new byte[recvBuffer.Length - 2];

            for(int j=0;j<recvBuffer.Length - 2; j++){
                readOutput[j] = recvBuffer[j];
            }

            var tags = Tlv.ParseTlv(readOutput);
            if (tags.Count() > 0)
            {
                output = tags.First();
            }
            return output;
        }

        /// <summary>
        /// Sets the pending state, fills it, then marks success; since nothing is caught, a caller
        /// only ever receives the completed state.
        /// </summary>
        public static PCSC_Result getReadersList()
        {
            var res = new PCSC_Result
            {
                resultCode = 0,
                errorCode = 1,
                errorMessage = "Незавершенная операция",
                readers = new List<PCSCReader>()
            };

            res = getReadersList(res);

            res.resultCode = 2;
            res.errorCode = 0;
            res.errorMessage = "";

            return res;
        }

        /// <summary>
        /// Only the reader matching readerName is added to res.readers, with its ATR and presence
        /// flag, before connecting to it.
        /// </summary>
        public static PCSC_Pers_Result getPCSC_TatCard(string readerName)
        {
            var res = new PCSC_Pers_Result
            {
                resultCode = 0,
                errorCode = 1,
                errorMessage = "Незавершенная операция",
                readers = new List<PCSCReader>(),
                polisResult = new Polis_Result(),
                personResult = new Person_Result()
            };

            try
            {
                using (var context = new PCSC.SCardContext())
                {
                    context.Establish(PCSC.SCardScope.System);
                    var readers = context.GetReaders();
                    var readersStatus = context.GetReaderStatus(readers);

                    // With no readers at all this throws, which the catch below reports as a
                    // failed read.
                    if (readers.Length <= 0)
                    {
                        throw new PCSC.PCSCException(PCSC.SCardError.NoReadersAvailable, "Нет доступных смарткарт");
                    }
                    else
                    {
                        int readerIndex = 0;

                        foreach (var readerStatus in readersStatus)
                        {
                            if (readerStatus.ReaderName == readerName)
                            {
                                string ATR = BitConverter.ToString(readerStatus.Atr ?? new byte[0]).Replace("-", "");
                                res.readers.Add(new PCSCReader { ReaderName = readerStatus.ReaderName, ATR = ATR, IsReady = readerStatus.EventState.HasFlag(PCSC.SCRState.Present) });
                                readerStatus.Dispose();
                                break;
                            }
                            ++readerIndex;
                        }

                        // The reader is opened in shared mode and may use any protocol; readTLV
                        // then adapts to whichever was negotiated.
                        var reader = new PCSC.SCardReader(context);

                        // readerIndex is the index of the matching reader, or readers.Length when no
                        // name matched, which makes this index out of range and lands in the catch
                        // block.
                        var sc = reader.Connect(readers[readerIndex], PCSC.SCardShareMode.Shared, PCSC.SCardProtocol.Any);
                        CheckErr(sc);

                        // Keys the children of the first record TLV by hex tag; duplicate tags
                        // make ToDictionary throw, and a null from readTLV fails on Children, both
                        // ending in the catch.
                        var tagsCard = readTLV(reader, new byte[] { 0xA0, 0x00, 0x00, 0x04, 0x99, 0x99, 0xD6, 0x43, 0x20 }, 0x01).Children.ToDictionary(t => t.HexTag);

                        Tlv data;

                        // DF51 is the one field written only when its tag is present.
                        if (tagsCard.TryGetValue("DF51", out data))
                            res.personResult.TechNumber = Encoding.Default.GetString(data.Value);
                        tagsCard.TryGetValue("DF52", out data);
                        res.personResult.PoliceNum = Encoding.Default.GetString(data.Value);
                        tagsCard.TryGetValue("DF10", out data);
                        res.personResult.surname = Encoding.Default.GetString(data.Value);
                        tagsCard.TryGetValue("DF11", out data);
                        res.personResult.firname = Encoding.Default.GetString(data.Value);
                        tagsCard.TryGetValue("DF12", out data);
                        res.personResult.secname = Encoding.Default.GetString(data.Value);
                        tagsCard.TryGetValue("DF12", out data);
                        res.personResult.secname = Encoding.Default.GetString(data.Value);
                        tagsCard.TryGetValue("5F2B", out data);
                        // HexValue is parsed as ddMMyyyy, so it must be exactly eight digits, e.g.
                        // "15031980" for 15 March 1980; any other text throws FormatException and
                        // is reported through the catch.
                        res.personResult.birthDay = DateTime.ParseExact(data.HexValue, "ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture);
                        tagsCard.TryGetValue("DF50", out data);
                        res.personResult.SNILS = Encoding.Default.GetString(data.Value);

                        // Releases the context inside the using block, before it is disposed.
                        context.Release();
                    }
                }

                res.resultCode = 2;
                res.errorCode = 0;
                res.errorMessage = "";
            }
            catch (Exception ex)
            {
                // Every failure, whether from PC/SC, the status-word check, parsing or indexing,
                // ends here with the exception's message appended to the prefix.
                res.resultCode = 1;
                res.errorCode = 1;
                res.errorMessage = "Ошибка чтения смарткарты: " + ex.Message;
            }

            return res;
        }
    }
}
