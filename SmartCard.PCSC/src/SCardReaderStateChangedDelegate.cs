namespace SmartCard.PCSC
{
	/// <summary>
	/// Represents the method that will handle the SCardReaderStateChanged event.
	/// </summary>
	public delegate void SCardReaderStateChangedDelegate(object sender, SCardReaderStateChangedArg e);
}
