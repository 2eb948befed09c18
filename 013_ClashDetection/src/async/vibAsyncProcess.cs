/*
 * Tracks work done elsewhere: Progress and Details read live from the ProgressAsync tracker. The
 * caller ends the process by passing its result to Finish, which sets Result and IsCompleted.
 */
using amazon.lib;
using ralveto;
using Object = UnityEngine.Object;

namespace async
{
	public sealed class vibAsyncProcess : IAsyncProcess
	{
		public float Progress => Process.Get();
		public string Operation { get; private set; }
		public string Details
		{
			get
			{
				// Get hands back the current sub-message through its out parameter, and that text
				// becomes Details.
				Process.Get(out var submsg);
				return submsg;
			}
		}

		public ResultInfo Result { get; private set; }
		public object ResultObject => null;
		public bool IsCompleted { get; private set; }

		public ProgressAsyncInterface Process { get; private set; }

		public vibAsyncProcess()
		{
			Result = new ResultInfo(amazon.lib.Result.Started);
			IsCompleted = false;

			// No update callback: a worker writes the tracker and the UI thread reads it.
			Process = new ProgressAsync(null); 
		}

		public void Finish(ResultInfo result)
		{
			Result = result;
			IsCompleted = true;
		}

		public void Dispose()
		{
		}
	}
}
