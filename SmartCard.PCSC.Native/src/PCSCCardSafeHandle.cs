/*
 * Wraps a PC/SC card connection handle so the runtime disconnects it through SCardDisconnect,
 * applying the disposition set last; a zero handle counts as invalid and is not released.
 */
using System.Runtime.InteropServices;

namespace SmartCard.PCSC.Native
{
	public class PCSCCardSafeHandle : SafeHandle
	{
		/// <summary>
		/// Defaults to powering the card down on release, unless callers change Disposition before
		/// the handle closes.
		/// </summary>
		private SCARDDISPOSITION _disposition = SCARDDISPOSITION.UNPOWER_CARD;

		public PCSCCardSafeHandle(System.IntPtr handle, bool ownsHandle)
			: base(handle, ownsHandle)
		{
			this.handle = handle;
		}

		public override bool IsInvalid
		{
			get { return handle == System.IntPtr.Zero; }
		}

		public SCARDDISPOSITION Disposition
		{
			get { return _disposition; }
			set { _disposition = value; }
		}

		protected override bool ReleaseHandle()
		{
			return Native.SCardDisconnect(handle, (uint) _disposition) == PCSC_ERRORS.SCARD_S_SUCCESS;
		}

		public System.IntPtr Handle
		{
			get { return handle; }
		}
	}
}
