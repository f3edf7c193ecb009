namespace SmartCard.PCSC
{
	/// <summary>
	/// PC/SC return codes (values of the PC/SC standard).
	/// </summary>
	public static class PCSC_ERRORS
	{
		/// <summary>No error was encountered.</summary>
		public const int SCARD_S_SUCCESS = 0;
		/// <summary>Cannot find a smart card reader.</summary>
		public const int SCARD_E_NO_READERS_AVAILABLE = unchecked((int)0x8010002E);
	}
}
