using vim;

namespace vimexp
{
	///<summary>common properties for storages</summary>
	public abstract class StorageBase
	{
		/// <summary>
		/// Only derived classes set the path; NodeDataStorage sets it to the database file it
		/// writes.
		/// </summary>
		public string FilePath { get; protected set; }
	}
}
