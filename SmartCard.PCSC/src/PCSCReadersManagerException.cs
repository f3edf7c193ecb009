using System;

// Namespace
namespace SmartCard.PCSC
{
	/// <summary>
	/// Errors which aren't based on the SCDRET_X represent PCSCReadersManagerException exceptions. 
	/// 
	/// <strong>Reference:</strong> 
	/// Smartcard and PC/SC Connection Class 
	/// </summary>
	[Serializable]
	public class PCSCReadersManagerException : ApplicationException
	{
		/// <summary>
		/// Constructs a new PCSCReadersManagerException with no specified detail 
		/// message and no cause.
		/// </summary>
		public PCSCReadersManagerException() : base()
		{
		}

		/// <summary>
		/// Constructs a new PCSCReadersManagerException specifying a detail message. 
		/// </summary>
		/// <param name="message">the detail message  </param>
		public PCSCReadersManagerException(string message) : base(message)
		{
		}

		/// <summary>
		/// Constructs a new PCSCReadersManagerException specifying a cause. 
		/// </summary>
		/// <param name="innerException">cause of the exception</param>
		public PCSCReadersManagerException(Exception innerException) : base(innerException.Message, innerException)
		{
		}

		/// <summary>
		/// Constructs a new PCSCReadersManagerException specifying a detail message 
		/// and a cause. 
		/// </summary>
		/// <param name="message">the detail message</param>
		/// <param name="innerException">cause of the exception</param>
		public PCSCReadersManagerException(string message, Exception innerException) : base(message, innerException)
		{
		}
	
	}
}
