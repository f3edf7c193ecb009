namespace SmartCard.PCSC
{
	/// <summary>
	/// Represents the SCARD_SCOPE_X Smartcard Subsystem Scope 
	/// (Readers Context Scope).
	/// </summary>
	public enum READERSCONTEXTSCOPE
	{
		/// <summary>The context is a user context, and any database 
		/// operations are performed within the domain of the user.</summary>
		SCOPE_USER = 0,

		/// <summary>The context is that of the current terminal, 
		/// and any database operations are performed within the 
		/// domain of that terminal. (The calling application must 
		/// have appropriate access permissions for any database actions) </summary>
		SCOPE_TERMINAL = SCOPE_USER + 1,

		/// <summary>The context is the system context, and any 
		/// database operations are performed within the domain 
		/// of the system.(The calling application must have 
		/// appropriate access permissions for any database actions)</summary>
		SCOPE_SYSTEM = 2
	}


	/// <summary>	
	/// SCARDPROTOCOL SCARD_X represents the SCARD_PROTOCOL_X
	/// smart card protocol standard.
	/// </summary>
	public enum SCARDPROTOCOL
	{
		/// <summary>
		/// These values match PC/SC SCARD_PROTOCOL_T0 (1) and T1 (2). Without a Flags attribute,
		/// T0|T1 = 3 prints as "3" rather than as a name.
		/// </summary>
		PROTOCOL_UNDEFINED = 0,
		PROTOCOL_T0 = 1,
		PROTOCOL_T1 = 2
	}


	/// <summary>
	/// Represents the SCARD_STATE_X SmartCard state.
	/// </summary>
	[System.Flags]
	public enum SCARDREADERSTATE
	{
		/// <summary>
		/// This is a flags enum, so states combine, e.g. STATE_PRESENT|STATE_INUSE = 0x0120.
		/// STATE_UNAWARE is 0, so HasFlag(STATE_UNAWARE) is true for every value; test it with ==
		/// instead.
		/// </summary>
		STATE_UNAWARE = 0x0000,
		STATE_IGNORE = 0x0001,
		STATE_CHANGED = 0x0002,
		STATE_UNKNOWN = 0x0004,
		STATE_UNAVAILABLE = 0x0008,
		STATE_EMPTY = 0x0010,
		STATE_PRESENT = 0x0020,
		STATE_ATRMATCH = 0x0040,
		/// <summary>
		/// In PC/SC, EXCLUSIVE means another application holds the card exclusively, while INUSE
		/// means other applications use it and it may be shared.
		/// </summary>
		STATE_EXCLUSIVE = 0x0080,
		STATE_INUSE = 0x0100,
		STATE_MUTE = 0x0200,
		STATE_UNPOWERED = 0x0400
	}



	/// <summary>
	/// Represents the SCARD_SHARE_X sharing type for a reader.
	/// </summary>
	public enum SCARDSHAREMODE
	{
		/// <summary>
		/// Exclusive access
		/// </summary>
		SHARE_EXCLUSIVE = 1,

		/// <summary>
		/// Shared access
		/// </summary>
		SHARE_SHARED = 2,

		/// <summary>
		/// Direct access
		/// </summary>
		SHARE_DIRECT = 3
	}



	/// <summary>
	/// Represents the SCARD_LEAVE_X (and SCARD_EJECT_X) mode that 
	/// indicates how to leave the smart card during the disconnect process.
	/// </summary>
	public enum SCARDDISPOSITION
	{
		/// <summary>
		/// Lets the card in the current state.
		/// </summary>
		LEAVE_CARD = 0,

		/// <summary>
		/// Sends the reader an IOCTL_SMARTCARD_RESET command upon 
		/// closing the smart card handle.
		/// </summary>
		RESET_CARD,

		/// <summary>
		/// Powers down the smart card upon closing the handle.
		/// </summary>
		UNPOWER_CARD,

		/// <summary>
		/// Ejects the smart card from the reader upon closing 
		/// the smart card handle.
		/// </summary>
		EJECT_CARD
	}
}
