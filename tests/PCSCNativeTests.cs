/*
 * Checks PCSCReadersManager from SmartCard.PCSC.Native on pcscd: listing readers, connecting,
 * sending APDUs, errors for empty and unknown readers, and the state-change event after release.
 * Each test establishes a user-scope context before it uses the manager's indexer and releases
 * that context at the end.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using SmartCard.PCSC;
using SmartCard.PCSC.Native;
using Xunit;

namespace Security.Tests
{
    /// <summary>SmartCard.PCSC.Native on pcscd (through the Winscard shim) with the virtual OMS policy card in "Virtual PCD 00 00".</summary>
    public class PCSCNativeTests
    {
        [Fact]
        public void ListsReadersConnectsAndTransmits()
        {
            var manager = new PCSCReadersManager();
            manager.EstablishContext(READERSCONTEXTSCOPE.SCOPE_USER);
            try
            {
                Assert.Contains("Virtual PCD 2 00 01", manager.OfType<ISCard>().Select(c => c.ReaderName));
                ISCard card = manager["Virtual PCD 00 00"];
                // GetState returns a set of flags; masking with STATE_PRESENT isolates that one
                // bit before the comparison.
                Assert.Equal(SCARDREADERSTATE.STATE_PRESENT, (SCARDREADERSTATE)card.GetState(false) & SCARDREADERSTATE.STATE_PRESENT);
                // Connect returns the card's ATR as an uppercase hex string.
                Assert.Equal("3B878001464F4D534F4D5340", card.Connect(SCARDSHAREMODE.SHARE_SHARED, SCARDPROTOCOL.PROTOCOL_T1));
                byte[] root = Encoding.ASCII.GetBytes("foms_root");
                // The file is selected by name with P1 04, using "foms_root" as ASCII, and then by
                // file id 0003 with P1 02. Le is -1 where no response data is read.
                IAPDUAnswer ans = card.RunCommand(0x00, 0xA4, 0x04, 0x0C, (byte)root.Length, -1, root);
                Assert.Equal(0x90, ans.SW1);
                ans = card.RunCommand(0x00, 0xA4, 0x02, 0x0C, 2, -1, new byte[] { 0x00, 0x03 });
                Assert.Equal(0x90, ans.SW1);
                // The CardID file starts with its application constructed tag 61.
                ans = card.RunCommand(0x00, 0xB0, 0x00, 0x00, 0x00, 2, null);
                Assert.Equal(new byte[] { 0x61, 0x18 }, ans.Data);
                // An unknown instruction gets the card's 6D00.
                ans = card.RunCommand(0x00, 0x77, 0x00, 0x00, 0x00, -1, null);
                // SW1 and SW2 are combined into a single 16-bit status word for the comparison.
                Assert.Equal(0x6D00, ans.SW1 << 8 | ans.SW2);
                card.Disconnect(SCARDDISPOSITION.UNPOWER_CARD);
            }
            finally
            {
                manager.ReleaseContext();
            }
        }

        [Fact]
        public void EmptyReaderAndUnknownReaderThrow()
        {
            var manager = new PCSCReadersManager();
            manager.EstablishContext(READERSCONTEXTSCOPE.SCOPE_USER);
            try
            {
                ISCard empty = manager["Virtual PCD 2 00 01"];
                Assert.Equal(SCARDREADERSTATE.STATE_EMPTY, (SCARDREADERSTATE)empty.GetState(false) & SCARDREADERSTATE.STATE_EMPTY);
                // SCARD_E_NO_SMARTCARD
                var ex = Assert.Throws<PCSCCardException>(() => empty.Connect(SCARDSHAREMODE.SHARE_SHARED, SCARDPROTOCOL.PROTOCOL_T1));
                Assert.StartsWith("0x8010000C", ex.Message);
                // An unknown reader name fails already at the indexer, before any connect.
                Assert.Throws<PCSCReadersManagerException>(() => manager["Нет такого"]);
            }
            finally
            {
                manager.ReleaseContext();
            }
        }

        [Fact]
        public void HandlerThatThrowsOnTheLastEmptyNotificationLeavesTheProcessRunning()
        {
            var manager = new PCSCReadersManager();
            manager.EstablishContext(READERSCONTEXTSCOPE.SCOPE_USER);
            var empty = new ManualResetEvent(false);
            manager["Virtual PCD 00 00"].SCardReaderStateChanged += (sender, e) =>
            {
                if (e.State == SCARDREADERSTATE.STATE_EMPTY) empty.Set();
                // The handler throws on every call, including the Empty notification it records.
                throw new InvalidOperationException("handler");
            };
            Thread.Sleep(300); // the watcher waits for a change
            // The release cancels the wait: the watcher reports Empty once and ends.
            manager.ReleaseContext();
            // The Empty event must arrive within 5 seconds. The extra half second lets the watcher
            // finish after the handler's exception, so the test run would end there if that
            // exception brought the process down.
            Assert.True(empty.WaitOne(5000));
            Thread.Sleep(500);
        }
    }
}
