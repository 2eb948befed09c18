// New in the build: written from its callers (vim/ImportLocalLocationExtensions.cs).
namespace ralveto.src
{
	/// <summary>
	/// Constants shared across the project code.
	/// </summary>
	public static class ConstGlobal
	{
		/// <summary>
		/// Values of ImportLocalLocation.days_of_week: bits Sunday = 1 up to Saturday = 64, none = 0.
		/// </summary>
		public static class import_days_enum
		{
			public const int none = 0;
		}
	}
}
