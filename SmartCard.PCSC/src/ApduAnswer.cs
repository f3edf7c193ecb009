using System;
using System.Text;

// Namespace
namespace SmartCard.PCSC
{
	/// <summary>
	/// Implements the ISO-7816-4 Standard APDU Answer.
	/// 
	/// <strong>Reference:</strong> ISO-7816-4 Standard.
	/// </summary>
	public class ApduAnswer : IAPDUAnswer
	{
		#region	Attributes

		/// <summary>
		/// APDU Status Byte 1
		/// </summary>
		private byte _sw1;

		/// <summary>
		/// APDU Status Byte 2
		/// </summary>
		private byte _sw2;

		/// <summary>
		/// APDU Data Response
		/// </summary>
		private byte[] _data;

		#endregion

		#region	Constructor

		/// <summary>	
		/// Constructs an ApduAnswer
		/// </summary>
		public ApduAnswer()
		{
		}

		/// <summary>	
		/// Constructs an ApduAnswer
		/// </summary>
		/// <param name="SW1">APDU Status Byte 1</param>
		/// <param name="SW2">APDU Status Byte 2</param>
		/// <param name="Data">APDU Data Response</param>
		public ApduAnswer(byte SW1, byte SW2, byte[] Data)
		{
			this._sw1 = SW1;
			this._sw2 = SW2;
			// The array reference is kept as given; a null Data is accepted and ToString skips it.
			this._data = Data;
		}

		#endregion

		#region	Properties

		/// <summary>	
		/// APDU Status Byte 1
		/// </summary>
		public byte SW1
		{
			get { return _sw1; }
			set { _sw1 = value; }
		}

		/// <summary>	
		/// APDU Status Byte 2
		/// </summary>
		public byte SW2
		{
			get { return _sw2; }
			set { _sw2 = value; }
		}

		/// <summary>	
		/// APDU Data Response
		/// </summary>
		public byte[] Data
		{
			get { return _data; }
			set { _data = value; }
		}

		#endregion

		#region	Public Methods
		/// <summary>	
		/// Returns the APDU answer as a String
		/// </summary>
		/// <returns>string</returns>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			// Both status bytes are always printed, two hex digits each, e.g. "SW1:90 SW2:00".
			sb.AppendFormat("SW1:{0:X2} SW2:{1:X2}", _sw1, _sw2);
			// Data is appended only when it is non-null and non-empty, so a status-only answer
			// prints just SW1 and SW2.
			if (_data != null && _data.Length > 0)
			{
				sb.AppendFormat(" Data:{0}", BitConverter.ToString(_data));
			}

			return sb.ToString();
		}
		#endregion
	}
}
