// Stand-in for pcsc-sharp (namespace PCSC): the enums, the error helper, the exception and the
// protocol control structures that PCSC_Lib uses, with pcsc-lite's values.
using System;
using System.Runtime.InteropServices;

namespace PCSC
{
    public enum SCardError
    {
        Success = 0,
        ProtocolMismatch = unchecked((int)0x8010000F),
        NoReadersAvailable = unchecked((int)0x8010002E),
    }

    public enum SCardScope { System = 2 }

    public enum SCardShareMode { Shared = 2 }

    [Flags]
    public enum SCardProtocol { Unset = 0, T0 = 1, T1 = 2, Any = T0 | T1 }

    [Flags]
    public enum SCRState
    {
        Unaware = 0, Ignore = 0x1, Changed = 0x2, Unknown = 0x4, Unavailable = 0x8, Empty = 0x10,
        Present = 0x20, AtrMatch = 0x40, Exclusive = 0x80, InUse = 0x100, Mute = 0x200, Unpowered = 0x400
    }

    public static class SCardHelper
    {
        // pcsc-lite's own text for the error code.
        public static string StringifyError(SCardError error)
        {
            return Marshal.PtrToStringAnsi(Native.pcsc_stringify_error(new IntPtr((long)(uint)error)));
        }
    }

    public class PCSCException : Exception
    {
        public PCSCException(SCardError error, string message) : base(message) { }
    }

    // SCARD_IO_REQUEST { DWORD dwProtocol; DWORD cbPciLength; } as pcsc-lite's g_rgSCardT0Pci/T1Pci.
    public static class SCardPCI
    {
        public static readonly IntPtr T0 = Make(SCardProtocol.T0);
        public static readonly IntPtr T1 = Make(SCardProtocol.T1);

        static IntPtr Make(SCardProtocol protocol)
        {
            IntPtr pci = Marshal.AllocHGlobal(2 * IntPtr.Size);
            Marshal.WriteIntPtr(pci, 0, new IntPtr((long)protocol));
            Marshal.WriteIntPtr(pci, IntPtr.Size, new IntPtr(2 * IntPtr.Size));
            return pci;
        }
    }
}
