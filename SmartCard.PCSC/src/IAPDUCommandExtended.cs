namespace SmartCard.PCSC
{
	// Interfaces

	/// <summary>
	/// The IAPDUCommandExtended interface represents the APDU extended command 
	/// that is sent to a smartcard. For more information check the ISO7816-4
	/// standard which is available on web.
	/// </summary>
	public interface IAPDUCommandExtended : IAPDUCommand
	{
		#region	Properties

		/// <summary>	
		/// APDU Extended Lenght
		/// </summary>
		short LcEx
		{
			// LcEx is a signed short, so only lengths up to 32767 can be held as positive values.
			get;
			set;
		}

		#endregion
	}
}
