/*
 * Declares the P/Invoke entry points into Winscard.dll that the rest of the library uses for PC/SC
 * work: creating and releasing contexts, listing readers, connecting to cards, exchanging APDUs,
 * transactions, waiting on reader state and reader control codes. Every import sets SetLastError
 * to false, so a function's result is its Int32 return code, which callers compare with the
 * success code. The two nested classes mirror the native request and reader-state records and are
 * passed by reference to SCardTransmit and SCardGetStatusChange.
 */
using System;
using System.Runtime.InteropServices;

namespace SmartCard.PCSC.Native
{
    static class Native
    {
        #region Инициализация

        /// <summary>
        /// Sends a reader-specific control code. lpBytesReturned reports how many bytes of
        /// lpOutBuffer were filled, out of the capacity given in nOutBufferSize.
        /// </summary>
        [DllImport("Winscard.dll", SetLastError = false)]
        public static extern int SCardControl([In] PCSCCardSafeHandle hCard, [In] UInt32 dwControlCode,
            [In] [MarshalAs(UnmanagedType.LPArray)] byte[] lpInBuffer, [In] UInt32 nInBufferSize,
            [Out] [MarshalAs(UnmanagedType.LPArray)] byte[] lpOutBuffer, [In] UInt32 nOutBufferSize, out UInt32 lpBytesReturned);


        /// <summary>
        /// Both reserved pointers are passed as zero, and the new context handle comes back in
        /// context.
        /// </summary>
        [DllImport("Winscard.dll", SetLastError = false, EntryPoint = "SCardEstablishContext")]
        public static extern Int32 SCardEstablishContext([In] UInt32 scope, [In] IntPtr reserved1,
            [In] IntPtr reserved2, out IntPtr context);

        /// <summary>
        /// Takes the raw IntPtr rather than a safe wrapper, as SCardDisconnect does below.
        /// </summary>
        [DllImport("Winscard.dll", SetLastError = false, EntryPoint = "SCardReleaseContext")]
        public static extern Int32 SCardReleaseContext([In] IntPtr context);
        #endregion

        #region SCardListReaders
        /// <summary>
        /// Called first with a null buffer, so that readersSize returns the needed length in
        /// characters. It is then called again with a buffer of that size, which receives the names
        /// separated by NUL characters.
        /// </summary>
        [DllImport("Winscard.dll", SetLastError = false, EntryPoint = "SCardListReaders")]
        public static extern Int32 SCardListReaders([In] PCSCReaderManagerSafeContext context,
            [In] string groups, [In, Out] char[] readers, [In, Out] ref UInt32 readersSize);

        [DllImport("Winscard.dll", SetLastError = false, EntryPoint = "SCardFreeMemory")]
        public static extern Int32 SCardFreeMemory([In] PCSCReaderManagerSafeContext context,
            [In] IntPtr pMemory);
        #endregion

        #region SCardConnect
        /// <summary>
        /// Share mode and preferred protocols are raw flag values. The protocol the reader actually
        /// chose comes back in activeProtocol.
        /// </summary>
        [DllImport("Winscard.dll", SetLastError = false, EntryPoint = "SCardConnect")]
        public static extern Int32 SCardConnect([In] PCSCReaderManagerSafeContext context,
            [In] string readerName, [In] UInt32 shareMode, [In] UInt32 preferredProtocols, out IntPtr card,
            out UInt32 activeProtocol);

        [DllImport("Winscard.dll", SetLastError = false, EntryPoint = "SCardDisconnect")]
        public static extern Int32 SCardDisconnect([In] IntPtr card, [In] UInt32 disposition);

        /// <summary>
        /// attrSize is in and out. With a null buffer it returns the attribute length; with a
        /// buffer it gives the capacity and returns the number of bytes written.
        /// </summary>
        [DllImport("Winscard.dll", SetLastError = false, EntryPoint = "SCardGetAttrib")]
        public static extern Int32 SCardGetAttrib([In] PCSCCardSafeHandle card,
            [In] UInt32 attrId, [In, Out] byte[] attr, [In, Out] ref UInt32 attrSize);
        #endregion

        #region SCardTransmit
        [StructLayout(LayoutKind.Sequential)]
        public class SCARD_IO_REQUEST
        {
            #region Поля и конструкторы структуры

            public UInt32 dwProtocol;
            public UInt32 cbPciLength;

            /// <summary>
            /// Uses the zero value of SCARDPROTOCOL. This form is the one passed as the receive
            /// header.
            /// </summary>
            public SCARD_IO_REQUEST() : this(default(SCARDPROTOCOL))
            {
            }

            public SCARD_IO_REQUEST(SCARDPROTOCOL protocol)
            {
                // 8 is the byte size of the two UInt32 fields, which the native side reads as the
                // header length.
                cbPciLength = 8;
                dwProtocol = (UInt32)protocol;
            }

            #endregion
        }

        /// <summary>
        /// recvDataSize carries the receive buffer's capacity in. It carries out the number of
        /// bytes actually returned, including the two status bytes.
        /// </summary>
        [DllImport("Winscard.dll", SetLastError = false, EntryPoint = "SCardTransmit")]
        public static extern Int32 SCardTransmit([In] PCSCCardSafeHandle card,
            [In][MarshalAs(UnmanagedType.LPStruct)] SCARD_IO_REQUEST sendPci, [In] byte[] sendData,
            [In] UInt32 sendDataSize, [In][Out][MarshalAs(UnmanagedType.LPStruct)] SCARD_IO_REQUEST recvPci,
            [Out] byte[] recvData, [In, Out] ref UInt32 recvDataSize);
        #endregion

        #region Transaction
        /// <summary>
        /// Holds the card for this handle across several calls until SCardEndTransaction. The
        /// disposition given there says what happens to the card at that point.
        /// </summary>
        [DllImport("Winscard.dll", SetLastError = false, EntryPoint = "SCardBeginTransaction")]
        public static extern Int32 SCardBeginTransaction([In] PCSCCardSafeHandle card);

        [DllImport("Winscard.dll", SetLastError = false, EntryPoint = "SCardEndTransaction")]
        public static extern Int32 SCardEndTransaction([In] PCSCCardSafeHandle card,
            [In] UInt32 disposition);
        #endregion

        #region SCardGetStatusChange
        /// <summary>
        /// Laid out to match the native reader-state record. Callers pass a single instance, so
        /// each call watches one reader.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SCARD_READERSTATE
        {
            #region Поля и конструкторы структуры

            [MarshalAs(UnmanagedType.LPTStr)]
            public string szReader;
            public IntPtr pvUserData;
            /// <summary>
            /// dwCurrentState is the state the caller last saw. The native call blocks until the
            /// reader differs from it, then writes the new state to dwEventState.
            /// </summary>
            public UInt32 dwCurrentState;
            public UInt32 dwEventState;
            public UInt32 cbAtr;
            /// <summary>
            /// The ATR is held inline as 36 bytes, and cbAtr says how many of them are in use.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] rgbAtr;

            #endregion
        }

        /// <summary>
        /// readerStatesSize counts records, not bytes.
        /// </summary>
        [DllImport("Winscard.dll", SetLastError = false, EntryPoint = "SCardGetStatusChange", CharSet = CharSet.Unicode)]
        public static extern Int32 SCardGetStatusChange([In] PCSCReaderManagerSafeContext context,
            [In] UInt32 timeout,
            [In, Out][MarshalAs(UnmanagedType.LPStruct)] SCARD_READERSTATE readerStates,
            [In] UInt32 readerStatesSize);

        /// <summary>
        /// Makes a blocked SCardGetStatusChange on the same context return early with an error
        /// code.
        /// </summary>
        [DllImport("Winscard.dll", SetLastError = false, EntryPoint = "SCardCancel")]
        public static extern Int32 SCardCancel([In] PCSCReaderManagerSafeContext context);
        #endregion
    }
}
