// Stand-in for pcsc-sharp (namespace PCSC): SCardContext, SCardReaderState and SCardReader,
// calling pcsc-lite's libpcsclite.so.1 (64-bit Linux types, see Native.cs).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace PCSC
{
    public class SCardContext : IDisposable
    {
        internal IntPtr Handle;
        bool established;

        public void Establish(SCardScope scope)
        {
            var rc = Native.Err(Native.SCardEstablishContext(new IntPtr((int)scope), IntPtr.Zero, IntPtr.Zero, out Handle));
            if (rc != SCardError.Success)
                throw new PCSCException(rc, SCardHelper.StringifyError(rc));
            established = true;
        }

        public void Release()
        {
            if (!established) return;
            established = false;
            Native.SCardReleaseContext(Handle);
        }

        public void Dispose() { Release(); }

        // The reader names from the multi-string SCardListReaders gives; none when pcscd has none.
        public string[] GetReaders()
        {
            IntPtr len = IntPtr.Zero;
            var rc = Native.Err(Native.SCardListReaders(Handle, null, null, ref len));
            if (rc == SCardError.NoReadersAvailable) return new string[0];
            if (rc != SCardError.Success) throw new PCSCException(rc, SCardHelper.StringifyError(rc));
            var buf = new byte[len.ToInt64()];
            rc = Native.Err(Native.SCardListReaders(Handle, null, buf, ref len));
            if (rc == SCardError.NoReadersAvailable) return new string[0];
            if (rc != SCardError.Success) throw new PCSCException(rc, SCardHelper.StringifyError(rc));
            var names = new List<string>();
            int start = 0;
            for (int i = 0; i < (int)len.ToInt64(); i++)
                if (buf[i] == 0)
                {
                    if (i > start) names.Add(Encoding.UTF8.GetString(buf, start, i - start));
                    start = i + 1;
                }
            return names.ToArray();
        }

        // One SCardGetStatusChange with every state unaware and no wait: the present state of each reader.
        public SCardReaderState[] GetReaderStatus(string[] readerNames)
        {
            var states = new SCardReaderState[readerNames.Length];
            if (readerNames.Length == 0) return states;
            int size = Native.ReaderStateSize;
            IntPtr mem = Marshal.AllocHGlobal(size * readerNames.Length);
            var names = new IntPtr[readerNames.Length];
            try
            {
                for (int i = 0; i < readerNames.Length; i++)
                {
                    var bytes = Encoding.UTF8.GetBytes(readerNames[i] + "\0");
                    names[i] = Marshal.AllocHGlobal(bytes.Length);
                    Marshal.Copy(bytes, 0, names[i], bytes.Length);
                    Marshal.Copy(new byte[size], 0, mem + i * size, size);
                    Marshal.WriteIntPtr(mem + i * size, names[i]);
                }
                var rc = Native.Err(Native.SCardGetStatusChange(Handle, IntPtr.Zero, mem, new IntPtr(readerNames.Length)));
                if (rc != SCardError.Success) throw new PCSCException(rc, SCardHelper.StringifyError(rc));
                for (int i = 0; i < readerNames.Length; i++)
                {
                    IntPtr st = mem + i * size;
                    long atrLen = Math.Min(Marshal.ReadIntPtr(st, Native.OffCbAtr).ToInt64(), Native.AtrSize);
                    var atr = new byte[atrLen];
                    Marshal.Copy(st + Native.OffAtr, atr, 0, atr.Length);
                    states[i] = new SCardReaderState
                    {
                        ReaderName = readerNames[i],
                        EventState = (SCRState)(Marshal.ReadIntPtr(st, Native.OffEventState).ToInt64() & 0xFFFF),
                        Atr = atr.Length > 0 ? atr : null
                    };
                }
                return states;
            }
            finally
            {
                foreach (var p in names) if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
                Marshal.FreeHGlobal(mem);
            }
        }
    }

    public class SCardReaderState : IDisposable
    {
        public string ReaderName { get; internal set; }
        public SCRState EventState { get; internal set; }
        public byte[] Atr { get; internal set; }

        /// <summary>
        /// Dispose does nothing here because this state keeps only managed copies of the name,
        /// flags and ATR; pcsc-sharp's reader state frees unmanaged memory in Dispose.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>
    /// Unlike pcsc-sharp's SCardReader, which implements IDisposable, this class has neither
    /// Disconnect nor Dispose, so it never releases the card handle that Connect obtains.
    /// </summary>
    public class SCardReader
    {
        readonly SCardContext context;
        IntPtr card;

        public SCardReader(SCardContext context) { this.context = context; }

        public SCardProtocol ActiveProtocol { get; private set; }

        public SCardError Connect(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
        {
            IntPtr protocol;
            var rc = Native.Err(Native.SCardConnect(context.Handle, Encoding.UTF8.GetBytes(readerName + "\0"),
                new IntPtr((int)mode), new IntPtr((int)preferredProtocol), out card, out protocol));
            ActiveProtocol = rc == SCardError.Success ? (SCardProtocol)(int)protocol.ToInt64() : SCardProtocol.Unset;
            return rc;
        }

        // The receive buffer is cut to the length the card answered.
        public SCardError Transmit(IntPtr sendPci, byte[] sendBuffer, ref byte[] receiveBuffer)
        {
            IntPtr len = new IntPtr(receiveBuffer.Length);
            var rc = Native.Err(Native.SCardTransmit(card, sendPci, sendBuffer, new IntPtr(sendBuffer.Length), IntPtr.Zero, receiveBuffer, ref len));
            if (rc == SCardError.Success && len.ToInt64() < receiveBuffer.Length)
                Array.Resize(ref receiveBuffer, (int)len.ToInt64());
            return rc;
        }
    }
}
