#pragma warning disable CS1591

namespace Notifier.protocol
{
	/// <summary>
	/// Codes shared by the preset operations (issue presets, filter presets).
	/// </summary>
	public static class PresetsOperation
	{
		public enum Code
		{
			REQUEST = 1,
			DATA = 2,
			ERROR = 3,
		}
	}
}
