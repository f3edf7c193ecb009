/*
 * Wraps a PC/SC resource manager context so that closing it calls SCardReleaseContext.
 */
using System.Runtime.InteropServices;

namespace SmartCard.PCSC.Native
{
	public class PCSCReaderManagerSafeContext : SafeHandle
	{
		public PCSCReaderManagerSafeContext(System.IntPtr handle, bool ownsHandle)
			: base(handle, ownsHandle)
		{
			this.handle = handle;
		}

		public override bool IsInvalid
		{
			get { return handle == System.IntPtr.Zero; }
		}

		protected override bool ReleaseHandle()
		{
			if (IsInvalid)
			{
				return false;
			}

			var result = Native.SCardReleaseContext(handle);
			// Zeroing the field makes IsInvalid true afterwards, so a later release call returns
			// false instead of releasing again.
			handle = System.IntPtr.Zero;
			return result == PCSC_ERRORS.SCARD_S_SUCCESS;
		}

		public System.IntPtr Handle
		{
			get { return handle; }
		}
	}
}
