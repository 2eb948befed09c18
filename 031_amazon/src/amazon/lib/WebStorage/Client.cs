/*
 * Builds and configures storage clients and runs project operations inside a guarded session. The
 * static Settings are derived once from the global configuration mode and can be overridden by
 * set. ClientFactory copies them, together with the project's bucket, proxy and clock offset, into
 * a ClientConfig and hands it to the External creation hook. Process and ProcessExisting share
 * static flags, a lock and the cached remote project header: the outer call creates the client,
 * runs the delegate and clears everything in finally, while nested calls made while flags are set
 * run the delegate directly. Each Client stays subscribed to the global cancel event until it is
 * disposed.
 */
using System;

namespace amazon.lib.WebStorage
{
    public abstract class Client : IDisposable
    {
        /// <summary>
        /// Remembers which project reference the cached remote header belongs to, so
        /// ProcessExisting can skip refetching the header for the same reference; OnProjectClosed
        /// clears both fields together.
        /// </summary>
        internal class ProjectPersistance
        {
            public ralveto.ProjectReference projectReference;
            public ClouderProjectInfo  remoteHeader;
        }

        /// <summary>
        /// A single shared instance for the whole process, read and written only through the static
        /// members below.
        /// </summary>
        internal static ProjectPersistance projectPersistance = new ProjectPersistance();

        public class Settings
        {
            /// <summary>
            /// Chooses the bucket and test flags from the global settings mode. Devel and Stage
            /// both use the stage bucket with UseTest on, and Stage also sets useStage; Default
            /// uses the production bucket with UseTest off. Any other mode leaves ProjectsBucket
            /// null until set is called. SSL starts on, and the retry count comes from the global
            /// config, which is given the field's initial value of 3.
            /// </summary>
            public Settings() 
            {
                var mode = ralveto.Utils.GlobalConfig.GetSettingsMode();
                numAttemps = ralveto.Utils.GlobalConfig.GetNumAttemps(numAttemps);
                UseSSL = true;
                switch (mode)
                {
                    case ralveto.Utils.GlobalConfig.Mode.Devel:
                        ProjectsBucket = "vimprojects_stage";
                        UseTest = true;
                        Log.Write("==== SettingsMode : Devel");
                        break;
                    case ralveto.Utils.GlobalConfig.Mode.Stage:
                        ProjectsBucket = "vimprojects_stage";
                        useStage = true;
                        UseTest = true;
                        Log.Write("==== SettingsMode : Stage");
                        break;
                    case ralveto.Utils.GlobalConfig.Mode.Default:
                        ProjectsBucket = "vimprojects";
                        UseTest = false;
                        break;
                }
                // Stored as 120, which the getter reports as 118.
                TokenLifeTimeMinutes = 120;
            }

            public bool UseTest, useStage;
            public bool UseSSL { get; private set; }

            public string S3ServiceURL;
            public string ProjectsBucket;

            private int tokenLifeTimeMinutes;
            /// <summary>
            /// Lifetime used to schedule credential refresh. For an S3 host beginning with "oss"
            /// (compared case-insensitively) it is fixed at 58. Otherwise two minutes are
            /// subtracted when the stored value exceeds 2, so the default 120 becomes 118 while a
            /// stored 2 stays 2.
            /// </summary>
            public int TokenLifeTimeMinutes
            {
                get
                {
                    if (!string.IsNullOrEmpty(S3ServiceURL) && S3ServiceURL.StartsWith("oss", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return 58;
                    }

                    return (tokenLifeTimeMinutes > 2) ? (tokenLifeTimeMinutes - 2) : tokenLifeTimeMinutes;
                }
                private set
                {
                    tokenLifeTimeMinutes = value;
                }
            }

            /// <summary>
            /// Copied into ClientConfig.MaxErrorRetry by the factory.
            /// </summary>
            public int numAttemps = 3;

            public void set(string service_url, string project_bucket)
            {
                try
                {
                    if (!service_url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                        !service_url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        service_url = "http://" + service_url;
                    }
                    var service_uri = new UriBuilder(service_url);
                    S3ServiceURL = service_uri.Host;
                    if (service_uri.Port != 80 && service_uri.Port != 443)
                    {
                        S3ServiceURL += ":" + service_uri.Port;
                    }

                    UseSSL = "https://".Equals(service_uri.Uri.GetLeftPart(UriPartial.Scheme), StringComparison.InvariantCultureIgnoreCase);
                }
                catch (Exception ex)
                {
                    // An exception, for example from a null URL or one UriBuilder rejects, is only
                    // logged. Fields assigned before the failure keep their new values, and the
                    // bucket below is assigned regardless.
                    Log.Write("ERROR at setEnterprise : {0}", ex.Message);
                }

                ProjectsBucket = project_bucket;
            }
        }

        /// <summary>
        /// Built once when the Client type is initialized, so the mode and retry count are read a
        /// single time for the process.
        /// </summary>
        public static readonly Settings settings = new Settings();

        /// <summary>
        /// 125 minutes in milliseconds: 1000 × 125 × 60 = 7,500,000.
        /// </summary>
        public const int HUNDRED_TWENTY_FIVE_MINUTES = 1000 * 125 * 60;

        public ClientConfig config { get; protected set; }

        /// <summary>
        /// Base clients report no multipart support; ClientFactory.New uses this value to pick the
        /// part-upload threshold.
        /// </summary>
        public virtual bool IsMultipartUpload
        {
            get { return false; }
        }

        public CredentialsProvider credentialsProvider { get; protected set; }

        /// <summary>
        /// The base implementations of presigned URLs and asynchronous upload throw
        /// NotSupportedException, and subclasses override the ones they support.
        /// </summary>
        public virtual string GetPreSignedUrl(string Key, int lifeTimeMinutes)
        {
            throw new NotSupportedException();
        }

        public virtual string GetPreSignedUploadUrl(string Key, int lifeTimeMinutes)
        {
            throw new NotSupportedException();
        }

        #region event-based methods
        public virtual IAsyncResult BeginUploadFile(string keyOrPath, string inputFilePath, AsyncCallback callback, Object @object,
            EventArgs progress = null)
        {
            throw new NotSupportedException();
        }
        public virtual Result EndUploadFile(IAsyncResult ar)
        {
            throw new NotSupportedException();
        }
        #endregion

        
        /// <summary>
        /// Each client subscribes to the static cancel event so that a cancellation request reaches
        /// DoCancel. Dispose removes the subscription; until then the static event keeps a
        /// reference to the client.
        /// </summary>
        public Client()
        {
            ClouderProgressArgs.OnDoCancel += DoCancel;
        }

        /// <summary>
        /// Does nothing by default; subclasses override it to react to cancellation.
        /// </summary>
        protected virtual void DoCancel()
        {

        }

        private bool _disposed;
        public bool IsDisposed
        {
            get { return _disposed; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only a disposing call unsubscribes and marks the client disposed. A repeated call
        /// returns at once, so Dispose may be called more than once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (IsDisposed)
                return;

            if (disposing)
            {
                ClouderProgressArgs.OnDoCancel -= DoCancel;
                _disposed = true;
                 
            }
        }

        /// <summary>
        /// Lets subclasses reject use after Dispose, reporting the concrete type's full name.
        /// </summary>
        protected void ThrowIfDisposed()
        {
            if (IsDisposed)
                throw new ObjectDisposedException(GetType().FullName);
        }

        /// <summary>
        /// Header stored by the most recent ProcessExisting fetch; null after OnProjectClosed
        /// clears it.
        /// </summary>
        internal static ClouderProjectInfo RemoteHeader
        {
            get { return projectPersistance.remoteHeader; }
        }

        /// <summary>
        /// Drops the cached header only when the closed project matches the remembered reference,
        /// compared with object.Equals, under which two nulls also count as equal.
        /// </summary>
        internal static void OnProjectClosed(ralveto.ProjectReference obj)
        {
            if (object.Equals(obj, projectPersistance.projectReference))
            {
                projectPersistance.projectReference = null;
                projectPersistance.remoteHeader = null;
            }
        }

    }

    /// <summary>
    /// A plain bag of settings that ClientFactory fills and passes to the External client
    /// constructor.
    /// </summary>
    public class ClientConfig
    {
        public string ServiceURL { get; set; }
        public string ProjectsBucket { get; set; }
        public string BucketName { get; set; }
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }
        /// <summary>
        /// The factory sets both timeouts to 2 h 5 min.
        /// </summary>
        public TimeSpan? Timeout { get; set; }
        public TimeSpan? ReadWriteTimeout { get; set; }
        /// <summary>
        /// 10 MiB for multipart clients, long.MaxValue otherwise.
        /// </summary>
        public long MinSizeBeforePartUpload { get; set; }
        public int MaxErrorRetry { get; set; }
        public int ConnectionLimit { get; set; }
        /// <summary>
        /// The local clock offset as a TimeSpan; it is left at zero when the offset is exactly 0.
        /// </summary>
        public TimeSpan ClockOffset { get; set; }
    }

    public static class ClientFactory
    {
        /// <summary>
        /// Builds the service URL from the settings host, with the scheme chosen by UseSSL. It then
        /// copies the buckets, the proxy settings when the proxy is on, and the retry count.
        /// </summary>
        private static ClientConfig getConfig(ClouderProject project)
        {
            var config = new ClientConfig();
            if (Client.settings.UseSSL)
                config.ServiceURL = "https://" + Client.settings.S3ServiceURL;
            else
                config.ServiceURL = "http://" + Client.settings.S3ServiceURL;

            config.ProjectsBucket = Client.settings.ProjectsBucket;
            config.BucketName = project.Params.bucketName;

            var proxy_setting = Web.ProxySettings;
            if (proxy_setting.IsOn)
            {
                config.ProxyHost = proxy_setting.host;
                config.ProxyPort = proxy_setting.port;
                config.ProxyUserName = proxy_setting.UserName;
                config.ProxyPassword = proxy_setting.Password;
            }

            config.MaxErrorRetry = Client.settings.numAttemps;
            // Integer division, so a global limit of 7 gives 3.
            config.ConnectionLimit = ralveto.Utils.GlobalConfig.GetConnectionLimit() / 2;

            // 2 hours 5 minutes, the same span as HUNDRED_TWENTY_FIVE_MINUTES.
            config.Timeout = config.ReadWriteTimeout = new System.TimeSpan(2, 5, 0);

            if (ralveto.Utils.LocalClockOffset != 0.0)
            {
                // The offset is multiplied by 10^7, the number of 100 ns ticks in a second, so it
                // is taken as seconds: 1.5 becomes 15,000,000 ticks. The cast truncates any
                // fraction of a tick.
                config.ClockOffset = new System.TimeSpan((long)(ralveto.Utils.LocalClockOffset * 1e7));
            }

            return config;
        }

        /// <summary>
        /// Hook that creates the concrete client; while it is null, New returns null.
        /// </summary>
        public static Func<ClientConfig, CredentialsProvider, string, Client> External = null; 

        private static Client NewClient(ClientConfig config, CredentialsProvider credentialsProvider, string localStoragePath)
        {
            Client ret = null;
            if (External != null)
                ret = External(config, credentialsProvider, localStoragePath);
            
            return ret;
        }

        /// <summary>
        /// Creates a client for the project from the user's credentials and, unless disabled, the
        /// project's local storage path. The part-upload threshold is written after construction,
        /// into the same config object that was handed to the hook.
        /// </summary>
        internal static Client New(User user, ClouderProject project, bool tryUseLocalStoragePath = true)
        {
            ClientConfig config = getConfig(project);

            string localStoragePath = null;
            if (tryUseLocalStoragePath)
            {
                localStoragePath = project.Params.GetLocalStoragePath();
            }
            var client = NewClient(config, user.Credentials, localStoragePath);

            if (client == null)
                return null;

            // 10 × 1024 × 1024 = 10,485,760 bytes.
            config.MinSizeBeforePartUpload = client.IsMultipartUpload ? 1024 * 1024 * 10 : long.MaxValue;
            return client;
        }

        #region process
        /// <summary>
        /// Reset to false at the start of each outer Process or ProcessExisting run, and set by
        /// Cleanup when the progress cancel flag is raised.
        /// </summary>
        internal static bool SyncCanceled { get; set; }

        /// <summary>
        /// ConnectS3 asks for a client for the run; Silent suppresses the timing and size logging.
        /// </summary>
        [Flags]
        internal enum ProcessFlags
        {
            None = 0,
            ConnectS3 = 1 << 0,
            Silent = 1 << 1
        }

        private static object processLock = new object();
        
        internal delegate ResultInfo Func();

        /// <summary>
        /// Non-zero while an outer run is in progress, which is how nested calls recognise that
        /// setup has already been done.
        /// </summary>
        private static ProcessFlags flags = ProcessFlags.None;

        /// <summary>
        /// Ends an outer run. It clears the flags so the next call is treated as outer again, and
        /// it records any cancellation that happened during the run.
        /// </summary>
        private static void Cleanup()
        {
            flags = ProcessFlags.None;
            if (ClouderProgressArgs.Canceled)
                SyncCanceled = true;
        }

        private static bool ShowLog { get { return (flags & ProcessFlags.Silent) == 0; } }

        /// <summary>
        /// Runs the delegate, naming it by its method when no name is given. When logging is on,
        /// the call is timed by a LogStopwatch whose extra info is the result text. When Silent is
        /// set, the using holds null, which C# permits.
        /// </summary>
        private static ResultInfo process(Func func, string funcName)
        {
            if (string.IsNullOrEmpty(funcName))
                funcName = func.Method.Name;

            ResultInfo ri;
            using (var processTimer = ShowLog? new ralveto.Utils.LogStopwatch(string.Format("processing {0}", funcName)) : null)
            {
                ri = func();
                if (ShowLog)
                {
                    Log.WriteTotalSize();
                    processTimer.ExtInfo = ri.ToString();
                }
            }

            return ri;
        }

        /// <summary>
        /// An outer run sets the flags, takes processLock and creates a client only when ConnectS3
        /// is set. It then runs the delegate and sends statistics before the client is disposed.
        /// Without ConnectS3 the delegate is not run and NotConnected is returned. The finally
        /// clears project.client and resets the flags, also on an early return or an exception.
        /// </summary>
        internal static ResultInfo Process(User user, ClouderProject project, Func func, ProcessFlags _flags, string funcName)
        {
            // A call made from inside a running delegate executes directly, with no new client,
            // lock or statistics start.
            if (0 != flags)
            {
                return process(func, funcName);
            }

            flags = _flags;
            SyncCanceled = false;

            lock (processLock)
            {
                try
                {
                    Statistics.Instance.Start();
                    if ((0 != (flags & ProcessFlags.ConnectS3)))
                    {
                        if (ShowLog)
                            Log.Write("Connect to the server...");
                        // The using disposes the client when the delegate returns or throws.
                        using (project.client = ClientFactory.New(user, project))
                        {
                            var ri = process(func, funcName);

                            Statistics.Instance.SendAndReset();

                            return ri;
                        }
                    }
                }
                finally
                {
                    project.client = null;
                    Cleanup();
                }
            }

            return new ResultInfo(Result.NotConnected);
        }

        /// <summary>
        /// Follows the same outer and nested scheme as Process. Before connecting, it resolves and
        /// caches the remote header for the reference, checks write access and settles the local
        /// storage directory.
        /// </summary>
        internal static ResultInfo ProcessExisting(User user, ClouderProject project,
            Func func, ProcessFlags _flags = ProcessFlags.ConnectS3, bool openRead = true,
            ralveto.ProjectReference reference = null, string funcName = null)
        {
            // Subscribes OnProjectClosed only while the event has no handlers, so repeated calls
            // do not add it twice.
            if (ralveto.Project.ProjectClosed == null)
                ralveto.Project.ProjectClosed += Client.OnProjectClosed;

            if (reference == null)
                reference = project.GetProjectReference();

            // A reference without a bucket name cannot be fetched, so the call stops before any
            // flags are set.
            if (string.IsNullOrEmpty(reference.BucketName))
                return new ResultInfo(Result.NotLoggedIn, "missing project id");

            var ri = new ResultInfo(Result.NotConnected);

            if (0 != flags)
            {
                return process(func, funcName);
            }

            flags = _flags;
            SyncCanceled = false;
            // A different reference refetches the header after clearing the info cache. The same
            // reference reuses the cached header and counts as success.
            if (!reference.Equals(Client.projectPersistance.projectReference))
            {
                try
                {
                    ClouderProject.ClearProjectInfoCache();
                    ri = ClouderProject.GetHeader(reference, out Client.projectPersistance.remoteHeader);
                }
                catch
                {
                    // The flags are reset before rethrowing, so that a failed fetch does not make
                    // later calls look nested.
                    flags = ProcessFlags.None;
                    throw;
                }
            }
            else
            {
                Log.Write("reusing remoteHeader :) {0}", Client.projectPersistance.remoteHeader);
                ri.res = Result.Success;
            }

            // A failed header fetch ends the run through Cleanup without taking the lock.
            if (ri.res != Result.Success) {
                Cleanup();
                return ri;
            }

            // Opening for write needs at least the developer role in the remote header, and the
            // message is also stored in RevisionControl.ErrorMessage. A null user skips the check.
            if (user != null && !openRead && Client.RemoteHeader.accessLevel < ClouderProtocol.Role.developer)
            {
                var errorMsg = "You have no rigth to commit changes";
                RevisionControl.ErrorMessage = errorMsg;
                Cleanup();
                return new ResultInfo(Result.AccessDenied, errorMsg);
            }

            lock (processLock)
            {
                try
                {
                    Statistics.Instance.Start();

                    // Local directory precedence: a value already in the project params is kept,
                    // otherwise the header's value is used. A local-storage reference then
                    // overrides it with its own path, while a remote reference takes the header's
                    // path instead.
                    Web.UpdateCloudStorageParam(ref project.Params.cloudStorage);

                    if (string.IsNullOrEmpty(project.Params.cloudStorage.localDir))
                        project.Params.cloudStorage.localDir = Client.RemoteHeader.localStorage;

                    if (reference.IsLocalStorage)
                        project.Params.cloudStorage.localDir = reference.LocalStoragePath;
                    else
                        reference.LocalStoragePath = Client.RemoteHeader.localStorage;


                    if ((0 != (flags & ProcessFlags.ConnectS3)))
                    {
                        if (reference.IsLocalStorage )
                        {
                            Log.Write("Connect to the local storage...");
                            // An invalid local storage path returns its own result, and the
                            // finally still clears the client and the flags.
                            var localStorageRI = RevisionControl.CheckLocalStoragePath(project);
                            if (!localStorageRI.IsOk)
                                return localStorageRI;
                        }
                        else
                        {
                            Log.Write("Connect to the s3 server...");
                        }
                        
                        using (project.client = ClientFactory.New(user, project))
                        {
                            ri = process(func, funcName);

                            Statistics.Instance.SendAndReset();

                            return ri;
                        }
                    }
                }
                finally
                {
                    project.client = null;
                    Cleanup();
                }
            }

            // Reached only without ConnectS3, in which case the header result is returned without
            // running the delegate.
            return ri;
        }
        #endregion process
    }
}
