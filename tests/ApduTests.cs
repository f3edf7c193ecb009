/*
 * Checks the text form of ApduCommand and ApduAnswer: header bytes and Lc as two hex digits, Le in
 * hex, and data bytes joined by dashes, with the data part left out when there is none.
 */
using SmartCard.PCSC;
using Xunit;

namespace Security.Tests
{
    public class ApduTests
    {
        [Fact]
        public void CommandWithDataAndExpectedLength()
        {
            // Le 0x100 prints as 100, so Le is shown in hex without padding, while Lc keeps two
            // digits.
            var cmd = new ApduCommand(0x00, 0xA4, 0x04, 0x00, 7, 0x100, new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x03, 0x10, 0x10 });
            Assert.Equal("CLA:00 INS:A4 P1:04 P2:00 Lc:07 Le:100 Data:A0-00-00-00-03-10-10", cmd.ToString());
            // A negative Le means no Le byte at all.
            Assert.Equal("CLA:00 INS:B0 P1:00 P2:00 Lc:00", new ApduCommand(0x00, 0xB0, 0, 0, 0, -1, null).ToString());
        }

        [Fact]
        public void AnswerDataAndStatusWords()
        {
            Assert.Equal("SW1:90 SW2:00 Data:30-01", new ApduAnswer(0x90, 0x00, new byte[] { 0x30, 0x01 }).ToString());
            Assert.Equal("SW1:6A SW2:82", new ApduAnswer(0x6A, 0x82, new byte[0]).ToString());
        }
    }
}
