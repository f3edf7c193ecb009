using System;
using System.Runtime.Serialization;

// Namespace
namespace SmartCard.PCSC
{
	/// <summary>
	/// Errors which aren't based on the SCDRET_X represent PCSCCardException exceptions. 
	/// 
	/// <strong>Reference:</strong> 
	/// Smartcard and PC/SC Connection Class 
	/// </summary>
	[Serializable]
	public class PCSCCardException : ApplicationException
	{
		/// <summary>
		/// Constructs a new PCSCCardException with no specified detail message 
		/// and no cause.
		/// </summary>
		public PCSCCardException() : base()
		{
		}

		/// <summary>
		/// Constructs a new PCSCCardException specifying a detail message. 
		/// </summary>
		/// <param name="message">the detail message  </param>
		public PCSCCardException(string message) : base(message)
		{
		}

		/// <summary>
		/// Constructs a new PCSCCardException specifying a cause. 
		/// </summary>
		/// <param name="innerException">cause of the exception</param>
		public PCSCCardException(Exception innerException) : base(innerException.Message, innerException)
		{
		}

		/// <summary>
		/// Constructs a new PCSCCardException specifying a detail message 
		/// and a cause. 
		/// </summary>
		/// <param name="message">the detail message</param>
		/// <param name="innerException">cause of the exception</param>
		public PCSCCardException(string message, Exception innerException) : base(message, innerException)
		{
		}

		/// <summary>
		/// Constructs a new PCSCCardException serializing a detail info 
		/// and a context stream.
		/// </summary>
		/// <param name="info">info</param>
		/// <param name="context">stream</param>
		public PCSCCardException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

	}
}
