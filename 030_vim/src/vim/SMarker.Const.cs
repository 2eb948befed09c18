// New in the build: written from its callers (the viewer's SceneBuilder writes and reads a marker's or appearance set's visual operations with it).
namespace vim
{
	public partial class SMarker
	{
		/// <summary>
		/// Constants of the stored marker data.
		/// </summary>
		public static class Const
		{
			/// <summary>
			/// Values of VisualOperations.storage_format: how its storage bytes are laid out.
			/// </summary>
			public static class StorageFormat
			{
				/// <summary>
				/// A compressed, serialized VisualOperationsStorage; the only format the viewer reads.
				/// </summary>
				public const int Current = 1;
			}
		}
	}
}
