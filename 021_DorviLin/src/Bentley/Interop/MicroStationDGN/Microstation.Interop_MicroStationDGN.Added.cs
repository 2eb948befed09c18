namespace Bentley.Interop.MicroStationDGN
{
	// COM interop types that the plug-in names and the embedded subset beside this file lacks: plain
	// interfaces with only the members the plug-in calls (the host's Application object reaches the
	// plug-in as Utilities.ComApp).

	public interface Application
	{
		DesignFile ActiveDesignFile { get; }
		ModelReference ActiveModelReference { get; }
		string Version { get; }
		DesignFile OpenDesignFile(string DesignFileName, bool ReadOnly, MsdV7Action V7Action);
	}

	public interface View
	{
		int Index { get; }
	}

	public interface Cell : Element
	{
	}

	public interface Attachment : ModelReference
	{
		bool ElementsLocatable { get; set; }
		string AttachName { get; }
	}
}
