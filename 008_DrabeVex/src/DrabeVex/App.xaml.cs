/*
 * Runs a single-instance desktop host that keeps, for each connected device, a link, a
 * file-transfer RPC handler and a log channel. OnStartup wires the LinkDevices connect and
 * disconnect events to tryConnect and tryDisconnect. Those add or remove Device entries in the
 * devices dictionary under lock(this). OnStartup then starts a one-second DispatcherTimer. Each
 * Timer_Tick polls LinkDevices, calls Device.update to reconnect links and sample throughput, and
 * sums the FileP2P task counts to turn the main window's transfer animation on or off. FileP2P
 * serves uploads and downloads as chunked pipe transfers that end with a hash check, while LogP2P
 * feeds device log lines into the shared log collection that LogWindow displays.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Windows.Threading;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using Evvirel;
using QuavoBex;
using amazon;
using ralveto;
using vim;
using Log = amazon.lib.Log;

namespace DrabeVex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Per-device state stored in App.devices: the link, the two RPC channels built on it, and
        /// the sample that updateSpeed compares against between timer ticks.
        /// </summary>
        public class Device
        {
            public string udid;
            public LinkDevice link;
            public RPC rpc;
            public FileP2P fileP2P;
            public RPC rpcLog;
            /// <summary>
            /// DateTime.MinValue means no speed sample has been taken yet.
            /// </summary>
            DateTime lastUpdateSpeed = DateTime.MinValue;
            double speed;
            long lastUpdateDownloaded;

            /// <summary>
            /// Starts the link and, once it is up, makes sure the RPC handlers exist; nothing
            /// changes if link.Start returns false.
            /// </summary>
            private void tryConnect()
            {
                if (link.Start())
                {
                    // The FileP2P handler and both RPC objects are created only on the first
                    // successful Start and are reused after later reconnects, so the FileP2P byte
                    // and task counters carry over when a link drops.
                    if (rpc == null)
                    {
                        fileP2P = new FileP2P(this);
                        rpc = new RPC("FileP2P", fileP2P, link);
                        rpcLog = new RPC("LogP2P", new LogP2P(link.Name), link);
                    }

                    // Sent after every successful Start, not only the first one, so a reconnected
                    // device is again told to forward its log (value 1) while -log is in effect.
                    if (device_log)
                    {
                        rpcLog.action("rpcActionLogEnable", MsgArg.SerializeToBytes(new MsgArg() { asInt = new MsgArgInt() { val = 1 } }));
                    }
                }
            }

            /// <summary>
            /// Works out bytes per second from the FileP2P Downloaded counter, using samples taken
            /// at least one second apart.
            /// </summary>
            private void updateSpeed()
            {
                if (fileP2P == null)
                {
                    return;
                }

                long downloaded = fileP2P.Downloaded;
                // The first call only records a baseline; a speed is computed from the second call
                // on.
                if (lastUpdateSpeed != DateTime.MinValue)
                {
                    var deltaTime = DateTime.Now - lastUpdateSpeed;
                    // A call less than a second after the last sample returns without moving the
                    // sample, so the measuring window grows until it reaches one second.
                    if (deltaTime.TotalSeconds < 1)
                    {
                        return;
                    }

                    // For example, 8192 bytes more than the last sample, taken 2 seconds later,
                    // gives 4096 bytes/sec.
                    double newSpeed = (downloaded - lastUpdateDownloaded) / deltaTime.TotalSeconds;
                    // Any change at all in the value is logged, not only a large one.
                    if (Math.Abs(speed - newSpeed) > 0)
                    {
                        Log.Write("{0}: Download speed: {1} bytes/sec", link.Name, (int)newSpeed);
                    }
                    speed = newSpeed;
                }
                lastUpdateSpeed = DateTime.Now;
                lastUpdateDownloaded = downloaded;
            }

            /// <summary>
            /// Called from Timer_Tick and from App.tryConnect: it reconnects a dropped link and
            /// then samples speed.
            /// </summary>
            public void update()
            {
                if (!link.IsConnected)
                {
                    tryConnect();
                }
                // This is a second check rather than an else, so a link that tryConnect just
                // brought up gets its first speed sample in the same call.
                if (link.IsConnected)
                {
                    updateSpeed();
                }
            }
        }

        /// <summary>
        /// Appends a line to the shared log. All the work is posted to the dispatcher, so any
        /// thread may call this while the static log and window are touched only on the UI thread.
        /// The message is dropped unless -log was given.
        /// </summary>
        public static void AddLog(string msg)
        {
            App.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (!device_log)
                {
                    return;
                }

                MainWindow form = App.Current.MainWindow as MainWindow;
                if (form == null)
                {
                    return;
                }

                // The log window opens the first time a message arrives while the main window is
                // visible, and again after it has been closed, because Closed resets logWindow to
                // null.
                if (logWindow == null && form.IsVisible)
                {
                    logWindow = new LogWindow();
                    logWindow.Owner = form;
                    logWindow.Closed += (object sender, EventArgs e) =>
                    {
                        logWindow = null;
                    };
                    logWindow.Show();
                    // Selecting the last existing entry here makes the check below treat the new
                    // window as following the tail.
                    if (log.Count > 0)
                    {
                        logWindow.Log.SelectedIndex = log.Count - 1;
                    }
                }

                // The window follows new lines only if the last line was selected before this add.
                // With 5 entries and index 4 selected, the new sixth entry gets selected and
                // scrolled into view. If index 2 is selected, the view stays put. For an empty log
                // the index is -1 and Count-1 is also -1, so the first line gets followed.
                bool needs_synchronize = false;
                if (logWindow != null)
                {
                    needs_synchronize = logWindow.Log.SelectedIndex == log.Count - 1;
                }

                log.Add(msg);

                if (logWindow != null && needs_synchronize)
                {
                    logWindow.Log.SelectedIndex = log.Count - 1;
                    logWindow.Log.ScrollIntoView(logWindow.Log.SelectedItem);
                }
            }));
        }

        /// <summary>
        /// Keyed by udid and guarded by lock(this) in tryConnect, tryDisconnect and Timer_Tick.
        /// </summary>
        public Dictionary<string, Device> devices = new Dictionary<string, Device>();
        /// <summary>
        /// Set only when -log is on the command line; it gates both AddLog and the log-enable
        /// message sent to devices.
        /// </summary>
        private static bool device_log = false;
        /// <summary>
        /// Null whenever no log window is open.
        /// </summary>
        private static LogWindow logWindow;
        private LinkDevices linkDevices;
        private DispatcherTimer timerTick;
        /// <summary>
        /// Bound as the ItemsSource of LogWindow's list; in this code it is changed only inside
        /// AddLog's dispatcher callback.
        /// </summary>
        public static ObservableCollection<string> log = new ObservableCollection<string>();

        /// <summary>
        /// In TimeSpan ticks of 100 ns, so the timer interval is one second.
        /// </summary>
        public const int TICK_PERIOD = 10000000;
        /// <summary>
        /// Total active transfer tasks seen on the previous tick.
        /// </summary>
        private int lastTransfers = 0;
        /// <summary>
        /// Runs once a second on the dispatcher. It polls for device changes, updates each device
        /// under the lock, and then counts the running FileP2P tasks.
        /// </summary>
        public void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                {
                    linkDevices.Update();
                    int countTransfers = 0;
                    // The lock keeps the connect and disconnect handlers from changing the
                    // dictionary while it is being enumerated.
                    lock (this)
                    {
                        foreach (var d in devices)
                        {
                            var dv = d.Value;

                            dv.update();

                            if (dv.fileP2P != null)
                            {
                                countTransfers += dv.fileP2P.CountTasks;
                            }
                        }
                    }

                    if (lastTransfers != countTransfers)
                    {
                        bool showAnimate = countTransfers > 0;
                        // The counts differ here, so the product is zero only when one side is
                        // zero. That is a switch between idle and busy: 0→2 starts the animation,
                        // 2→3 gives 6 and leaves it alone, and 3→0 stops it.
                        if (lastTransfers * countTransfers == 0)
                        {
                            App.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                            {
                                MainWindow form = App.Current.MainWindow as MainWindow;
                                if (form != null)
                                {
                                    form.AnimateTransfer(showAnimate);
                                }
                            }));
                        }
                        lastTransfers = countTransfers;
                    }
                }
            }
            catch (Exception ee)
            {
                // Every failure is only logged, so one bad tick does not stop the timer.
                Log.Write("{0}", ee.ToString());
            }
        }

        /// <summary>
        /// Logs and flushes any exception that reaches the dispatcher and marks it handled, so the
        /// application keeps running instead of terminating.
        /// </summary>
        private void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            string err_msg = e.Exception.ToString();
            Log.Write("Dispatcher_UnhandledException: {0}", err_msg);
            Log.Flush();
            e.Handled = true;
        }

        /// <summary>
        /// Maps a stored language index to a culture name; for example 22 gives ja-JP, and any
        /// unlisted value falls back to en.
        /// </summary>
        private static string GetLanguageNameByLocale(int locale)
        {
            switch (locale)
            {
                case 6: return "zh-CN";
                case 14: return "fr-FR";
                case 15: return "de-DE";
                case 22: return "ja-JP";
                case 28: return "pt-PT";
                case 30: return "ru-RU";
                case 34: return "es-ES";
                default: return "en";
            }
        }

        /// <summary>
        /// Applies the stored language, if one is set, as the culture of the current thread and the
        /// default for threads created later. Without a stored value the system culture is left in
        /// place.
        /// </summary>
        private static void InitLocale()
        {
            object loc = DorviLin.Usr.getRegistryValue("CurrentLanguage_h413354046");
            if (loc != null)
            {
                var r = CultureInfo.CreateSpecificCulture(GetLanguageNameByLocale((int)loc));
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = r;
                System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = r;
                System.Threading.Thread.CurrentThread.CurrentCulture = r;
                System.Threading.Thread.CurrentThread.CurrentUICulture = r;
            }
        }

        /// <summary>
        /// Handles a connect event: it creates and registers a Device on the first sight of a udid,
        /// reuses the existing one for a repeated udid, and runs one update under the lock.
        /// </summary>
        private void tryConnect(string udid)
        {
            lock (this)
            {
                Device dev;
                if (!devices.TryGetValue(udid, out dev))
                {
                    dev = new Device()
                    {
                        udid = udid,
                        link = new LinkDevice(udid)
                    };
                    devices.Add(udid, dev);
                }
                dev.update();
            }
        }

        /// <summary>
        /// Handles a disconnect event: it forgets the device, stops its link, logs the event and
        /// asks the main window to refresh. An unknown udid is ignored.
        /// </summary>
        private void tryDisconnect(string udid)
        {
            lock (this)
            {
                Device dev;
                if (!devices.TryGetValue(udid, out dev))
                {
                    return;
                }

                // Removing the entry before stopping the link means the next Timer_Tick no longer
                // tries to reconnect it.
                devices.Remove(udid);
                dev.link.Stop();
                amazon.lib.Log.Write("LinkDevice {0}: Disconnected.", dev.link.Name);
                AddLog($"{dev.link.Name}: Disconnected");

                // The GUI refresh is posted to the dispatcher, because this handler may run
                // outside the UI thread and the lock is still held here.
                App.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    MainWindow form = App.Current.MainWindow as MainWindow;
                    if (form != null)
                    {
                        form.UpdateGui();
                    }
                }));
            }
        }

        /// <summary>
        /// Startup order matters here. Assembly resolution comes first, then the single-instance
        /// check, settings and logging, then device discovery with its handlers already attached,
        /// and finally the polling timer.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Registered before anything else, so assembly lookups that fail during the rest of
            // startup go through the handler built from this assembly's name.
            AppDomain.CurrentDomain.AssemblyResolve += Evvirel.ResolveEmbeddedLocAssembly.GetEventHandler(Assembly.GetExecutingAssembly().GetName().Name);

            bool createdNew;
            // A named mutex acquired at creation. A second running copy gets createdNew false and
            // shuts down before any other setup.
            _mutex = new Mutex(true, "DrabeVexApplication", out createdNew);
            if (!createdNew)
            {
                Shutdown();
                return;
            }

            base.OnStartup(e);

            string s;
            // Only the presence of -log matters; any value after it is ignored.
            if (getCmdLineParam(e.Args, "-log", out s))
            {
                device_log = true;
            }

            vim.HostApp.set(HostApp.Runtime.Native, HostApp.Id.none);

            InitLocale();
            // The same working folder is shared by revision control, the marker cache storage and
            // the cached download folder.
            amazon.lib.RevisionControl.cloudProjectsPath = ralveto.Utils.GlobalConfig.GetWorkingFolder();
            vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(amazon.lib.RevisionControl.cloudProjectsPath);
            amazon.lib.Web.SetCachedDownloadFolder(amazon.lib.RevisionControl.cloudProjectsPath);
            ralveto.Utils.LogHelper.InitializeLog("IpadLink", null, null, null, null);

            ralveto.Web.SecuretyProtocolUpdate();

            linkDevices = new LinkDevices();
            // Handlers are attached before Init so that devices reported during Init are already
            // routed to tryConnect.
            linkDevices.OnDeviceConnected += new Action<string>((udid) =>
            {
                tryConnect(udid);
            });
            linkDevices.OnDeviceDisconnected += new Action<string>((udid) =>
            {
                tryDisconnect(udid);
            });

            {
                // When Init returns false, the application shuts down before the timer and
                // exception handler are installed.
                var is_only_device = linkDevices.Init();
                if (!is_only_device)
                {
                    Shutdown();
                    return;
                }
            }

            Dispatcher.CurrentDispatcher.UnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Dispatcher_UnhandledException);

            // Polling starts only after every other step, so Timer_Tick can rely on linkDevices
            // being set.
            timerTick = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
            timerTick.Tick += Timer_Tick;
            timerTick.Interval = new TimeSpan(TICK_PERIOD);
            timerTick.Start();
        }

        /// <summary>
        /// Looks up a switch and gathers the words after it until the next unquoted argument that
        /// begins with '-'. It returns true when the switch is present, even with no value, and
        /// false otherwise, including for null or empty args.
        /// </summary>
        public static bool getCmdLineParam(string[] args, string key, out string res)
        {
            res = "";
            if (args == null || args.Length == 0)
            {
                return false;
            }

            int index = Array.IndexOf(args, key);
            if (index >= 0 && index < args.Length - 1)
            {
                res = "";
                var next_arg = args[index + 1];
                // A value that begins with a quote keeps gathering words, even ones that start
                // with '-', until a word ending in a quote is reached.
                bool quote = next_arg.Length > 0 && args[index + 1][0] == '"';
                for (; index < args.Length - 1; ++index)
                {
                    next_arg = args[index + 1];

                    if (next_arg.Length > 0)
                    {
                        if (next_arg[next_arg.Length - 1] == '"')
                        {
                            quote = false;
                        }
                        // Example: for {"-p", "\"a", "b\"", "-x"} the loop gathers "\"a b\"",
                        // stops at "-x", and the trim below gives "a b".
                        if (!quote && next_arg[0] == '-')
                        {
                            break;
                        }
                    }

                    if (res.Length != 0) { res += " "; }
                    res += next_arg;
                }
                // Only leading and trailing quote characters are removed; quotes inside the value
                // stay.
                res = res.Trim('"');
                return true;
            }
            else if (index == args.Length - 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Held in a static field, so the mutex owned since startup stays referenced for the life
        /// of the process.
        /// </summary>
        private static Mutex _mutex = null;
    }

    /// <summary>
    /// RPC handler for one device, created in Device.tryConnect and passed to the "FileP2P" RPC. It
    /// moves files in both directions over task pipes, answers folder queries, and shows the
    /// folder-selection window.
    /// </summary>
    public class FileP2P
    {
        /// <summary>
        /// Control codes sent over a pipe's control channel: NextFrame asks for another chunk, and
        /// Finger carries or requests the final hash.
        /// </summary>
        private enum Cmd
        {
            NextFrame = 0,
            Finger = 1
        }

        public App.Device device;
        /// <summary>
        /// Bytes read from local files and sent to the peer, which Device.updateSpeed samples from
        /// the timer. It is locked because transfers and the timer can touch it from different
        /// threads.
        /// </summary>
        private long downloaded;
        public long Downloaded
        {
            get
            {
                lock (this)
                {
                    return downloaded;
                }
            }
        }
        private void addDownloaded(long inc)
        {
            lock (this)
            {
                downloaded += inc;
            }
        }

        /// <summary>
        /// Transfers started but not yet answered. It goes up when a task starts and down exactly
        /// once, when doAnswer delivers its reply; Timer_Tick sums it for the transfer animation.
        /// </summary>
        private int countTasks;
        public int CountTasks
        {
            get
            {
                lock (this)
                {
                    return countTasks;
                }
            }
        }

        private void countTasksInc()
        {
            lock (this)
            {
                ++countTasks;
            }
        }

        private void countTasksDec()
        {
            lock (this)
            {
                --countTasks;
            }
        }

        public void rpcTaskUploadFile(byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress, RPC.TaskPipeHost pipe)
        {
            string filePath = null;
            FileStream fileStream = null;
            long total = 0;
            long complete = 0;
            long lastUpdateComplete = 0;

            // Shared completion path for success, failure and cancel. It closes the file if it is
            // still open and, on failure in that state, deletes the partial file.
            Action<bool, byte[]> doAnswer = (ok, d) =>
            {
                if (fileStream != null)
                {
                    try
                    {
                        fileStream.Close();
                        fileStream = null;
                    }
                    catch { }
                    if (!ok && filePath != null)
                    {
                        try { File.Delete(filePath); }
                        catch { }
                    }
                }

                // Taking and clearing answer makes sure only the first completion decrements
                // countTasks and replies; later calls from cancel or errors do nothing.
                var a = answer;
                answer = null;
                if (a != null)
                {
                    countTasksDec();
                    a(d);
                }
            };

            // Reports progress, throttled. It updates when the progress object has no total yet or
            // when the transfer is complete; otherwise it updates only after at least 1% more of
            // the total since the last report. With a total of 1,000,000 bytes, that means about
            // every 10,000 bytes.
            Action progressUpdate = () =>
            {
                if (total <= 0)
                {
                    return;
                }

                {
                    long _complete, _total;
                    int cur_op = progress.GetOperation(out _complete, out _total);
                    bool needUpdate = false;
                    if (_total == 0 || complete == total)
                    {
                        needUpdate = true;
                    }
                    else
                    {
                        needUpdate = (complete - lastUpdateComplete) * 1.0 / total >= 0.01;
                    }
                    if (needUpdate)
                    {
                        progress.setOperation(cur_op, (long)complete, (long)total);
                        lastUpdateComplete = complete;
                        progress.set((float)complete / total);
                    }
                }
            };

            // Each data chunk is appended to the file, and then control value 0 is returned. That
            // is the code Cmd.NextFrame uses, which in rpcTaskDownloadFile makes the sending side
            // put out its next chunk.
            pipe.OnGet = (msg) =>
            {
                try
                {
                    fileStream.Write(msg, 0, msg.Length);
                    complete += msg.Length;

                    progressUpdate();

                    pipe.PutControl(MsgArg.SerializeToBytes(new MsgArg()
                    {
                        asInt = new MsgArgInt() { val = (int)0 },
                    }));
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    doAnswer(false, MsgArg.SerializeToBytes(new MsgArg()
                    {
                        asInt = new MsgArgInt()
                        {
                            val = e is IOException ? (int)RPC.Error.IO_ERR : (int)RPC.Error.UNDEFINED
                        },
                        asString = e.Message,
                    }));
                }
            };

            // Only Finger is handled; other control codes are ignored.
            pipe.OnGetControl = (msg) =>
            {
                try
                {
                    var control = MsgArg.Deserialize(msg);
                    var cmd = (Cmd)control.asInt.val;
                    switch (cmd)
                    {
                        case Cmd.Finger:
                            // The stream is closed before hashing, so the hash reads the fully
                            // written file.
                            if (fileStream != null)
                            {
                                fileStream.Close();
                                fileStream = null;
                            }
                            if (Hash.file(filePath, -1, null, false) == control.asUInt64.val)
                            {
                                doAnswer(true, MsgArg.SerializeToBytes(new MsgArg()
                                {
                                    asInt = new MsgArgInt() { val = (int)0 },
                                }));
                            }
                            else
                            {
                                doAnswer(false, MsgArg.SerializeToBytes(new MsgArg()
                                {
                                    asInt = new MsgArgInt() { val = (int)RPC.Error.IO_ERR },
                                    asString = "Fingerprint mismatch",
                                }));
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    doAnswer(false, MsgArg.SerializeToBytes(new MsgArg()
                    {
                        asInt = new MsgArgInt()
                        {
                            val = e is IOException ? (int)RPC.Error.IO_ERR : (int)RPC.Error.UNDEFINED
                        },
                        asString = e.Message,
                    }));
                }
            };

            // A cancel finishes the task with CANCELED; if an answer was already sent, doAnswer
            // ignores it.
            progress.AddCancelRequestListener(() =>
            {
                doAnswer(false, MsgArg.SerializeToBytes(new MsgArg()
                {
                    asInt = new MsgArgInt() { val = (int)RPC.Error.CANCELED },
                    asString = "User cancel",
                }));
            });

            try
            {
                // Incremented first inside the try, so the failure path below, which decrements in
                // doAnswer, always has a matching increment.
                countTasksInc();

                var cmd = MsgArg.Deserialize(data);

                var uri = cmd.asString;
                filePath = uri.Substring("file://".Length);
                Utils.EnsureDirectory(filePath);
                // File.Create overwrites any existing file at that path.
                fileStream = File.Create(filePath);

                // A total of 0 keeps progressUpdate silent for the whole transfer.
                total = (long)cmd.asUInt64.val;
                progressUpdate();

                pipe.PutControl(MsgArg.SerializeToBytes(new MsgArg()
                {
                    asInt = new MsgArgInt() { val = (int)0 },
                }));
            }
            catch (Exception e)
            {
                Log.Write("{0}", e.ToString());
                doAnswer(false, MsgArg.SerializeToBytes(new MsgArg()
                {
                    asInt = new MsgArgInt()
                    {
                        val = e is IOException ? (int)RPC.Error.IO_ERR : (int)RPC.Error.UNDEFINED
                    },
                    asString = e.Message,
                }));
            }
        }

        public void rpcTaskDownloadFile(byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress, RPC.TaskPipeHost pipe)
        {
            string filePath = null;
            FileStream fileStream = null;
            long total = 0;
            long complete = 0;
            long lastUpdateComplete = 0;

            Action<byte[]> doAnswer = (d) =>
            {
                if (fileStream != null)
                {
                    try
                    {
                        fileStream.Close();
                        fileStream = null;
                    }
                    catch { }
                }

                var a = answer;
                answer = null;
                if (a != null)
                {
                    countTasksDec();
                    a(d);
                }
            };

            Action progressUpdate = () =>
            {
                if (total <= 0)
                {
                    return;
                }

                {
                    long _complete, _total;
                    int cur_op = progress.GetOperation(out _complete, out _total);
                    bool needUpdate = false;
                    if (_total == 0 || complete == total)
                    {
                        needUpdate = true;
                    }
                    else
                    {
                        needUpdate = (complete - lastUpdateComplete) * 1.0 / total >= 0.01;
                    }
                    if (needUpdate)
                    {
                        progress.setOperation(cur_op, (long)complete, (long)total);
                        lastUpdateComplete = complete;
                        progress.set((float)complete / total);
                    }
                }
            };

            // Sends one chunk, or signals the end of the file. Progress is reported before
            // reading, so it reflects the bytes already sent; complete reaches total on the call
            // that hits end of file.
            Action nextFrame = () =>
            {
                progressUpdate();

                byte[] frame = new byte[4096];
                int readBytes = fileStream.Read(frame, 0, frame.Length);
                if (readBytes > 0)
                {
                    complete += readBytes;
                    // A short read, normally the last chunk, is copied into an array of exactly
                    // readBytes, so the pipe never carries stale bytes from the 4096-byte buffer.
                    if (readBytes != frame.Length)
                    {
                        var frame1 = new byte[readBytes];
                        Array.Copy(frame, frame1, readBytes);
                        pipe.Put(frame1);
                    }
                    else
                    {
                        pipe.Put(frame);
                    }
                    addDownloaded(readBytes);
                }
                else
                {
                    // An empty read means end of file, so Finger is sent to ask the peer for its
                    // hash of the received data.
                    pipe.PutControl(MsgArg.SerializeToBytes(new MsgArg()
                    {
                        asInt = new MsgArgInt() { val = (int)Cmd.Finger },
                    }));
                }
            };

            pipe.OnGetControl = (msg) =>
            {
                try
                {
                    var control = MsgArg.Deserialize(msg);
                    var cmd = (Cmd)control.asInt.val;
                    switch (cmd)
                    {
                        case Cmd.NextFrame:
                            nextFrame();
                            break;

                        case Cmd.Finger:
                            if (fileStream != null)
                            {
                                fileStream.Close();
                                fileStream = null;
                            }
                            // The local file's hash is compared with the 64-bit value sent by the
                            // peer; 0 means success.
                            if (Hash.file(filePath, -1, null, false) == control.asUInt64.val)
                            {
                                doAnswer(MsgArg.SerializeToBytes(new MsgArg()
                                {
                                    asInt = new MsgArgInt() { val = (int)0 },
                                }));
                            }
                            else
                            {
                                doAnswer(MsgArg.SerializeToBytes(new MsgArg()
                                {
                                    asInt = new MsgArgInt() { val = (int)RPC.Error.IO_ERR },
                                    asString = "Fingerprint mismatch",
                                }));
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    doAnswer(MsgArg.SerializeToBytes(new MsgArg()
                    {
                        asInt = new MsgArgInt()
                        {
                            val = e is IOException ? (int)RPC.Error.IO_ERR : (int)RPC.Error.UNDEFINED
                        },
                        asString = e.Message,
                    }));
                }
            };

            progress.AddCancelRequestListener(() =>
            {
                doAnswer(MsgArg.SerializeToBytes(new MsgArg()
                {
                    asInt = new MsgArgInt() { val = (int)RPC.Error.CANCELED },
                    asString = "User cancel",
                }));
            });

            try
            {
                countTasksInc();

                var uri = MsgArg.Deserialize(data).asString;
                filePath = uri.Substring("file://".Length);
                // Opened read-only with FileShare.Read, so other readers can still open the file
                // during the transfer.
                fileStream = new FileStream(filePath, FileMode.Open,
                                            FileAccess.Read, FileShare.Read);

                // The byte total comes from the file length; an empty file gives 0, which keeps
                // progress reporting silent.
                total = fileStream.Length;
                progressUpdate();

                // The first chunk goes out without waiting for a NextFrame request.
                nextFrame();
            }
            catch (Exception e)
            {
                Log.Write("{0}", e.ToString());
                doAnswer(MsgArg.SerializeToBytes(new MsgArg()
                {
                    asInt = new MsgArgInt()
                    {
                        val = e is IOException ? (int)RPC.Error.IO_ERR : (int)RPC.Error.UNDEFINED
                    },
                    asString = e.Message,
                }));
            }
        }

        /// <summary>
        /// Answers 1 if the requested folder exists on this machine and 0 otherwise.
        /// </summary>
        public void rpcRequestCheckFolder(byte[] data, System.Action<byte[]> answer)
        {
            string folder = MsgArg.Deserialize(data).asString;
            bool ok = Directory.Exists(folder);
            answer(MsgArg.SerializeToBytes(new MsgArg()
            {
                asInt = new MsgArgInt() { val = ok ? 1 : 0 },
            }));
        }

        /// <summary>
        /// Resolves the given folder to a UNC path and replies with whatever string
        /// Utils.RequestGetUNCPath hands to its callback.
        /// </summary>
        public void rpcRequestValidateUNC(byte[] data, System.Action<byte[]> answer)
        {
            var folder = MsgArg.Deserialize(data).asString;
            Utils.RequestGetUNCPath(folder, (res) =>
            {
                answer(MsgArg.SerializeToBytes(new MsgArg()
                {
                    asString = res,
                }));
            }, false);
        }

        /// <summary>
        /// Shows UnavailableWindow on the UI thread with the project title and path from the
        /// request. The window itself sends the one reply through answer. A cancel request closes
        /// the window, and closing it replies with failure.
        /// </summary>
        public void rpcTaskSelectFolderDialog(byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            UnavailableWindow unavailableWindow = null;

            if (progress != null)
            {
                // The window is created and closed only on the dispatcher, so the cancel path also
                // posts there instead of touching it directly.
                progress.AddCancelRequestListener(() =>
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                      {
                          if (unavailableWindow != null)
                          {
                              unavailableWindow.Close();
                          }
                          unavailableWindow = null;
                      }));
                });
            }

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (Application.Current.MainWindow != null)
                {
                    var msgParam = MsgArg.Deserialize(data);
                    unavailableWindow = new UnavailableWindow();
                    unavailableWindow.Owner = Application.Current.MainWindow;
                    // The first string is passed as the project title and the second as the path.
                    unavailableWindow.Init(device, msgParam.asStrings.list[0], msgParam.asStrings.list[1], answer);
                    unavailableWindow.Show();
                }
            }));
        }

        /// <summary>
        /// Passes the loaded project's string and the device name to the main window on the UI
        /// thread, when both the window and the link exist.
        /// </summary>
        public void rpcActionOnProjectLoaded(byte[] data)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (Application.Current.MainWindow != null && device.link != null)
                {
                    var msgParam = MsgArg.Deserialize(data);
                    (Application.Current.MainWindow as MainWindow).OnProjectLoaded(msgParam.asString, device.link.Name);
                }
            }));
        }

        public FileP2P(App.Device device)
        {
            this.device = device;
        }
    }

    /// <summary>
    /// Handler for the "LogP2P" RPC. It writes each log line from the device to the application log
    /// and to the shared log list, prefixed with the device name. Errors are only logged.
    /// </summary>
    public class LogP2P
    {
        public void rpcActionLogMessage(byte[] data)
        {
            try
            {
                var msgParam = MsgArg.Deserialize(data);
                var logStr = msgParam.asString;
                Log.Write("{0}: {1}", id, logStr);
                App.AddLog($"{id}: {logStr}");
            }
            catch (Exception e)
            {
                Log.Write("{0}", e.ToString());
            }
        }

        /// <summary>
        /// The link name passed in by Device.tryConnect, used as the prefix on every line.
        /// </summary>
        private string id;

        public LogP2P(string id)
        {
            this.id = id;
        }
    }
}
