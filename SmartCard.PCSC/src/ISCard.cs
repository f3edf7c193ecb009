using System;

namespace SmartCard.PCSC
{
	/// <summary>
	/// The ISCard interface represents the smart card interface object 
	/// and it is used to communicate and control the smart card and 
	/// smart card readers.
	/// </summary>
	public interface ISCard : IDisposable
	{
		#region	Methods

		/// <summary> Enstablish a connection to a named reader </summary>
		/// <param name="shareMode"> Card sharing mode </param>
		/// <param name="protocol"> Supported protocols </param>
		/// <param name="connectType">The connection type by SCARD_STATE_X bitmask</param>
		/// <returns> The card's current ATR</returns>
		string Connect(SCARDSHAREMODE shareMode, SCARDPROTOCOL protocol, uint connectType);

		/// <summary> Establish a connection to a named reader </summary>
		/// <param name="shareMode"> Card sharing mode </param> 
		/// <param name="protocol"> Supported protocols </param> 
		/// <returns>Answer to Reset - ATR</returns> 
		string Connect(SCARDSHAREMODE shareMode, SCARDPROTOCOL protocol);

		/// <summary> Disconnects from a named reader</summary> 
		/// <param name="disposition"> Action desired when disconnecting </param> 
		void Disconnect(SCARDDISPOSITION disposition);

		/// <summary> Reestablishes an existing connection to a named reader.</summary> 
		/// <param name="disposition"> Action desired when disconnecting </param> 
		void Reconnect(SCARDDISPOSITION disposition);

		/// <summary>Sends APDU command to the smart card</summary>
		/// <param name="command">APDU command to be sent</param>
		/// <returns>Smart card answer</returns>
		IAPDUAnswer Transmit(IAPDUCommand command);

		/// <summary>Sends APDU command to the smart card in extended form</summary>
		/// <param name="command">Extended command to be sent. <see cref="IAPDUCommandExtended"/></param>
		/// <returns>Smart card answer. <see cref="IAPDUAnswer"/></returns>
		IAPDUAnswer TransmitExtended(IAPDUCommandExtended command);

		/// <summary><para>Sends a command directly to the IFD Handler (reader driver) to be processed by the reader.</para>
		/// <para>This is useful for creating client side reader functions including 
		/// resetting the reader , PIN pad and biometrics.</para>
		/// </summary>
		/// <param name="nControlCode">The control code for the operation. This value identifies the specific operation to be performed.</param> 
		/// <param name="input">The data buffer from which data is accessed. 
		/// if there is no input data, pass a zero-length array for the data type, e.g. New byte[0] </param>
		/// <param name="output">The output data buffer response from the IFD Handler. 
		/// This parameter must not be null, even if your control code does not require output. 
		/// If your call to the control method does not require output, pass a zero-length array for the data type, e.g. New byte(0) </param>
		void Control(int nControlCode, byte[] input, out byte[] output);

		/// <summary> Sends the APDU command directly to the card.</summary>
		/// <param name="CLA">APDU Class </param> 
		/// <param name="INS">APDU Instruction </param> 
		/// <param name="P1">APDU Parameter 1</param>
		/// <param name="P2">APDU Parameter 2</param> 
		/// <param name="Lc">APDU Length</param>
		/// <param name="Le">Response Length </param> 
		/// <param name="Data">APDU Data to be transmited</param>
		/// <returns>APDU Response from card</returns>
		IAPDUAnswer RunCommand(byte CLA, byte INS, byte P1, byte P2, byte Lc, short Le, byte[] Data = null);

		/// <summary> Sends the extended form of the APDU command directly to the card.</summary>
		/// <param name="CLA">APDU Class </param> 
		/// <param name="INS">APDU Instruction </param> 
		/// <param name="P1">APDU Parameter 1</param>
		/// <param name="P2">APDU Parameter 2</param> 
		/// <param name="Lc">APDU Length (Extended)</param>
		/// <param name="Le">Response Length (Extended)</param> 
		/// <param name="Data">APDU Data to be transmited</param>
		/// <returns>APDU Response from card</returns>
		IAPDUAnswer RunCommandExtended(byte CLA, byte INS, byte P1, byte P2, short Lc, short Le, byte[] Data);

		/// <summary>Establishes exclusive access</summary>
		void BeginTransaction();

		/// <summary>Ends exclusive access</summary>
		/// <param name="disposition">Action to take when ending</param>
		void EndTransaction(SCARDDISPOSITION disposition);

		/// <summary>Gets the current state of the reader</summary>
		/// <param name="waitUntilChange">Wait for a change?</param>
		/// <returns>SCARD_STATE_X constant</returns>
		uint GetState(bool waitUntilChange);
		#endregion

		#region	Properties

		/// <summary>
		/// Reader Name
		/// </summary>
		string ReaderName
		{
			// Per PC/SC, Transmit, Control, Reconnect and the transaction calls work on the card
			// handle opened by Connect, so Connect comes first. Each BeginTransaction needs a
			// matching EndTransaction, whose disposition decides how the card is left.
			get;
		}

		/// <summary>
		/// Typically up to 32 byte long reset answer
		/// </summary>
		string Atr
		{
			// The ATR is held as a string, the same type Connect returns, not as raw bytes.
			get;
		}

		/// <summary>
		/// Active Connection Protocol
		/// </summary>
		SCARDPROTOCOL ActiveProtocol
		{
			// This is a single protocol value: SCARDPROTOCOL has no Flags attribute, so T0|T1 (3)
			// has no named member. GetState returns a uint made of SCARD_STATE_X bits that casts
			// to SCARDREADERSTATE, e.g. 0x0020 is STATE_PRESENT.
			get;
		}

		#endregion

		#region	Events

		/// <summary>
		/// This event is generated when the reader's state is changed
		/// </summary>
		event SCardReaderStateChangedDelegate SCardReaderStateChanged;

		#endregion
	}
}
