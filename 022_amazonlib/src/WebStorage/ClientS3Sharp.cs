/*
 * Wraps an S3-compatible storage client behind the Client base class. The constructor chooses one
 * of three clients: a local-directory client, the S3Sharp.AliyunClient when the service URL
 * contains "oss", or an AmazonS3Client using signature version 4 and path-style addressing.
 * BeginUploadFile builds an UploadInfo, whose Set and BuildKey form the object key. A
 * BeginUploadFileFunc then runs threadedUploadFile through a delegate's BeginInvoke and stays
 * listed in listWriteTasks until EndUploadFile, FinishAsyncWriteTasks or Dispose ends it. Transfer
 * events reach ClouderProgressArgs through the request itself or through the key2Progress map
 * shared with download progress.
 */
namespace amazon.lib.WebStorage {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Threading;
	using Amazon;
	using Amazon.Runtime;
	using Amazon.S3;
	using Amazon.S3.Model;
	using Amazon.S3.Model.Internal.MarshallTransformations;
	using Amazon.S3.Transfer;
	using Amazon.Util;

	public class ClientS3Sharp : Client {
		/// <summary>
		/// Milliseconds; the upload request timeout uses 25 times this, 300,000 × 25 = 7,500,000
		/// ms, i.e. 125 minutes.
		/// </summary>
		const int FIVE_MINUTES = 5 * 60 * 1000;

		/// <summary>
		/// Set once by a constructor; IsMultipartUpload and DoCancel branch on its concrete type.
		/// </summary>
		protected IAmazonS3 client;

		/// <summary>
		/// Adapts CredentialsProvider to the SDK: each GetCredentials call asks the provider again,
		/// so whatever it currently returns is used for signing.
		/// </summary>
		internal class AWSCredentialsWrap : AWSCredentials {
			private CredentialsProvider provider;

			public override ImmutableCredentials GetCredentials() {
				Credentials c = provider.GetCredentials();
				return new ImmutableCredentials(c.AccessKeyId, c.SecretAccessKey, c.SessionToken);
			}

			public AWSCredentialsWrap(CredentialsProvider provider) {
				this.provider = provider;
			}
		}


		/// <summary>
		/// Per-upload state handed to the static worker; THIS points back to the owning client so
		/// the worker can reach its config, client and task list.
		/// </summary>
		private class TransferInfo {
			public TransferUtility _transferUtility = null;

			public ClientS3Sharp THIS;
			public Stream stream;

			public string keyName;
			public string key;
			public string filePath;
			public string projectName;
			public string folder;

			public Result res;

			public ClouderProgressArgs progress;

			public DisplayMessageBox displayMessageBox;

			/// <summary>
			/// Empty in the base class; UploadInfo overrides it to compose key from projectName,
			/// folder and keyName.
			/// </summary>
			protected virtual void BuildKey() {
			}

			/// <summary>
			/// Splits keyOrPath into a folder (with '/' separators) and a key name, then builds the key.
			/// If keyOrPath is empty, only builds the key.
			/// </summary>
			public void Set(string keyOrPath) {
				if (String.IsNullOrEmpty(keyOrPath)) {
					BuildKey();
					return;
				}

				// Example: "docs\\a.txt" gives folder "docs" and keyName "a.txt"; plain "a.txt"
				// has no directory, so folder stays unset and BuildKey falls back to miscFolder.
				string path = Path.GetDirectoryName(keyOrPath);
				if (!String.IsNullOrEmpty(path)) {
					folder = path.Replace('\\', '/');
					keyName = Path.GetFileName(keyOrPath);
				} else {
					keyName = keyOrPath;
				}

				BuildKey();
			}

			public TransferInfo() { }
		}

		/// <summary>
		/// Carries the progress object on the request, because the transfer utility passes the
		/// request as sender and uploadFileProgressCallback finds the progress through
		/// IClouderProgress.
		/// </summary>
		private class JalrinexTransferUtilityUploadRequest : TransferUtilityUploadRequest, IClouderProgress {
			public ClouderProgressArgs progress;
			public TimeSpan Timeout { get; set; }

			public ClouderProgressArgs Progress {
				get {
					return progress;
				}
			}
		}


		private class UploadInfo : TransferInfo {
			public string comment;

			public EventHandler<UploadProgressArgs> uploadFileProgressCallback;

			public UploadInfo(string projectName, string uploadFile, string comment, EventHandler<UploadProgressArgs> uploadFileProgressCallback) {
				this.projectName = projectName;
				this.filePath = uploadFile;
				this.comment = comment;
				this.uploadFileProgressCallback = uploadFileProgressCallback;
			}

			/// <summary>
			/// Example: projectName "P", no folder, no keyName, file "C:\\x\\a.bin" gives
			/// "P/.files/a.bin"; with folder "docs" and keyName "b.bin" it gives "P/docs/b.bin".
			/// The trailing "" adds nothing.
			/// </summary>
			protected override void BuildKey() {
				string file = Path.GetFileName(filePath);

				if (String.IsNullOrEmpty(folder)) {
					folder = miscFolder;
				}

				key = String.IsNullOrEmpty(keyName) ?
					String.Format("{0}/{1}/{2}{3}", projectName, folder, file, "") :
					String.Format("{0}/{1}/{2}", projectName, folder, keyName);
			}
		}

		public override bool IsMultipartUpload {
			get { return !(client is S3Sharp.LocalClient); }
		}

		/// <summary>
		/// Looked up by object key in both progress callbacks; downloadFileProgressCallback drops
		/// an entry once all bytes are reported.
		/// </summary>
		Dictionary<string, ClouderProgressArgs> key2Progress = new Dictionary<string, ClouderProgressArgs>();

		/// <summary>
		/// Pending uploads; entries are added on the calling thread and removed in EndInvoke, so
		/// every access goes through listWriteTasksLockObj.
		/// </summary>
		List<IAsyncResult> listWriteTasks = new List<IAsyncResult>();
		object listWriteTasksLockObj = new object();

		/// <summary>
		/// IAsyncResult wrapper that lists itself on creation and unlists itself in EndInvoke; the
		/// other members forward to the delegate's own result, exposed as InnerAsyncResult so
		/// FromInnerAsyncResult can map back to the wrapper.
		/// </summary>
		private class BeginUploadFileFunc : IAsyncResult {
			private threadedUploadFileFunc func;
			private IAsyncResult asyncResult;
			private UploadInfo ui;
			public IAsyncResult InnerAsyncResult { get { return asyncResult; } }

			public BeginUploadFileFunc(UploadInfo ui, AsyncCallback callback = null, Object state = null) {
				this.ui = ui;

				func = new threadedUploadFileFunc(ClientS3Sharp.threadedUploadFile);
				asyncResult = func.BeginInvoke(ui, callback, state);

				lock (ui.THIS.listWriteTasksLockObj) {
					ui.THIS.listWriteTasks.Add(this);
				}
			}

			/// <summary>
			/// Unlists first, then blocks until the worker ends; any exception the worker threw is
			/// rethrown here.
			/// </summary>
			public Result EndInvoke() {
				lock (ui.THIS.listWriteTasksLockObj) {
					ui.THIS.listWriteTasks.Remove(this);
				}
				return func.EndInvoke(asyncResult);
			}

			public Object AsyncState { get { return asyncResult.AsyncState; } }
			public System.Threading.WaitHandle AsyncWaitHandle { get { return asyncResult.AsyncWaitHandle; } }
			public Boolean CompletedSynchronously { get { return asyncResult.CompletedSynchronously; } }
			public Boolean IsCompleted { get { return asyncResult.IsCompleted; } }
		}

		/// <summary>
		/// No credentials are involved; uploads go through S3Sharp.LocalClient rooted at destDir.
		/// </summary>
		public ClientS3Sharp(ClientConfig config, string destDir) {
			this.config = config;

			this.client = new S3Sharp.LocalClient(destDir);
		}

		private static S3StorageClass storageClass = S3StorageClass.ReducedRedundancy;
		private static string miscFolder = ".files";

		public ClientS3Sharp(ClientConfig config, CredentialsProvider credentialsProvider) {
			this.config = config;
			this.credentialsProvider = credentialsProvider;

			// If endpoint is "oss" (typical: oss-cn-hangzhou.aliyuncs.com) the provider is Alibaba Cloud
			if (config.ServiceURL.Contains("oss")) {
				this.client = new S3Sharp.AliyunClient(credentialsProvider, config);
				return;
			}

			// S3 (last chance)
			var r = PutObjectResponseUnmarshaller.Instance;
			var credentials = new AWSCredentialsWrap(credentialsProvider);
			// These AWSConfigs settings are static, so they apply to every SDK client in the
			// process, not only this one.
			AWSConfigsS3.UseSignatureVersion4 = true;

			if (config.ClockOffset != TimeSpan.Zero) {
				AWSConfigs.ManualClockCorrection = config.ClockOffset;
				AWSConfigs.CorrectForClockSkew = true;
			}

			AmazonS3Config S3AwsConfig = new AmazonS3Config() { 
				ServiceURL = config.ServiceURL, 
				Timeout = config.Timeout, 
				ReadWriteTimeout = config.ReadWriteTimeout, 
				MaxErrorRetry = config.MaxErrorRetry, 
				ConnectionLimit = config.ConnectionLimit,
				SignatureVersion = "4",
				ForcePathStyle = true,
			};

			this.client = new AmazonS3Client(credentials, S3AwsConfig);
		}

		/// <summary>
		/// Returns null for exceptions it does not map, letting callers use a bare throw that keeps
		/// the original stack trace.
		/// </summary>
		private Exception translateException(Exception e) {
			if (e is AmazonServiceException) {
				return new WebStorageException(e.Message, e.ToString());
			} else if (e is S3Sharp.AWSSDKUtils.IUserCancelException) {
				return new amazon.lib.RevisionControl.UserCancelException();
			}
			return null;
		}


		protected override void DoCancel() {
			AmazonS3Client s3client = client as AmazonS3Client;
			if (s3client != null) {
				// Cancellation applies to the AWS and Aliyun clients; the local client's file copies
				// ignore it.
				s3client.Config.Canceled = true;
				Log.Write("cancelling S3Client...");
			}
		}

		/// <summary>
		/// Pending uploads are awaited first and their errors swallowed so that the dispatcher
		/// reset and client disposal still run.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (IsDisposed)
				return;

			if (disposing) {
				try {
					FinishAsyncWriteTasks();
				} catch { }

				S3Sharp.AWSSDKUtils.ResetDispatcher();
				client.Dispose();
			}
			base.Dispose(disposing);
		}

		public override string GetPreSignedUrl(string Key, int lifeTimeMinutes) {
			return getPreSignedUrl(Key, lifeTimeMinutes, false);
		}

		public override string GetPreSignedUploadUrl(string Key, int lifeTimeMinutes) {
			return getPreSignedUrl(Key, lifeTimeMinutes, true);
		}

		/// <summary>
		/// The object key is BucketName/Key inside ProjectsBucket, with backslashes turned into
		/// slashes: BucketName "P" and Key "a\\b.txt" give "P/a/b.txt".
		/// </summary>
		private string getPreSignedUrl(string Key, int lifeTimeMinutes, bool upload) {
			DateTime expiresAt = DateTime.UtcNow.AddMinutes(lifeTimeMinutes);

			// добавлено из-за различия в клоках (локальный пк-сервер) 
			if (ralveto.Utils.LocalClockOffset != 0) {
				// The offset is multiplied by ticks per second before the cast, so fractional
				// seconds survive; 60 minutes with an offset of -30 expires 59.5 minutes after
				// local UtcNow.
				var timeOffset = new TimeSpan((long)(ralveto.Utils.LocalClockOffset * TimeSpan.TicksPerSecond));
				expiresAt = expiresAt.Add(timeOffset);
			}

			var request = new GetPreSignedUrlRequest();
			request.BucketName = config.ProjectsBucket;
			request.Key = string.Format("{0}/{1}", config.BucketName, Key);
			request.Key = request.Key.Replace('\\', '/');
			request.Expires = expiresAt;
			request.Protocol = Protocol.HTTPS;
			request.Verb = upload ? HttpVerb.PUT : HttpVerb.GET;

			try {
				return client.GetPreSignedURL(request);
			} catch (Exception e) {
				Exception nativeException = translateException(e);
				if (nativeException != null) {
					throw nativeException;
				} else {
					throw;
				}
			}
		}

		interface IClouderProgress {
			ClouderProgressArgs Progress { get; }
		}

		/// <summary>
		/// A sender exposing IClouderProgress (the upload request) drives its own progress object;
		/// any other sender falls back to a key2Progress lookup by the event's key.
		/// </summary>
		private void uploadFileProgressCallback(object sender, TransferProgressArgs e) {
			IClouderProgress viProgress = sender as IClouderProgress;
			if (viProgress != null) {
				if (viProgress.Progress != null) {
					bool counterIsNull = false;
					// Creates the score counter once, and only while progress is below 0.99;
					// counterIsNull tells Increment that this call created it.
					if (viProgress.Progress.counter == null && viProgress.Progress.Value < 0.99f) {
						viProgress.Progress.counter = ScoreCounter.ProcessFile(e.TransferredBytes, e.TotalBytes, viProgress.Progress.SizeRatio, ScoreCounter.objType.Upload);
						counterIsNull = true;
					}

					if (viProgress.Progress.counter != null) {
						viProgress.Progress.counter.UpdateTransfered(e.TransferredBytes, viProgress.Progress.SizeRatio);
					}

					// Example: total 1000, transferred 600, increment 100 gives progress 0.6 and
					// added 0.1; if Value is already 0.7, then 0.6 <= 0.7 and added becomes 0.1 -
					// 0.7 = -0.6.
					float progress = e.TransferredBytes * 1.0f / e.TotalBytes;
					float addedProgress = e.IncrementTransferred * 1.0f / e.TotalBytes;
					if (viProgress.Progress.Value != 0) {
						if (progress <= viProgress.Progress.Value) {
							Log.Write("Decrement progress: {0}<={1}", progress, viProgress.Progress.Value);
							addedProgress -= viProgress.Progress.Value;
						}
					}

					viProgress.Progress.Increment(addedProgress, null, counterIsNull);
				}
			} else {
				WriteObjectProgressArgs wop = e as WriteObjectProgressArgs;
				if (wop != null) {
					ClouderProgressArgs progressArgs;

					if (key2Progress.TryGetValue(wop.Key, out progressArgs)) {
						progressArgs.Increment(1.0f * e.IncrementTransferred / e.TotalBytes, null, false);
					}
				}
			}
		}

		private void downloadFileProgressCallback(object sender, WriteObjectProgressArgs e) {
			ClouderProgressArgs progressArgs;

			if (key2Progress.TryGetValue(e.Key, out progressArgs)) {
				bool counterIsNull = false;
				if (progressArgs.counter == null && progressArgs.Value < 0.99f) {

					progressArgs.counter = ScoreCounter.ProcessFile(e.TransferredBytes, e.TotalBytes, progressArgs.SizeRatio, ScoreCounter.objType.Download);
					counterIsNull = true;
				}

				if (progressArgs.counter != null) {
					progressArgs.counter.UpdateTransfered(e.TransferredBytes, progressArgs.SizeRatio);
				}

				progressArgs.Increment(1.0f * e.IncrementTransferred / e.TotalBytes, null, counterIsNull);

				if (e.TransferredBytes == e.TotalBytes) {
					key2Progress.Remove(e.Key);
				}
			}
		}

		/// <summary>
		/// Linear search under the lock; returns null when the wrapper has already been ended or
		/// the result came from elsewhere.
		/// </summary>
		IAsyncResult FromInnerAsyncResult(IAsyncResult ar) {
			lock (listWriteTasksLockObj) {
				foreach (var w in listWriteTasks) {
					var wi = w as BeginUploadFileFunc;
					if (wi != null && wi.InnerAsyncResult == ar) {
						return wi;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Wait all previous writing tasks
		/// </summary>
		void FinishAsyncWriteTasks() {
			List<IAsyncResult> alocal;
			// Copies under the lock because EndInvoke takes the same lock to unlist itself; every
			// task is awaited even after one fails, and only the first error is rethrown.
			lock (listWriteTasksLockObj) {
				alocal = new List<IAsyncResult>(listWriteTasks);
			}

			if (alocal.Count > 0) {
				Log.Write("FinishAsyncWriteTasks : '{0}' tasks", alocal.Count);
			}
			Exception firstError = null;
			foreach (var w in alocal) {
				try {
					EndWritingAnObject(w);
				} catch (Exception e) {
					if (firstError == null) {
						firstError = e;
					}
				}
			}
			listWriteTasks.Clear();
			if (firstError != null) {
				throw firstError;
			}
		}

		/// <summary>
		/// Results that are not BeginUploadFileFunc are ignored, and exceptions pass through
		/// untranslated.
		/// </summary>
		internal void EndWritingAnObject(IAsyncResult asyncResult) {
			var wi = asyncResult as BeginUploadFileFunc;
			if (wi != null) {
				wi.EndInvoke();
			}
		}

		private delegate Result threadedUploadFileFunc(UploadInfo state);
		static threadedUploadFileFunc UploadFunc = threadedUploadFile;

		private delegate void DisplayMessageBox(string message, string title, bool error);
		/// <summary>
		/// Loads files in a separated thread, and notifies a progress via Scorecounter.
		/// </summary>
		private static Result threadedUploadFile(UploadInfo ui) {
			// An IOException is retried: the attempt counter goes 0 through 10, so the 11th
			// consecutive IOException is rethrown. Any other exception fails immediately.
			int attempt = 0;
			const int maxAttempts = 10;

			System.IO.FileInfo fi = new System.IO.FileInfo(ui.filePath);

			var fileName = Path.GetFileName(ui.filePath);
			JalrinexTransferUtilityUploadRequest request = null;

			do {
				try {
					request = new JalrinexTransferUtilityUploadRequest();
					request.progress = ui.progress;
					request.BucketName = ui.THIS.config.ProjectsBucket;
					request.Key = ui.key;
					request.FilePath = ui.filePath;
					request.Timeout = new TimeSpan(0, 0, 0, 0, FIVE_MINUTES * 25);
					request.StorageClass = storageClass;

					if (ui.uploadFileProgressCallback != null) {
						// A zero-byte event before each attempt: when Value is above 0, as on a
						// retry, 0 <= Value makes the handler subtract Value, returning progress
						// to zero.
						ui.uploadFileProgressCallback(request, new UploadProgressArgs(0, 0, fi.Length));
					}
					// Each attempt builds a fresh request, so the handler is attached once per
					// request.
					request.UploadProgressEvent += ui.uploadFileProgressCallback;

					request.Metadata.Add("name", fileName);
					if (!String.IsNullOrEmpty(ui.comment)) {
						request.Metadata.Add("comment", ui.comment);
					}

					request.InputStream = ui.stream;

					TransferUtilityConfig a = new TransferUtilityConfig();
					a.MinSizeBeforePartUpload = ui.THIS.config.MinSizeBeforePartUpload;
					// The utility is kept on ui only while Upload runs.
					using (ui._transferUtility = new TransferUtility(ui.THIS.client, a)) {
						ui._transferUtility.Upload(request);
						ui._transferUtility = null;
					}

					if (ui.displayMessageBox != null) {
						ui.displayMessageBox("Completed file upload!", "Success", false);
					}
					break;
				} catch (IOException e) {
					Log.Write("FAILED threadedUploadFile : '{2}' '{0}', attemp {1}"
						, e.Message
						, attempt
						, fileName);

					if (attempt++ >= maxAttempts) {
						if (ui.uploadFileProgressCallback != null) {
							ui.uploadFileProgressCallback(request, new UploadProgressArgs(0, 0, fi.Length));
						}
						throw;
					}

					// Delay for io exception
					// http://stackoverflow.com/questions/17731606/is-there-any-retry-logic-through-including-retry-after-a-specified-delay-on-tran
					Thread.Sleep(25 * attempt);

					if (ui.progress != null) {
						// Subtracting the current Value brings progress back to zero before the
						// next attempt.
						ui.progress.Increment(-ui.progress.Value, null, false);
					}
				} catch (Exception ex) {
					if (ui.displayMessageBox != null) {
						ui.displayMessageBox(ex.Message, "Error", true);
					}

					// A cancellation is reported as CANCELLED, anything else as FAILED, before the
					// exception is rethrown to EndInvoke.
					ui.res = ex is S3Sharp.AWSSDKUtils.IUserCancelException ? Result.CANCELLED : Result.FAILED;

					if (ui.uploadFileProgressCallback != null) {
						ui.uploadFileProgressCallback(request, new UploadProgressArgs(0, 0, fi.Length));
					}

					throw ex;

				}
			} while (true);

			if (ui.res != Result.SUCCEEDED && ui.uploadFileProgressCallback != null) {
				ui.uploadFileProgressCallback(request, new UploadProgressArgs(0, 0, fi.Length));
			}

			return ui.res;
		}

		/// <summary>
		/// If keyOrPath is empty or the whole file path, recognizes the key by the file name, combining with a projectName
		/// </summary>
		public override IAsyncResult BeginUploadFile(string keyOrPath, string inputFilePath, AsyncCallback callback, Object @object, EventArgs progress = null) {
			// With no BucketName nothing is started, and EndUploadFile treats the null result as
			// FAILED.
			if (String.IsNullOrEmpty(config.BucketName)) {
				return null;
			}


			// BucketName serves as the first key segment (projectName), and
			// uploadFileProgressCallback becomes the request's progress handler.
			var ui = new UploadInfo(config.BucketName, inputFilePath, "", uploadFileProgressCallback);
			ui.Set(keyOrPath);
			ui.progress = progress as ClouderProgressArgs;
			ui.THIS = this;

			return new BeginUploadFileFunc(ui, callback, @object);
		}

		public override Result EndUploadFile(IAsyncResult asyncResult) {
			if (asyncResult == null) {
				Log.Write("EndUploadFile : asyncResult == null");
				return Result.FAILED;
			}

			// Accepts either the wrapper or the inner delegate result, which is what an
			// AsyncCallback receives.
			var s3AsyncResult = asyncResult as BeginUploadFileFunc ?? FromInnerAsyncResult(asyncResult) as BeginUploadFileFunc;
			if (s3AsyncResult == null) {
				Log.Write("EndUploadFile : s3AsyncResult == null");
				return Result.FAILED;
			}

			try {
				return s3AsyncResult.EndInvoke();
			} catch (Exception e) {
				Exception nativeException = translateException(e);
				if (nativeException != null) {
					throw nativeException;
				} else {
					throw;
				}
			}
		}
	}
}
