/*
 * Checks PCSC_Reader against pcscd's virtual readers: the reader list, reading the person from the
 * card, the errors for an unknown or empty reader, and the private readTLV parser. ReadTlv opens
 * its own PC/SC context and connection, then calls readTLV by reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using BerTlv;
using PCSC_Lib;
using Xunit;

namespace Security.Tests
{
    // Runs on pcscd's virtual readers: the virtual Tatarstan card (stubs/TatCard, person1.txt) in
    // "Virtual PCD 2 00 00", and "Virtual PCD 2 00 01" left empty.
    public class PCSCLibTests
    {
        /// <summary>
        /// These strings must match the reader names pcscd reports exactly, because the tests
        /// select readers by equality.
        /// </summary>
        const string CardReader = "Virtual PCD 2 00 00", EmptyReader = "Virtual PCD 2 00 01";
        /// <summary>
        /// The records are read from the application selected by this identifier.
        /// </summary>
        static readonly byte[] TatAid = { 0xA0, 0x00, 0x00, 0x04, 0x99, 0x99, 0xD6, 0x43, 0x20 };

        [Fact]
        public void ReadersListShowsTheCardAndTheEmptyReader()
        {
            var res = PCSC_Reader.getReadersList();
            Assert.Equal(2, res.resultCode);
            var card = res.readers.Single(r => r.ReaderName == CardReader);
            Assert.True(card.IsReady);
            Assert.Equal("3B0A54415441525354414E31", card.ATR);
            var empty = res.readers.Single(r => r.ReaderName == EmptyReader);
            Assert.False(empty.IsReady);
            // A reader with no card reports IsReady false and an empty ATR string, not null.
            Assert.Equal("", empty.ATR);
        }

        [Fact]
        public void TatCardGivesThePersonOnTheCard()
        {
            var res = PCSC_Reader.getPCSC_TatCard(CardReader);
            // On success errorMessage is an empty string.
            Assert.Equal("", res.errorMessage);
            Assert.Equal(2, res.resultCode);
            var p = res.personResult;
            Assert.Equal(new[] { "Хайруллина", "Гульнара", "Ринатовна" }, new[] { p.surname, p.firname, p.secname });
            Assert.Equal(new[] { "0100000000123456", "1650890871000123", "123-456-789 64" }, new[] { p.TechNumber, p.PoliceNum, p.SNILS });
            // The birthday matches the 5F2B value "15031980" checked in the record test, read as
            // day, month and year digits.
            Assert.Equal(new DateTime(1980, 3, 15), p.birthDay);
        }

        [Fact]
        public void UnknownReaderIsAnError()
        {
            var res = PCSC_Reader.getPCSC_TatCard("Нет такого ридера");
            Assert.Equal(1, res.resultCode);
            Assert.StartsWith("Ошибка чтения смарткарты: ", res.errorMessage);
            // On failure readers is empty and personResult still exists with null fields, so
            // callers can read its members without a null check.
            Assert.Empty(res.readers);
            Assert.Null(res.personResult.surname);
        }

        [Fact]
        public void EmptyReaderIsAnError()
        {
            var res = PCSC_Reader.getPCSC_TatCard(EmptyReader);
            Assert.Equal(1, res.resultCode);
            Assert.Equal("Ошибка чтения смарткарты: No smart card inserted.", res.errorMessage);
            // For an empty reader, readers holds exactly that one reader, marked not ready.
            Assert.False(res.readers.Single().IsReady);
        }

        // PCSC_Reader.readTLV on the card in CardReader.
        static Tlv ReadTlv(byte[] aid, byte record)
        {
            using (var context = new PCSC.SCardContext())
            {
                context.Establish(PCSC.SCardScope.System);
                var reader = new PCSC.SCardReader(context);
                Assert.Equal(PCSC.SCardError.Success, reader.Connect(CardReader, PCSC.SCardShareMode.Shared, PCSC.SCardProtocol.Any));
                var readTLV = typeof(PCSC_Reader).GetMethod("readTLV", BindingFlags.NonPublic | BindingFlags.Static);
                // Invoke wraps whatever readTLV throws, so rethrowing the inner exception lets
                // Assert.Throws<Exception> match the exact type readTLV raised.
                try { return (Tlv)readTLV.Invoke(null, new object[] { reader, aid, record }); }
                catch (TargetInvocationException e) { throw e.InnerException; }
            }
        }

        [Fact]
        public void RecordParsesNestedAndLongLengthTags()
        {
            var record = ReadTlv(TatAid, 1);
            Assert.Equal("70", record.HexTag);
            // A value longer than 127 bytes needs a long-form BER length, so this record shows the
            // parser handles multi-byte lengths.
            Assert.True(record.Value.Length > 127, "the record's length is in the long form");
            Assert.Equal(new[] { "DF51", "DF52", "DF10", "DF11", "DF12", "5F2B", "DF50", "BF20" }, record.Children.Select(t => t.HexTag));
            Assert.Equal("15031980", record.Children.Single(t => t.HexTag == "5F2B").HexValue);
            // The last child, BF20, is a constructed tag whose own children are parsed
            // recursively.
            var insurer = record.Children.Last();
            Assert.Equal(new[] { "DF20", "DF21" }, insurer.Children.Select(t => t.HexTag));
            Assert.Equal("1021602843470", Encoding.UTF8.GetString(insurer.Children.First().Value));
        }

        [Fact]
        public void UnknownApplicationOrRecordFailsWithItsStatusWord()
        {
            // Assert.Throws requires the exact type, so readTLV must throw a plain Exception whose
            // message names the failed command and its status word in hex. SELECT fails for an
            // unknown application, and READ RECORD fails for record 5.
            var ex = Assert.Throws<Exception>(() => ReadTlv(new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x01 }, 1));
            Assert.Equal("Ошибка команды APDU SELECT FILE: SW=6A82", ex.Message);
            ex = Assert.Throws<Exception>(() => ReadTlv(TatAid, 5));
            Assert.Equal("Ошибка команды APDU READ RECORD: SW=6A83", ex.Message);
        }
    }
}
