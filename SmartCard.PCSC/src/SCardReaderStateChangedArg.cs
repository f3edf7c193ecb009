using System;

namespace SmartCard.PCSC
{
	/// <summary>
	/// Enables a reader to indicate that its state has changed.
	/// </summary>
	public class SCardReaderStateChangedArg : EventArgs
	{
		#region	Attributes

		private SCARDREADERSTATE _state;
		#endregion

		#region	Constructor
		/// <summary>
		/// The state is a flags value and may combine bits, e.g. STATE_PRESENT|STATE_INUSE =
		/// 0x0120.
		/// </summary>
		public SCardReaderStateChangedArg(SCARDREADERSTATE state)
		{
			this._state = state;
		}
		#endregion

		#region	Properties

		/// <summary> 
		/// Current Reader State</summary>
		public SCARDREADERSTATE State
		{
			get { return _state; }
		}

		#endregion
	}
}
