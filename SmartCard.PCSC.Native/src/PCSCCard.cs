/*
 * Wraps one reader and the card in it. Connect opens a handle through the manager's shared context
 * and reads the ATR. Transmit and TransmitExtended encode APDUs in short or extended form and
 * split the reply into data and status bytes, while Control, the transaction methods and GetState
 * pass straight through to native calls. Every native result goes through TESTRESULT, which turns
 * a failing code into PCSCCardException. A state watcher starts at construction, blocks in
 * GetState on its own thread, and its events are re-raised through SCardReaderStateChanged. _card
 * is set only by Connect, so Connect must run before any call that uses the card handle.
 */
using System;
using System.ComponentModel;
using System.Text;

namespace SmartCard.PCSC.Native
{
    /// <summary>
    /// Класс смарт-карты
    /// </summary>
    public class PCSCCard : ISCard, IDisposable
    {
        #region Переменные и константы класса

        private string _readerName;
        private PCSCReaderManagerSafeContext _context;
        private PCSCCardSafeHandle _card;
        private SCARDSHAREMODE _shareMode = SCARDSHAREMODE.SHARE_EXCLUSIVE;
        private SCARDPROTOCOL _activeProtocol;
        /// <summary>
        /// Holds the last ATR as upper-case hex, or an empty string when not connected.
        /// </summary>
        private string _atr = "";
        /// <summary>
        /// Reused on every GetState call, so dwCurrentState carries the last seen state from one
        /// call to the next.
        /// </summary>
        private Native.SCARD_READERSTATE _state = new Native.SCARD_READERSTATE();
        private PCSCCardStateWatcher _stateWatcher;

        #endregion

        #region Конструкторы класса

        /// <summary>
        /// Конструктор класса <see cref="PCSCCard"/>
        /// </summary>
        internal PCSCCard(PCSCReaderManagerSafeContext context, string readerName)
        {
            _context = context;
            _readerName = readerName;
            _state.szReader = readerName;
            // The watcher starts at once, so state events can arrive before any Connect.
            _stateWatcher = new PCSCCardStateWatcher(this);
            _stateWatcher.SCardReaderStateChanged += _stateWatcher_SCardReaderStateChanged;
            _stateWatcher.Start();
        }

        /// <summary>
        /// Re-raises watcher events with this card as the sender.
        /// </summary>
        void _stateWatcher_SCardReaderStateChanged(object sender, SCardReaderStateChangedArg e)
        {
            if (SCardReaderStateChanged != null)
                SCardReaderStateChanged(this, e);
        }
        #endregion

        #region Методы класса
        public PCSCReaderManagerSafeContext Context 
        { 
            get { return _context; } 
        }

        public string Connect(SCARDSHAREMODE shareMode, SCARDPROTOCOL protocol, uint connectType)
        {
            IntPtr card = IntPtr.Zero;
            UInt32 activeProtocol = 0;
            // If the reader refuses the connection, TESTRESULT throws before any field changes.
            TESTRESULT(Native.SCardConnect(_context, _readerName, (UInt32)shareMode, (UInt32)protocol,
                out card, out activeProtocol));
            _card = new PCSCCardSafeHandle(card, true);
            _shareMode = shareMode;
            // The protocol the reader chose is kept for later transmits and for Reconnect.
            _activeProtocol = (SCARDPROTOCOL)activeProtocol;

            UInt32 atrLength = 0;
            // The first call, with a null buffer, only learns the ATR length. The second call
            // fills a buffer of that size.
            TESTRESULT(Native.SCardGetAttrib(_card, Constants.SCARD_ATTR_ATR_STRING, null, ref atrLength));
            byte[] atrBuffer = new byte[atrLength];
            TESTRESULT(Native.SCardGetAttrib(_card, Constants.SCARD_ATTR_ATR_STRING, atrBuffer, ref atrLength));
            // Each byte becomes two upper-case hex digits; for example, bytes 0x3B and 0x8F give
            // "3B8F".
            StringBuilder ATR = new StringBuilder(atrBuffer.Length * 2);
            for (int i = 0; i < atrBuffer.Length; i++ )
                ATR.AppendFormat("{0:X2}", atrBuffer[i]);
            _atr = ATR.ToString();
            return _atr;
        }

        public string Connect(SCARDSHAREMODE shareMode, SCARDPROTOCOL protocol)
        {
            return Connect(shareMode, protocol, 0);
        }

        public void Disconnect(SCARDDISPOSITION disposition)
        {
            // Returns without doing anything if Connect never ran.
            if (_card == null) return;
            // The disposition is stored on the handle before the handle is disposed.
            _card.Disposition = disposition;
            _card.Dispose();
            _atr = "";
        }

        public void Reconnect(SCARDDISPOSITION disposition)
        {
            // Connects again with the last share mode, and asks for the protocol that was active
            // rather than the one first requested.
            Disconnect(disposition);
            Connect(_shareMode, _activeProtocol);
        }

        public IAPDUAnswer TransmitExtended(IAPDUCommandExtended command)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            // Falls back to the short form, copying LcEx into Lc, only when there is no data and
            // Le is below 255. A command that carries data always takes the extended path.
            if ((command.LcEx < 255)
                && (command.LcEx == 0)
                && (command.Le < 255))
            {
                command.Lc = (byte)command.LcEx;
                return Transmit(command);
            }

            // Data length and Le are each capped at 1400 bytes.
            if ((command.LcEx > 0) && (command.Data == null))
                throw new ArgumentException("Lc > 0, but Data == null");

            if ((command.Data != null) && (command.Data.Length > 1400))
                throw new ArgumentException("command.Data");

            if (command.Le > 1400)
                throw new ArgumentException("command.Le");

            UInt32 dLen = (UInt32)((command.Data == null) ? 0 : command.Data.Length);

            // At most LcEx data bytes are sent, even when Data is longer.
            dLen = (command.LcEx < dLen) ? (UInt32)command.LcEx : dLen;

            // The layout is 4 header bytes, one zero marker, two Lc bytes, the data and two Le
            // bytes. For example, LcEx 300 with Le 512 gives 9 + 300 = 309 bytes.
            byte[] sendBuff = new byte[9 + dLen];
            UInt32 sendBufLen;

            sendBuff[0] = command.CLA;
            sendBuff[1] = command.INS;
            sendBuff[2] = command.P1;
            sendBuff[3] = command.P2;

            // Byte 4 stays zero from allocation and marks the extended-length form. Lc and Le each
            // follow as two bytes, high byte first, so 300 becomes 0x01 0x2C.
            sendBufLen = 5;
            
            if(command.LcEx > 0)
            {
                sendBuff[sendBufLen] =
                    (byte)((command.LcEx & 0xFF00) >> 8);
                sendBufLen++;
                sendBuff[sendBufLen] =
                    (byte)(command.LcEx & 0xFF);
                sendBufLen++;
                Array.Copy(command.Data, 0, sendBuff, sendBufLen, dLen);
                sendBufLen += dLen;
            }

            // An Le of -1 means no length is expected, so no Le bytes are sent.
            if (command.Le > -1)
            {
                sendBuff[sendBufLen] =
                    (byte)((command.Le & 0xFF00) >> 8);
                sendBufLen++;
                sendBuff[sendBufLen] =
                    (byte)(command.Le & 0xFF);
                sendBufLen++;
            }

            Native.SCARD_IO_REQUEST pioSendPci = new Native.SCARD_IO_REQUEST(_activeProtocol);
            Native.SCARD_IO_REQUEST pioRecvPci = new Native.SCARD_IO_REQUEST();

            // The last two bytes of the reply hold SW1 and SW2. Le of 0 asks for up to 65536 data
            // bytes, so that many are reserved here.
            byte[] recvBuff = new byte[2 + ((command.Le == 0) ? 65536 : ((command.Le == -1) ? 0 : command.Le))];
            UInt32 recvBufLen = (uint)recvBuff.Length;

            TESTRESULT(Native.SCardTransmit(_card, pioSendPci, sendBuff, sendBufLen, pioRecvPci, recvBuff, ref recvBufLen));

            byte[] Data;

            // Everything before the final two status bytes is response data. A reply of only two
            // bytes gives an empty data array.
            if (recvBufLen > 2)
            {
                Data = new byte[recvBufLen - 2];
                Array.Copy(recvBuff, 0, Data, 0, Data.Length);
            }
            else
            {
                Data = new byte[0];
            }

            // SW1 and SW2 are read from the end of the returned length, not from the end of the
            // buffer.
            return new ApduAnswer(recvBuff[recvBufLen - 2], recvBuff[recvBufLen - 1], Data);
        }

        /// <summary>
        /// Encodes a short APDU: the header, then Lc and up to Lc data bytes when Lc is positive,
        /// then one Le byte unless Le is -1. For example, Lc 3 with Le 0 gives CLA INS P1 P2 03 d1
        /// d2 d3 00, nine bytes in all.
        /// </summary>
        public IAPDUAnswer Transmit(IAPDUCommand command)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            if ((command.Lc > 0) && (command.Data == null))
                throw new ArgumentException("Lc > 0, but Data == null");

            if ((command.Data != null) && (command.Data.Length > 255))
                throw new ArgumentException("command.Data");

            if (command.Le > 255)
                throw new ArgumentException("command.Le");

            UInt32 dLen = (UInt32)((command.Data == null) ? 0 : command.Data.Length);

            dLen = (command.Lc < dLen) ? command.Lc : dLen;

            // Four header bytes, plus at most one byte each for Lc and Le, plus the data.
            byte[] sendBuff = new byte[6 + dLen];
            UInt32 sendBufLen = 0;

            sendBuff[0] = command.CLA;
            sendBuff[1] = command.INS;
            sendBuff[2] = command.P1;
            sendBuff[3] = command.P2;
            

            sendBufLen = 4;
            if(command.Lc > 0)
            {
                sendBuff[sendBufLen] = command.Lc;
                sendBufLen += 1;

                Array.Copy(command.Data, 0, sendBuff, sendBufLen, dLen);
                sendBufLen += dLen;
            }

            if(command.Le > -1)
            {
                sendBuff[sendBufLen] = (byte)command.Le;
                sendBufLen += 1;
            }

            Native.SCARD_IO_REQUEST pioSendPci = new Native.SCARD_IO_REQUEST(_activeProtocol);
            Native.SCARD_IO_REQUEST pioRecvPci = new Native.SCARD_IO_REQUEST();

            // An Le of 0 reserves 256 data bytes plus SW1 and SW2. An Le of -1 reserves only the
            // two status bytes.
            byte[] recvBuff = new byte[2 + ((command.Le == 0) ? 256 : ((command.Le == -1) ? 0 : command.Le))];
            UInt32 recvBufLen = (uint)recvBuff.Length;

            TESTRESULT(Native.SCardTransmit(_card, pioSendPci, sendBuff, sendBufLen, pioRecvPci, recvBuff, ref recvBufLen));

            byte[] Data;
            
            if(recvBufLen > 2)
            {
                Data = new byte[recvBufLen - 2];
                Array.Copy(recvBuff, 0, Data, 0, Data.Length);
            }
            else
            {
                Data = new byte[0];
            }

            return new ApduAnswer(recvBuff[recvBufLen - 2], recvBuff[recvBufLen - 1], Data);
        }

        public void Control(int nControlCode, byte[] input, out byte[] output)
        {

            output = null;
            // The reply can hold up to 1024 bytes. output stays null when the reader returns
            // nothing; otherwise it gets a copy trimmed to the returned length.
            byte[] replyBuffer = new byte[1024];
            UInt32 nInBufferSize = (UInt32)(input == null ? 0 : input.Length);
            UInt32 nBytesReturned = 0;
            
            TESTRESULT(
                Native.SCardControl(
                    _card,
                    (UInt32)(nControlCode),
                    input,
                    nInBufferSize,
                    replyBuffer,
                    (UInt32)replyBuffer.Length,
                    out nBytesReturned
                )
            );

            if (nBytesReturned > 0)
            {
                output = new byte[nBytesReturned];
                Buffer.BlockCopy(replyBuffer, 0, output, 0, (int)nBytesReturned);
            }

        }

        public IAPDUAnswer RunCommand(byte CLA, byte INS, byte P1,
            byte P2, byte Lc, short Le, byte[] Data = null)
        {
            // An Le of -1 leaves out the Le byte, and Data may be null when Lc is 0.
            return Transmit(new ApduCommand(CLA, INS, P1, P2, Lc, Le, Data));
        }

        public IAPDUAnswer RunCommandExtended(byte CLA, byte INS, byte P1,
            byte P2, Int16 Lc, Int16 Le, byte[] Data)
        {
            return TransmitExtended(new ApduCommand(CLA, INS, P1, P2, Lc, Le, Data));
        }

        /// <summary>
        /// Pair each call with EndTransaction on the same handle.
        /// </summary>
        public void BeginTransaction()
        {
            TESTRESULT(Native.SCardBeginTransaction(_card));
        }

        public void EndTransaction(SCARDDISPOSITION disposition)
        {
            TESTRESULT(Native.SCardEndTransaction(_card, (UInt32)disposition));
        }

        public UInt32 GetState(bool waitUntilChange)
        {
            // When not waiting, marking the state as unaware makes the native call report the
            // present state at once.
            if (!waitUntilChange)
                _state.dwCurrentState = Constants.SCARD_STATE_UNAWARE;
            // -1 cast to UInt32 is 0xFFFFFFFF, the PC/SC infinite timeout. A waiting call
            // therefore blocks until the state changes or the context is cancelled.
            TESTRESULT(Native.SCardGetStatusChange(_context, (UInt32)(waitUntilChange ? -1 : 0),
                _state, 1));
            // Storing the new state as the current one means the next wait blocks until the reader
            // moves away from it.
            _state.dwCurrentState = _state.dwEventState;
            return _state.dwEventState;
        }

        public SCARDPROTOCOL ActiveProtocol 
        {
            get { return _activeProtocol; }
        }

        public string ReaderName
        {
            get { return _readerName; }
        }

        public string Atr
        {
            get { return _atr; }
        }

        public PCSCCardSafeHandle Card
        {
            get { return _card; }
        }
        #endregion

        #region Обработка ошибок

        /// <summary>
        /// Formats the code as eight hex digits followed by the system message for it, and keeps
        /// the Win32Exception as the inner exception.
        /// </summary>
        private void TESTRESULT(int result)
        {
            if (result != PCSC_ERRORS.SCARD_S_SUCCESS)
            {
                Win32Exception ex = new Win32Exception(result);
                throw new PCSCCardException(
                    String.Format("0x{0:X8}: {1}", result, ex.Message), ex
                );
            }
        }

        #endregion

        #region Реализация интерфейса ISCardReaderStateChanged

        public event SCardReaderStateChangedDelegate SCardReaderStateChanged;
        #endregion

        #region Реализация интерфейса IDisposable
        /// <summary>
        /// Stops the state watcher and disconnects a card that is still connected.
        /// </summary>
        public void Dispose()
        {
            // Stopping the watcher cancels waits on the shared context before the card handle is
            // released.
            _stateWatcher.Stop();
            if (_card != null)
                _card.Dispose();
        }
        #endregion
    }
}
