namespace SmartCard.PCSC
{
	// Interfaces

	/// <summary>
	/// The IAPDUAnswer interface represents the APDU answer which normally
	/// is sent by the smartcard to the PC. For more information check the 
	/// ISO7816-4 standard which is available on web.
	/// </summary>
	public interface IAPDUAnswer
	{
		#region	Properties

		/// <summary>	
		/// APDU Status Byte 1
		/// </summary>
		byte SW1
		{
			get;
			set;
		}

		/// <summary>	
		/// APDU Status Byte 2
		/// </summary>
		byte SW2
		{
			get;
			set;
		}

		/// <summary>	
		/// APDU Data Response
		/// </summary>
		byte[] Data
		{
			// Data holds the response body only; the two status bytes are kept apart in SW1 and
			// SW2.
			get;
			set;
		}

		#endregion
	}
}
