// New in the build: written from its callers (CancelableLoaderWrapper implements it; the settings transfer's
// OptionsPicker and ImportSettingsController hold their rights requests through it).
namespace loader
{
	/// <summary>
	/// A load that can be cancelled before its result arrives.
	/// </summary>
	public interface ICancelableLoader<DATA> : ILoader<DATA>, ICancelable
	{
	}
}
