/*
 * Calls EP_Bridge's reader and card functions on pcscd and checks their result codes, their
 * messages and the data decoded from the virtual policy card. The codes differ by function: the
 * reader lists and readCardStatus report success as resultCode 2, readCardInf as 0. An unknown
 * reader gives resultCode 2 from readCardInf but 0 from readCardStatus, with errorCode 1 from
 * both.
 */
using System;
using System.Linq;
using PC_C_Lib;
using Xunit;

namespace Security.Tests
{
    /// <summary>EP_Bridge on pcscd with the virtual OMS policy card in "Virtual PCD 00 00"
    /// (stubs/PolicyCard, card.txt) and "Virtual PCD 2 00 01" left empty.</summary>
    public class EPBridgeTests
    {
        const string Policy = "Virtual PCD 00 00";
        const string Empty = "Virtual PCD 2 00 01";
        /// <summary>
        /// The ATR the policy card answers with in its reader, as a hex string.
        /// </summary>
        const string PolicyAtr = "3B878001464F4D534F4D5340";

        /// <summary>
        /// Shared by both listing functions, which must return the same reader data.
        /// </summary>
        static void AssertReaders(EP_Bridge_Result r)
        {
            Assert.Equal(2, r.resultCode);
            Assert.Equal(0, r.errorCode);
            // Only a reader with a policy card gets its ATR.
            Assert.Equal(PolicyAtr, r.readers.Single(x => x.ReaderName == Policy).ATR);
            // A reader without a card is still listed, with an empty ATR.
            Assert.Equal("", r.readers.Single(x => x.ReaderName == Empty).ATR);
        }

        [Fact]
        public void GetReadersList()
        {
            AssertReaders(EP_Bridge.getReadersList());
        }

        [Fact]
        public void RefreshReaders()
        {
            AssertReaders(EP_Bridge.refreshReaders());
        }

        [Fact]
        public void ReadCardStatus()
        {
            var r = EP_Bridge.readCardStatus(Policy);
            Assert.Equal(2, r.resultCode);
            Assert.Equal(0, r.errorCode);
            Assert.Equal("", r.errorMessage);
        }

        [Fact]
        public void ReadCardInf()
        {
            var r = EP_Bridge.readCardInf(Policy);
            Assert.Equal(0, r.resultCode);
            Assert.Equal(0, r.errorCode);
            Assert.Equal("9643100000012345", r.serialNumber);
            Assert.Equal(2, r.cardType);
            Assert.Equal(1, r.cardVersion);
            var p = r.personResult;
            // The three name parts are joined with single spaces so one comparison covers them.
            Assert.Equal("ИВАНОВ ПЁТР СЕРГЕЕВИЧ", p.surname + " " + p.firname + " " + p.secname);
            Assert.Equal("М", p.gender);
            Assert.Equal(new DateTime(1985, 3, 15), p.birthDay);
            Assert.Equal("г. Казань", p.birthPlace);
            Assert.Equal("1655320897000145", p.PoliceNum);
            Assert.Equal("11223344595", p.SNILS);
            Assert.Equal(new DateTime(2015, 6, 1), p.cardBegDate);
            Assert.Equal(new DateTime(2030, 12, 31), p.cardEndDate);
            // The insurer part comes from the card's current record, the one changeSMO rewrites
            // and restores in the other test class.
            var s = r.polisResult;
            Assert.Equal("1021602845601", s.smoOGRN);
            Assert.Equal("92000", s.smoOKATO);
            Assert.Equal(new DateTime(2015, 6, 1), s.smoInsuranceStartDate);
            Assert.Equal(new DateTime(2030, 12, 31), s.smoInsuranceExpireDate);
        }

        [Fact]
        public void UnknownReaderIsNotFound()
        {
            const string message = "Устройство чтения смарт-карт с именем [Нет такого] не найдено в системе.";
            var inf = EP_Bridge.readCardInf("Нет такого");
            Assert.Equal(2, inf.resultCode);
            Assert.Equal(1, inf.errorCode);
            Assert.Equal(message, inf.errorMessage);
            var status = EP_Bridge.readCardStatus("Нет такого");
            Assert.Equal(0, status.resultCode);
            Assert.Equal(1, status.errorCode);
            Assert.Equal(message, status.errorMessage);
        }

        [Fact]
        public void EmptyReaderHasNoCard()
        {
            var status = EP_Bridge.readCardStatus(Empty);
            // An empty reader fails with resultCode 1 from both functions and the same card-absent
            // message.
            Assert.Equal(1, status.resultCode);
            Assert.Equal("Ошибка: Карта отсутствует в карт-ридере", status.errorMessage);
            var inf = EP_Bridge.readCardInf(Empty);
            Assert.Equal(1, inf.resultCode);
            Assert.Equal("Ошибка: Карта отсутствует в карт-ридере", inf.errorMessage);
        }
    }
}
