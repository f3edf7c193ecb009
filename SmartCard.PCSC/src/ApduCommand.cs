using System;
using System.Text;

namespace SmartCard.PCSC
{
	/// <summary>
	/// Implements the ISO-7816-4 Standard APDU Command.
	/// 
	/// <strong>Reference:</strong> ISO-7816-4 Standard.
	/// </summary>
	public class ApduCommand : IAPDUCommandExtended
	{
		#region	Attributes

		/// <summary>
		/// APDU Class
		/// </summary>
		private byte _cla;

		/// <summary>
		/// APDU Instruction
		/// </summary>
		private byte _ins;

		/// <summary>
		/// APDU Parameter 1
		/// </summary>
		private byte _p1;

		/// <summary>
		/// APDU Parameter 2
		/// </summary>
		private byte _p2;

		/// <summary>
		/// APDU Lenght
		/// </summary>
		private byte _lc;

		/// <summary>
		/// APDU Extended Lenght
		/// </summary>
		private short _lc_ex;

		/// <summary>
		/// Response Lenght
		/// </summary>
		private short _le;

		/// <summary>
		/// Response Data
		/// </summary>
		private byte[] _data;

		#endregion

		#region	Constructor

		/// <summary>	
		/// Constructs an ApduCommand
		/// </summary>
		public ApduCommand()
		{
		}

		/// <summary>	
		/// Constructs an ApduCommand
		/// </summary>
		/// <param name="CLA">CLA</param>
		/// <param name="INS">INS</param>
		/// <param name="P1">P1</param>
		/// <param name="P2">P2</param>
		/// <param name="Lc">Lc</param>
		/// <param name="Le">Le</param>
		/// <param name="Data">APDU Data</param>
		public ApduCommand(byte CLA, byte INS, byte P1, byte P2, byte Lc, short Le, byte[] Data)
		{
			this._cla = CLA;
			this._ins = INS;
			this._p1 = P1;
			this._p2 = P2;
			this._lc = Lc;
			// Le is a short, not a byte, so 256 (0x100) fits. ToString's X2 format sets only a
			// minimum width, so 256 prints as "100".
			this._le = Le; // Accept 0x100=256
			// The array reference is stored, not copied, so later changes to the caller's array
			// show up here.
			this._data = Data;
		}

		/// <summary>	
		/// Constructs an ApduCommand
		/// </summary>
		/// <param name="CLA">CLA</param>
		/// <param name="INS">INS</param>
		/// <param name="P1">P1</param>
		/// <param name="P2">P2</param>
		/// <param name="Lc">Extended Lc</param>
		/// <param name="Le">Le</param>
		/// <param name="Data">APDU Data</param>
		public ApduCommand(byte CLA, byte INS, byte P1, byte P2, short Lc, short Le, byte[] Data)
		{
			this._cla = CLA;
			this._ins = INS;
			this._p1 = P1;
			this._p2 = P2;
			// Only the extended length is set here; _lc keeps its default of 0, and that is what
			// ToString prints as Lc.
			this._lc_ex = Lc;
			this._le = Le; // Accept 0x100=256
			this._data = Data;
		}

		#endregion

		#region	Properties

		/// <summary>	
		/// APDU Class
		/// </summary>
		public byte CLA
		{
			get { return _cla; }
			set { _cla = value; }
		}

		/// <summary>	
		/// APDU Instruction
		/// </summary>
		public byte INS
		{
			get { return _ins; }
			set { _ins = value; }
		}

		/// <summary>	
		/// APDU Parameter 1
		/// </summary>
		public byte P1
		{
			get { return _p1; }
			set { _p1 = value; }
		}

		/// <summary>	
		/// APDU Parameter 2
		/// </summary>
		public byte P2
		{
			get { return _p2; }
			set { _p2 = value; }
		}

		/// <summary>	
		/// APDU Lenght
		/// </summary>
		public byte Lc
		{
			get { return _lc; }
			set { _lc = value; }
		}

		/// <summary>	
		/// APDU Extended Lenght
		/// </summary>
		public short LcEx
		{
			get { return _lc_ex; }
			set { _lc_ex = value; }
		}

		/// <summary>	
		/// Response Lenght
		/// </summary>
		public short Le
		{
			get { return _le; }
			set { _le = value; }
		}

		/// <summary>	
		/// Response Data
		/// </summary>
		public byte[] Data
		{
			get { return _data; }
			set { _data = value; }
		}

		#endregion

		#region	Public Methods
		/// <summary>	
		/// Returns the APDU command as string
		/// </summary>
		/// <returns>string</returns>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			// Example: CLA 0x00, INS 0xA4, P1 0x04, P2 0x00, Lc 7 gives "CLA:00 INS:A4 P1:04 P2:00
			// Lc:07".
			sb.AppendFormat("CLA:{0:X2} INS:{1:X2} P1:{2:X2} P2:{3:X2} Lc:{4:X2}", _cla, _ins, _p1, _p2, _lc);
			// A negative Le is left out of the text. Le 0 is printed, and 0 is also what the empty
			// constructor leaves.
			if (_le > -1)
			{
				sb.AppendFormat(" Le:{0:X2}", _le);
			}
			if (_data != null && _data.Length > 0)
			{
				// BitConverter gives hyphen-separated hex pairs, e.g. {0x01, 0xAB} becomes
				// "01-AB".
				sb.AppendFormat(" Data:{0}", BitConverter.ToString(_data));
			}

			return sb.ToString();
		}
		#endregion
	}
}
