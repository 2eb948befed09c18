/*
 * Compresses and decompresses files with LZMA2 through the native lzmalib, or through the
 * compressIOS and uncompressIOS delegates on iPad under IL2CPP, and turns native return codes into
 * ResultInfo. Synchronous compression is serialized by a queue of AutoResetEvents, so only one
 * Lzma2Compress runs at a time. Asynchronous decompression builds a CompressTask. On IL2CPP, iPad
 * or Android the task joins a static list that is worked through one task at a time on thread-pool
 * threads; elsewhere it runs straight away on the pool. Each task reports progress and can be
 * cancelled through its ProgressAsyncInterface, and it delivers its result to an answer callback.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using vim;

namespace ralveto
{
	public static class LZMA
	{
		/// <summary>
		/// Native callbacks use this signature. A nonzero return from a CompressProgress callback
		/// is what compressProgressEvent uses to signal cancellation.
		/// </summary>
		public delegate int Compress(IntPtr inHandle, IntPtr outHandle, int threads, CompressProgress progress);
		public static Compress compressIOS; //Из Unity - для IOS
		public delegate int CompressProgress(UInt64 inSize, UInt64 outSize);
		/// <summary>
		/// Under IL2CPP, this static delegate is the one passed to native code when it is set, and
		/// the per-call delegate is stored in curProgressCompress. Because that slot is shared, it
		/// holds only the most recent call's delegate.
		/// </summary>
		public static CompressProgress unityProgressCompress;
		public static CompressProgress curProgressCompress;

		enum LzmaResult : int
		{
			OK = 0,
			ERROR_DATA = 1,
			ERROR_MEM = 2,
			ERROR_CRC = 3,
			ERROR_UNSUPPORTED = 4,
			ERROR_PARAM = 5,
			ERROR_INPUT_EOF = 6,
			ERROR_OUTPUT_EOF = 7,
			ERROR_READ = 8,
			ERROR_WRITE = 9,
			ERROR_PROGRESS = 10,
			ERROR_FAIL = 11,
			ERROR_THREAD = 12,
			ERROR_ARCHIVE = 16,
			ERROR_NO_ARCHIVE = 17,
		}

		const string LibraryPath = "lzmalib";
		[DllImport(LibraryPath)]
		static extern int Lzma2FileCompress(IntPtr inHandlePtr, IntPtr outHandlePtr, int threads, CompressProgress progress);
		[DllImport(LibraryPath)]
		static extern int Lzma2FileUncompress(IntPtr inHandlePtr, IntPtr outHandlePtr, CompressProgress progress);

		[DllImport(LibraryPath)]
		static extern int Lzma2FileCompress_H(IntPtr inHandlePtr, IntPtr outHandlePtr, int threads, CompressProgress progress);
		[DllImport(LibraryPath)]
		static extern int Lzma2FileUncompress_H(IntPtr inHandlePtr, IntPtr outHandlePtr, CompressProgress progress);

		/// <summary>
		/// Works only on Windows, Unity and Mac. Other runtimes return UnexpectedError with no
		/// message or exception.
		/// </summary>
		public static ResultInfo Lzma2Compress(string fromFilePath, string toFilePath, CompressProgress progress = null)
        {
			if ((HostApp.runtime == HostApp.Runtime.Windows || HostApp.runtime == HostApp.Runtime.Unity) || HostApp.runtime == HostApp.Runtime.Mac)
			{
				AutoResetEvent autoResetEvent = new AutoResetEvent(false);
				bool wait = false;
				// Each caller adds its own event. Only the first one in the list runs immediately;
				// any later caller blocks until a finishing caller signals it.
				lock (compressQueue)
				{
					compressQueue.Add(autoResetEvent);
					wait = compressQueue.Count > 1;
				}
				if (wait)
					autoResetEvent.WaitOne();
				try
				{
					ResultInfo res = ResultInfo.Ok;
					Utils.TryIO
					(
						() => {
							using (FileStream fromfile = new FileStream(fromFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
							{
								using (FileStream tofile = new FileStream(toFilePath, FileMode.Create, FileAccess.Write))
								{
									res = lzma2Compress(fromfile, tofile, progress);
								}
							}
						},
						"lzma2Compress",
						true
					);
					return res;
				}
				catch (IOException e)
				{
					return new ResultInfo(Result.IOError, null, e);
				}
				catch (Exception e)
				{
					return new ResultInfo(Result.UnexpectedError, null, e);
				}
				finally
				{
					// Runs on success and on failure alike, so the queue always advances. For
					// example, if A runs while B waits, A's removal leaves B at index 0, and B's
					// event is set.
					lock (compressQueue)
					{
						compressQueue.Remove(autoResetEvent);
						if (compressQueue.Count > 0)
							compressQueue[0].Set();
					}
				}
			}
			else
			{
				return new ResultInfo(Result.UnexpectedError, null, null);
			}
		}

		static List<AutoResetEvent> compressQueue = new List<AutoResetEvent>();

		//Асинхронный экзекутор
		//Параметры
		//fromFilePath, toFilePath - пути к входному и выходному файлу
		//answer - делегат который вызовется по окончании
		//progress - Интерфейс прогресса - может отменить операцию
		//Хоть экзекутор асинхронный, но progress/answer может вызываться в чужом потоке - чтобы в "своем" потоке синхронно обработать все это
		//можно использовать SynchronizationContext
		public static void RequestLzma2Uncompress(string fromFilePath, string toFilePath, Action<ResultInfo> answer = null, ProgressAsyncInterface progress = null, bool answerInMainThread = false)
        {
			var task = new CompressTask(false, fromFilePath, toFilePath, answer, progress, answerInMainThread);

			// True under IL2CPP, on iPad, or on Android, and in those cases the task goes through
			// the serial task list. Otherwise it runs at once on the thread pool, concurrently
			// with other requests.
			if ((HostApp.isIL2CPP == false && HostApp.runtime != HostApp.Runtime.IPad) == false || HostApp.runtime == HostApp.Runtime.Android)
			{
				task.start();
			}
            else
            {
				ThreadPool.QueueUserWorkItem((_state) => 
				{
					// Setting compressProgress before exec marks the task as started, so a later
					// cancel request leaves the task running and stops it through the callback's
					// return value instead.
					task.compressProgress = task.compressProgressEvent;
					task.doAnswer(task.exec());
				});
            }
        }

		/// <summary>
		/// Groups native codes by kind. ERROR_PROGRESS becomes UserCancel, the stream errors become
		/// IOError and ERROR_MEM becomes OutOfMemory. Every other known or unknown code becomes
		/// UnexpectedError. Each result except OK is logged.
		/// </summary>
		static ResultInfo LzmaResult2ResultInfo(int _res)
        {
			LzmaResult res = (LzmaResult)_res;
			ResultInfo info = ResultInfo.Ok;
			switch (res)
			{
                case LzmaResult.OK:
					return ResultInfo.Ok;
                case LzmaResult.ERROR_PROGRESS:
					info = new ResultInfo(Result.UserCancel, null, null);
					break;
                case LzmaResult.ERROR_INPUT_EOF:
                case LzmaResult.ERROR_OUTPUT_EOF:
                case LzmaResult.ERROR_READ:
                case LzmaResult.ERROR_WRITE:
					info = new ResultInfo(Result.IOError, $"Lzma error: {res}", null);
					break;
                case LzmaResult.ERROR_MEM:
					info = new ResultInfo(Result.OutOfMemory, $"Lzma error: {res}", null);
					break;
                case LzmaResult.ERROR_DATA:
                case LzmaResult.ERROR_CRC:
                case LzmaResult.ERROR_UNSUPPORTED:
                case LzmaResult.ERROR_PARAM:
                case LzmaResult.ERROR_FAIL:
                case LzmaResult.ERROR_THREAD:
                case LzmaResult.ERROR_ARCHIVE:
                case LzmaResult.ERROR_NO_ARCHIVE:
					info = new ResultInfo(Result.UnexpectedError, $"Lzma error: {res}", null);
					break;
                default:
					info = new ResultInfo(Result.UnexpectedError, $"Lzma error: {_res}", null);
					break;
            }

			Log.Write("Lzma ResultInfo: {0}, error {1}", info, _res);
			return info;
		}

		static ResultInfo lzma2Compress(FileStream inFile, FileStream outFile, CompressProgress progress = null)
		{
			// Uses one thread fewer than the number of processors, clamped to 1..15. For example,
			// 8 processors give 7 threads, 1 processor gives 1, and 32 give 15.
			int threads = System.Environment.ProcessorCount - 1; //1...15(for lzma2)
			if (threads < 1)
				threads = 1;
			if (threads > 15)
				threads = 15;
			int res = 0;
			if (HostApp.isIL2CPP)
			{
				// When the host has set no static callback, native code receives null, and the
				// progress argument is neither passed nor stored.
				if (unityProgressCompress != null)
				{
					curProgressCompress = progress;
					if (HostApp.runtime == HostApp.Runtime.IPad)
						res = compressIOS(inFile.Handle, outFile.Handle, threads, unityProgressCompress);
					else
						res = Lzma2FileCompress_H(inFile.Handle, outFile.Handle, threads, unityProgressCompress);
				}
				else
				{
					if(HostApp.runtime == HostApp.Runtime.IPad)
						res = compressIOS(inFile.Handle, outFile.Handle, threads, null);
					else
						res = Lzma2FileCompress_H(inFile.Handle, outFile.Handle, threads, null);
				}
			}
			else
			{
				res = Lzma2FileCompress(inFile.Handle, outFile.Handle, threads, progress);
			}
			return LzmaResult2ResultInfo(res);
		}

		public static CompressProgress unityProgressUncompress;
		public static CompressProgress curProgressUncompress;
		public delegate int Uncompress(IntPtr inHandle, IntPtr outHandle, CompressProgress progress);
		public static Uncompress uncompressIOS; //Из Unity - для IOS

		/// <summary>
		/// Follows the same IL2CPP, iPad and static-callback branching as lzma2Compress, without a
		/// thread count.
		/// </summary>
		static ResultInfo lzma2Uncompress(FileStream inFile, FileStream outFile, CompressProgress progress = null)
		{
			int res = 0;
			if (HostApp.isIL2CPP)
			{
				if (unityProgressUncompress != null)
				{
					curProgressUncompress = progress;
					if (HostApp.runtime == HostApp.Runtime.IPad)
						res = uncompressIOS(inFile.Handle, outFile.Handle, unityProgressUncompress);
					else
						res = Lzma2FileUncompress_H(inFile.Handle, outFile.Handle, unityProgressUncompress);
				}
				else
				{
					if (HostApp.runtime == HostApp.Runtime.IPad)
						res = uncompressIOS(inFile.Handle, outFile.Handle, null);
					else
						res = Lzma2FileUncompress_H(inFile.Handle, outFile.Handle, null);
				}
			}
			else
			{
				res = Lzma2FileUncompress(inFile.Handle, outFile.Handle, progress);
			}
			return LzmaResult2ResultInfo(res);
		}


		/// <summary>
		/// Tasks waiting for or running serial decompression. Index 0 is the task being run, or the
		/// next one to run, and all access is under lock(complessTasks).
		/// </summary>
		static List<CompressTask> complessTasks = new List<CompressTask>();

		/// <summary>
		/// Carries one file operation together with its callbacks. compressProgress doubles as a
		/// "started or cancelled" mark: once it is non-null, doTryNext will not run the task and
		/// cancelRequestListener will not end it again.
		/// </summary>
		class CompressTask
        {
			bool compress;
			string fromFilePath, toFilePath;
			Action<ResultInfo> answer;
			public CompressProgress compressProgress;
			ProgressAsyncInterface progress;
			float fromFileLength;
			float prevProgress = -1;
			bool answerInMainThread;

			public CompressTask(bool compress, string fromFilePath, string toFilePath, Action<ResultInfo> answer, ProgressAsyncInterface progress, bool answerInMainThread)
            {
				this.compress = compress;
				this.fromFilePath = fromFilePath;
				this.toFilePath = toFilePath;
				this.answer = answer;
				this.progress = progress;
				this.answerInMainThread = answerInMainThread;
				// Subscribes so that a cancel request can end the task before it starts. end
				// removes the subscription again.
				if (progress != null)
				{
					progress.AddCancelRequestListener(cancelRequestListener);
				}
			}

			/// <summary>
			/// Only the call that makes the list non-empty schedules a worker, because while tasks
			/// remain, end hands off to the next task itself.
			/// </summary>
			public void start()
			{
                lock (complessTasks)
                {
					complessTasks.Add(this);
					if (complessTasks.Count == 1)
						ThreadPool.QueueUserWorkItem((_state) => doTryNext());
                }
			}

			//Intentionally don't thread lock
			public ResultInfo exec()
            {
				try
				{
					using (FileStream fromfile = new FileStream(fromFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						using (FileStream tofile = new FileStream(toFilePath, FileMode.Create, FileAccess.Write))
						{
							// Stored before the native call so compressProgressEvent can turn
							// bytes read into a fraction.
							fromFileLength = fromfile.Length;
							ResultInfo res;
							if (compress)
							{
								res = lzma2Compress(fromfile, tofile, compressProgress);
							}
							else
							{
								res = lzma2Uncompress(fromfile, tofile, compressProgress);
							}
							return res;
						}
					}
				}
				catch (IOException e)
                {
					Log.Write(e.ToString());
					return new ResultInfo(Result.IOError, null, e);
				}
				catch (Exception e)
                {
					Log.Write(e.ToString());
					return new ResultInfo(Result.UnexpectedError, null, e);
				}
            }

			/// <summary>
			/// An exception from the answer callback is logged only when it is invoked directly.
			/// Queued answers go through MainThreadActions.
			/// </summary>
			public void doAnswer(ResultInfo res)
            {
				if (answer != null)
				{
					if(answerInMainThread)
                    {
						MainThreadActions.Add(() => answer(res));
					}
                    else
                    {
						try
						{
							answer(res);
						}
						catch (Exception e)
                        {
							Log.Write(e.ToString());
						}
					}
					
				}
			}

			/// <summary>
			/// Claims the head task under the lock and then runs it outside the lock, so other
			/// threads can still add tasks or cancel while it works.
			/// </summary>
			void doTryNext()
            {
				CompressTask task = null;
				lock (complessTasks)
				{
					if (complessTasks.Count == 0)
						return;
					task = complessTasks[0];
					if (task.compressProgress != null)
						return;
					task.compressProgress = task.compressProgressEvent;
				}
				ResultInfo res = task.exec();
				task.end(res);
			}

			void end(ResultInfo res)
            {
				bool tryNext = false;
				lock (complessTasks)
				{
					// Hands off only when this task was the one at the head and more tasks are
					// waiting. The next task then runs on this same thread, inside end, after the
					// answer has been delivered.
					tryNext = complessTasks.Count > 1 && complessTasks[0] == this;
					complessTasks.Remove(this);
				}
				if (progress != null)
					progress.RemCancelRequestListener(cancelRequestListener);
				doAnswer(res);
				if (tryNext)
					doTryNext();
			}

            /// <summary>
            /// Returns 1 to stop the native work once cancellation is requested. Otherwise it
            /// reports the input fraction only after it moves more than 0.05. For example, with a
            /// 1,000,000-byte file, 30,000 bytes reports 0.03, 60,000 is skipped and 90,000 reports
            /// 0.09.
            /// </summary>
            public int compressProgressEvent(UInt64 inSize, UInt64 outSize)
            {
				if (progress == null)
					return 0;
				else if (progress.isCancelRequest())
					return 1;
				else
                {
					float _value = (float)inSize / fromFileLength;
					if (Math.Abs(prevProgress - _value) > 0.05)
					{
						prevProgress = _value;
						progress.set(_value);
					}
					return 0;
				}
			}

			void cancelRequestListener()
            {
				// This runs after CancelRequest has set the flag, so the check passes whenever the
				// listener is triggered through CancelRequest.
				if (!progress.isCancelRequest())
					return;
				// Under the lock, a task that has not started is marked as started so doTryNext
				// skips it, and it is then ended with UserCancel on the pool. A task that is
				// already running returns here and stops through compressProgressEvent instead.
				lock (complessTasks)
				{
					if (compressProgress != null)
						return;
					compressProgress = compressProgressEvent;
					ThreadPool.QueueUserWorkItem((_state) => end(new ResultInfo(Result.UserCancel, null, null)));
				}
			}
		}
	}
}
