/*
 * Base for asynchronous processes. The constructor stores a finalizer callback and starts the
 * process at zero progress, with a Started result and not completed. Subclasses update the
 * protected-set status properties.
 */
using amazon.lib;
using System;


namespace async
{
	public abstract class BaseProcess : IAsyncProcess
	{
		public BaseProcess(Action<IAsyncProcess> finalizer)
		{
			FinaliserAction = finalizer;

			Progress = 0f;
			Result = new ResultInfo(amazon.lib.Result.Started);
			IsCompleted = false;
		}

		private Action<IAsyncProcess> FinaliserAction;

		// Implement IDisposable.
		public virtual void Dispose()
		{
			// Dispose passes this instance to the finalizer; a null finalizer is skipped.
			FinaliserAction?.Invoke(this);
		}

		public float Progress { get; protected set; }

		public string Operation { get; protected set; }
		public string Details { get; protected set; }

		public ResultInfo Result { get; protected set; }
		public bool IsCompleted { get; protected set; }
		public object ResultObject { get; protected set; }
	}
}
