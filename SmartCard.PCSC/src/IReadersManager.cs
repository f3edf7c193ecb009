using System.Collections;

namespace SmartCard.PCSC
{
	// Interfaces
	/// <summary>
	/// The PC/SC smart card standard allows the reader to be 
	/// connected in exclusive or in shared mode. 
	/// Hence, for allowing multiple use of the smart card 
	/// readers, the SmartCard.PCSC library use the "Readers Context" 
	/// object which represents the resource manager session, allowing 
	/// multiple programs to access common PC/SC smart card readers.  
	/// 	
	/// <strong>Reference:</strong> http://www.pcscworkgroup.com
	/// </summary>
	public interface IReadersManager : IEnumerable
	{
		/// <summary>Enstablish a new context</summary>
		/// <param name="scope">Readers Context Scope</param>
		void EstablishContext(READERSCONTEXTSCOPE scope);

		/// <summary>Release context</summary>
		void ReleaseContext();

		/// <summary>Gets number of readers connected to the machine</summary>
		int ReadersCount
		{
			get;
		}

		/// <summary>Gets access to SmartCard readers</summary>
		ISCard this[string readerName]
		{
			// Readers are addressed by name rather than by position. The interface is also
			// IEnumerable, for walking every reader.
			get;
		}
	}
}
