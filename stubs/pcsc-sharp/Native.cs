// Stand-in for pcsc-sharp (namespace PCSC): the calls into pcsc-lite's libpcsclite.so.1 as it is
// on 64-bit Linux: DWORD and LONG are 64-bit (IntPtr-sized), reader names are 8-bit strings,
// SCARD_READERSTATE holds a 33-byte ATR and SCARD_IO_REQUEST is 16 bytes.
using System;
using System.Runtime.InteropServices;

namespace PCSC
{
    static class Native
    {
        const string Lib = "libpcsclite.so.1";

        // SCARD_READERSTATE: szReader, pvUserData, dwCurrentState, dwEventState, cbAtr, rgbAtr[33],
        // padded to 8 bytes.
        internal const int AtrSize = 33;
        internal const int ReaderStateSize = 80;
        internal const int OffEventState = 24, OffCbAtr = 32, OffAtr = 40;

        [DllImport(Lib)]
        internal static extern IntPtr SCardEstablishContext(IntPtr dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport(Lib)]
        internal static extern IntPtr SCardReleaseContext(IntPtr hContext);

        [DllImport(Lib)]
        internal static extern IntPtr SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref IntPtr pcchReaders);

        [DllImport(Lib)]
        internal static extern IntPtr SCardGetStatusChange(IntPtr hContext, IntPtr dwTimeout, IntPtr rgReaderStates, IntPtr cReaders);

        [DllImport(Lib)]
        internal static extern IntPtr SCardConnect(IntPtr hContext, byte[] szReader, IntPtr dwShareMode, IntPtr dwPreferredProtocols, out IntPtr phCard, out IntPtr pdwActiveProtocol);

        [DllImport(Lib)]
        internal static extern IntPtr SCardTransmit(IntPtr hCard, IntPtr pioSendPci, byte[] pbSendBuffer, IntPtr cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref IntPtr pcbRecvLength);

        [DllImport(Lib)]
        internal static extern IntPtr pcsc_stringify_error(IntPtr pcscError);

        // A LONG result of pcsc-lite as the 32-bit error code pcsc-sharp's SCardError holds.
        internal static SCardError Err(IntPtr rc)
        {
            return (SCardError)unchecked((int)rc.ToInt64());
        }
    }
}
