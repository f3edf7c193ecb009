namespace SmartCard.PCSC
{

	/// <summary>
	/// The IAPDUCommand interface represents the APDU command that normally
	/// is sent to a smartcard using a smartcard reader. For more information
	/// check the ISO7816-4 standard which is available on web.
	/// </summary>
	public interface IAPDUCommand
	{
		#region	Properties
		/// <summary>	
		/// APDU Class
		/// </summary>
		byte CLA
		{
			get;
			set;
		}

		/// <summary>	
		/// APDU Instruction
		/// </summary>
		byte INS
		{
			get;
			set;
		}

		/// <summary>	
		/// APDU Parameter 1
		/// </summary>
		byte P1
		{
			get;
			set;
		}

		/// <summary>	
		/// APDU Parameter 2
		/// </summary>
		byte P2
		{
			get;
			set;
		}

		/// <summary>	
		/// APDU Lenght
		/// </summary>
		byte Lc
		{
			// Lc is a byte, so this short form carries at most 255 data bytes; longer data needs
			// IAPDUCommandExtended.LcEx.
			get;
			set;
		}

		/// <summary>	
		/// Response Lenght
		/// </summary>
		short Le
		{
			// Le is a short so it can hold 256; ApduCommand.ToString treats a negative value as no
			// Le.
			get;
			set;
		}

		/// <summary>	
		/// Response Data
		/// </summary>
		byte[] Data
		{
			get;
			set;
		}

		#endregion
	}
}
