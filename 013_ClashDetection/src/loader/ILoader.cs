using System;

namespace loader
{

	/// <summary>
	/// UNKNOWN_ERROR is 0, so a default value reads as a failure, never as SUCCESS.
	/// </summary>
	public enum CdeResult
	{
		UNKNOWN_ERROR,
		SUCCESS,
		OFFLINE,
		NO_ACCESS,
		SERVER_ERROR,
		SHEET_BODY_NULL,
		NO_LOGIN
	}
	
	/// <summary>
	/// Stops an in-progress operation.
	/// </summary>
	public interface ICancelable
	{
		void Cancel();
	}
	
	/// <summary>
	/// Can be used to load data. Some modules use it, evenif no caches is rly used for implementation.
	/// </summary>
	/// <typeparam name="DATA">type of data to get</typeparam>
	public interface ICacheLoader<DATA>: ILoader<DATA>{
		bool HasCache();
	}

	/// <summary>
	/// The callback receives either data or an error.
	/// </summary>
	public interface ILoader<DATA, ERROR>
	{
		void Load(Action<DATA, ERROR> loadHandler);
	}
	
	public interface ILoader<DATA>
	{
		void Load(Action<DATA> loadHandler);
	}
	
	/// <summary>
	/// The file result is nullable, so it is empty when loading failed.
	/// </summary>
	public interface ICdeFileResult : IHasDataOrCdeResult<FileLoadResult?> {}
}
