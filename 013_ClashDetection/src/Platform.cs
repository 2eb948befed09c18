/*
 * Bootstraps the viewer application on a Unity GameObject and then stays as the shared holder of
 * its paths, window title and shutdown routine. Awake runs Initialize, which sets up libraries,
 * caches, logging, platform settings and submodules, then hooks account changes and schedules
 * removal of a previous working folder. Start wires window-title updates and launches the Run
 * coroutine. Run sends launch statistics, optionally waits for the DorviLin service, sets
 * Initialized, and then either opens a project passed at startup or shows the projects gallery.
 * Startup values flow from command-line arguments into config.StartupSettings and SettingsService,
 * and path placeholders in them are expanded against the paths this class computes.
 */
using aux;
using application.logic;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text.RegularExpressions;
using UnityEngine;
using Debug = UnityEngine.Debug;
using System.Diagnostics;
using amazon.lib;
using Amazon.Util;
using ralveto;
using vim;
using settings;
using ui.common;
using ui.screens;
using Web = amazon.lib.Web;
using ICSharpCode.SharpZipLib.Zip;

/// <summary>
/// Reached elsewhere through Singleton&lt;Platform&gt; via the static Instance property. Most state
/// is set during Awake, so members read before Awake has finished see nulls or defaults.
/// </summary>
public sealed class Platform : MonoBehaviour
{
    /// <summary>
    /// A new GUID is created on every launch in Initialize, so it identifies one run of the
    /// application rather than a user or device.
    /// </summary>
    public Guid SessionId { get; private set; }
    
    /// <summary>
    /// One reusable font info object: RTLWrapConvert overwrites its font, size and style on each
    /// call instead of allocating a new one.
    /// </summary>
    RTL.UnityFontInfo fontInfoCache = new RTL.UnityFontInfo();
    
    private bool _initialized = false;
    /// <summary>
    /// The setter only fires OnInitializedWasChanged when the value actually changes, so setting
    /// true twice raises the event once. It becomes true in Run or in CheckDorviLin.
    /// </summary>
    public bool Initialized
    {
        get { return _initialized; }
        private set
        {
            if (_initialized == value)
                return;
            _initialized = value;
            if (OnInitializedWasChanged != null) OnInitializedWasChanged();
        }
    }

    public event Action OnInitializedWasChanged;

    /// <summary>
    /// Set to false in Initialize and to true in Run when the startup settings ask for DorviLin;
    /// OnAppQuit reads it to decide whether to shut the DorviLin master down.
    /// </summary>
    public static bool IsDorviLinRunning { get; private set; }
    
    /// <summary>
    /// Built by InitializeCache; until then it is null and reading CachePath throws.
    /// </summary>
    IDictionary<RuntimePlatform, string> platformCaches;

    /// <summary>
    /// Looks up the entry for the current platform. TryGetValue sets the out value to null on a
    /// miss, so platforms with no entry, such as the Linux or Android editor, get null rather than
    /// an empty string.
    /// </summary>
    public string CachePath
    {
        get 
        {
            var cachePath = string.Empty;
            platformCaches.TryGetValue(Application.platform, out cachePath);
            return cachePath;
        }
    }

    /// <summary>
    /// Mobile and Linux players use Unity's temporary cache folder. Windows and macOS use the
    /// streaming assets folder when the binary is consolidated; otherwise Windows uses the library
    /// working folder and macOS the persistent data path. Each desktop branch adds both the player
    /// and the editor keys, and only the branch for the running platform executes, so Add never
    /// hits a duplicate key.
    /// </summary>
    private void InitializeCache()
    {
        Debug.Log("Initialize cache paths...");
        platformCaches = new Dictionary<RuntimePlatform, string>()
        {
            {RuntimePlatform.Android, Application.temporaryCachePath},
            {RuntimePlatform.IPhonePlayer, Application.temporaryCachePath},
            {RuntimePlatform.LinuxPlayer , Application.temporaryCachePath}
        };
        if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
        {
            string cachePath = null;
            if (config.StartupSettings.IsBinaryConsolidated)
            {
                cachePath = StreamingAssetsPath;
            }
            else
            {
                cachePath = ralveto.Utils.WindowsWorkingFolder();
            }
            platformCaches.Add(RuntimePlatform.WindowsPlayer, cachePath);
            platformCaches.Add(RuntimePlatform.WindowsEditor, cachePath);
        }
        if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
        {
            string cachePath = null;
            if (config.StartupSettings.IsBinaryConsolidated)
            {
                cachePath = StreamingAssetsPath;
            }
            else
            {
                cachePath = Application.persistentDataPath;
            }
            platformCaches.Add(RuntimePlatform.OSXPlayer, cachePath);
            platformCaches.Add(RuntimePlatform.OSXEditor, cachePath);
        }
    }

    /// <summary>
    /// Holds the same value as StreamingAssetsPath, but captured once in Initialize, so it can be
    /// read without calling the Unity API.
    /// </summary>
    public static string StreamingAssetsPathStatic { get; private set; }

    /// <summary>
    /// The handler is attached before Initialize runs, so LastLoginSaver is initialized as soon as
    /// Run or CheckDorviLin later flips Initialized to true. It does nothing when the flag flips
    /// back to false.
    /// </summary>
    void Awake()
    {
        OnInitializedWasChanged += () => {
            if (Initialized){
                LastLoginSaver.Instance.Initialize();
            }
        };
        Initialize();
        ConfigureAccount();
        RemovePreviousWorkingFolfder();
    }

    /// <summary>
    /// Reads a folder path stored in PlayerPrefs under PrevWorkingFolder and deletes it recursively
    /// through MainThreadActions.
    /// </summary>
    void RemovePreviousWorkingFolfder()
    {
        if (PlayerPrefs.HasKey("PrevWorkingFolder"))
        {
            var prevFolder = PlayerPrefs.GetString("PrevWorkingFolder");
            // The key is removed before the deletion is queued, so the removal is attempted only
            // once even if Directory.Delete throws; the exception is only logged.
            PlayerPrefs.DeleteKey("PrevWorkingFolder");
            MainThreadActions.Add(3, () => {
                try{
                    Debug.Log("Remove prev working folder: " + prevFolder);
                    Directory.Delete(prevFolder, true);
                }catch(Exception e ) {
                    Debug.LogException(e);
                }
            });
        }
    }
    
    /// <summary>
    /// Installed as Text.RTLWrapConvertCallback. It adapts Unity's FontInfo to the helper's font
    /// type by copying the three fields into the shared cache object, then delegates the wrapping
    /// conversion.
    /// </summary>
    string RTLWrapConvert(string value, float width, UnityEngine.UI.Text.FontInfo fontInfo)
    {
        fontInfoCache.Font = fontInfo.font;
        fontInfoCache.FontSize = fontInfo.fontSize;
        fontInfoCache.FontStyle = fontInfo.fontStyle;
        return aux.UnityHelpers.RTLConvert(value, width, fontInfoCache);
    }
    
    /// <summary>
    /// Installs both RTL text callbacks when RTL is enabled and clears both otherwise. Initialize
    /// calls it once and also subscribes it to setting changes, so the callbacks follow the setting
    /// at run time.
    /// </summary>
    void ui5RTLCallbacksRefresh()
    {
        if (UnityHelpers.IsRTLEnabled)
        {
            UnityEngine.UI.Text.RTLConvertCallback = UnityHelpers.RTLConvert;
            UnityEngine.UI.Text.RTLWrapConvertCallback = RTLWrapConvert;
        }
        else
        {
            UnityEngine.UI.Text.RTLConvertCallback = null;
            UnityEngine.UI.Text.RTLWrapConvertCallback = null;
        }
    }

    /// <summary>
    /// A static method marked MonoPInvokeCallback, so native LZMA code can call back into managed
    /// code under AOT compilation. It forwards progress to the current managed compress handler, or
    /// returns 0 when none is set.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(ralveto.LZMA.CompressProgress))]
    static int LZMAprogressCompress(ulong inSize, ulong outSize)
    {
        if(ralveto.LZMA.curProgressCompress == null)
            return 0;
        return ralveto.LZMA.curProgressCompress(inSize, outSize);
    }
    
    /// <summary>
    /// The same forwarding as the compress callback, but for the current uncompress handler.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(ralveto.LZMA.CompressProgress))]
    static int LZMAprogressUncompress(ulong inSize, ulong outSize)
    {
        if(ralveto.LZMA.curProgressUncompress == null)
            return 0;
        return ralveto.LZMA.curProgressUncompress(inSize, outSize);
    }

    /// <summary>
    /// Window title handling only applies to the Windows and macOS standalone players. The Windows
    /// editor only locates its main window. The Run coroutine starts on every platform.
    /// </summary>
    void Start()
    {
        if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.OSXPlayer)
        {
            PlatformHelper.FindMainWindow();
            // The title found at startup is kept as the fallback used by the MainWindowTitle
            // setter whenever no project title is available.
            defaultTitle = MainWindowTitle;
            UpdateWindowTitle();
            LoadedProject.OnProjectWasChanged += (from, to) =>
                {
                    UpdateWindowTitle();
                };
            LoadedProject.OnProjectPropertiesWereChanged += (project) =>
            {
                UpdateWindowTitle();
            };
        }
        else if (Application.platform == RuntimePlatform.WindowsEditor)
        {
            PlatformHelper.FindMainWindow();
        }
        
        var run = Run();
        StartCoroutine(run);
    }

    /// <summary>
    /// PlayerPrefs keys for the Issues and ScreenSharing capability flags, stored as the ints 0 or
    /// 1.
    /// </summary>
    const string keyEnableMarkerOperations = "cloud.issues";
    const string keyEnableScreenSharingOperations = "cloud.screenSharing";

    /// <summary>
    /// The order matters: the UI synchronization context is captured here because Awake runs on the
    /// main thread; cache paths must exist before the working folder, download, zip and marker
    /// folders are set from CachePath; logging starts after the paths; and LoadPlatformSettings
    /// runs before submodules that read settings.
    /// </summary>
    private void Initialize()
    {
        SessionId = System.Guid.NewGuid();

        @async.AsyncUtil.SynchronizationContextUI = SynchronizationContext.Current; 

        UnityHelper.nativeTextureFormat = SceneBuilder.GetNativeTextureFormat();

        ralveto.LZMA.unityProgressCompress = new ralveto.LZMA.CompressProgress(LZMAprogressCompress);
        ralveto.LZMA.unityProgressUncompress = new ralveto.LZMA.CompressProgress(LZMAprogressUncompress);

        // Capabilities are read from PlayerPrefs with a default of 0, so on a fresh install both
        // Issues and ScreenSharing are false. The callback always reports success.
        ralveto.Utils.ReadUserCapsFunc += (ref vim.UserInfo.Capabilities caps) =>
            {
                caps.Issues = PlayerPrefs.GetInt(keyEnableMarkerOperations, 0) != 0;
                caps.ScreenSharing = PlayerPrefs.GetInt(keyEnableScreenSharingOperations, 0) != 0;                
                return true;
            };

        // The counterpart of the reader above: writes each capability back as 1 or 0.
        ralveto.Utils.WriteUserCapsFunc += (caps) =>
            {
                PlayerPrefs.SetInt(keyEnableMarkerOperations, caps.Issues ? 1 : 0);
                PlayerPrefs.SetInt(keyEnableScreenSharingOperations, caps.ScreenSharing ? 1 : 0);                
            };

        // Flags devices whose maximum texture size is 2048 or less, for example a GPU reporting
        // 2048 or 1024.
        if ( SystemInfo.maxTextureSize <= 2048)
        {
            vim.HostApp.textureMax2048 = true;
        }

        ralveto.Utils.CropAndResizePngWorker = aux.TextureOperations.CropAndResizePng;
        ralveto.Utils.ConvertToPngWorker = aux.TextureOperations.ConvertToPng;

        GUIProxySettings.SetLoadSaveImplementation();

        Application.targetFrameRate = 30;

        IsDorviLinRunning = false;

        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.INITIALIZATiON;
        
        RevisionHolder.revisionN = config.StartupSettings.Revision;
        RevisionHolder.revisionHash = config.StartupSettings.RevisionHash;


        // macOS maps to Runtime.Unity, Android, iOS and Linux map to their own values, and every
        // other platform, Windows included, falls through to Runtime.Custom. The result is also
        // stored in UnityHelper.Runtime and passed to HostApp.set.
        HostApp.Runtime runtime = Amazon.Util.UnityHelper.Runtime =
                    (Application.platform == RuntimePlatform.OSXEditor
       || Application.platform == RuntimePlatform.OSXPlayer) ? HostApp.Runtime.Unity
                    : Application.platform == RuntimePlatform.Android ? HostApp.Runtime.Android 
                    : Application.platform == RuntimePlatform.IPhonePlayer ? HostApp.Runtime.IOS
                    : Application.platform == RuntimePlatform.LinuxPlayer ?  HostApp.Runtime.Linux
                    : HostApp.Runtime.Custom;
        HostApp.set(runtime, HostApp.Id.Viewer);

        ralveto.Utils.GlobalConfig.IsBinaryConsolidated = config.StartupSettings.IsBinaryConsolidated;
        // Must run before the CachePath reads below; it also relies on StartupSettings already
        // being available.
        InitializeCache();

        ralveto.Utils.GlobalConfig.WorkingFolder = CachePath;
        amazon.lib.RevisionControl.cloudProjectsPath = CachePath;

        Web.SetCachedDownloadFolder(CachePath);

        ICSharpCode.SharpZipLib.Zip.ZipConstants.temporaryCachePath = CachePath;
        // Marker data is cached in a .markers_cache subfolder of the cache path, for example
        // <cache>/.markers_cache.
        vim.MarkerAPI.Cache.FolderStorage.folder_path = Path.Combine(CachePath, ".markers_cache");

        StreamingAssetsPathStatic = Application.streamingAssetsPath;
            
        // Logging is configured only here, so messages logged earlier in Initialize go through
        // Unity's default handling only.
        InitLog();

        Debug.Log(PlatformHelper.GetExtendedVersionInfo());
        Debug.Log("Runtime: " + runtime);
        Debug.Log("WorkingFolder: " + CachePath);
        Debug.Log(String.Format("SystemInfo.maxTextureSize={0}",UnityEngine.SystemInfo.maxTextureSize));

        WebWrap.Configure();

        // Reads command-line or start-URL values into the startup settings. This has to happen
        // before Run reads ProjectToOpen and BucketName.
        LoadPlatformSettings();

        var netClient = new NetworkClient(Singleton<NetworkControl>.Instance);
        
        InputHelper.Initialize();
        
        // init Hotkeys
        HotkeysController.Initialize();
        NavigationManager.Initialize();

        RetinaSupport.Initialize();
        RenderTo1024x768.Activate();
        
        ProjectManager.Initialize();

        // Enables program-controlled point size and point smoothing through direct GL calls, only
        // when the OpenGL renderer is active.
        if (PlatformHelper.IsOpenGLEnabled)
        {
            const UInt32 GL_PROGRAM_POINT_SIZE_EXT = 0x8642;
            const UInt32 GL_POINT_SMOOTH = 0x0B10;
            PlatformHelper.glEnable(GL_PROGRAM_POINT_SIZE_EXT);
            PlatformHelper.glEnable(GL_POINT_SMOOTH);
        }

        // Subscribes first and then applies the current state once, so the RTL callbacks are
        // correct immediately and stay correct after later changes.
        SettingsService.Instance.CurrentSettings.OnIsRTLEnabledWasChanged += ui5RTLCallbacksRefresh;
        ui5RTLCallbacksRefresh();

        InitializeSubmodules();

    }

     /// <summary>
     /// Initializes the spell checker and plugs its handlers into UnityEngine.UI.InputField's
     /// static hooks for the context menu, word detection, highlighting, plain-text conversion and
     /// cursor correction. Time.realtimeSinceStartup before and after is logged to measure how long
     /// initialization takes.
     /// </summary>
     void InitializeSpellChecker()
    {
        var before = Time.realtimeSinceStartup;
        Debug.Log(String.Format("_____ spell checker is going to initializing... / realtimeSinceStartup: {0}", Time.realtimeSinceStartup));
         
        SpellChecker.Initialize();
        UnityEngine.UI.InputField.SpellCheckerMenuVisualizer += SpellChecker.Instance.ShowContextMenu;
        UnityEngine.UI.InputField.ContextMenuHider += SpellChecker.Instance.HideContexMenu;
        UnityEngine.UI.InputField.IncorrectedWordDeterminer += SpellChecker.DetermineIncorrectedWords;
        UnityEngine.UI.InputField.IncorrectWordsHighlighter = SpellChecker.HighlightIncorrectWords;
        UnityEngine.UI.InputField.HighlightedText2PlaneTextConverter = SpellChecker.HighlightedText2PlaneText;
        UnityEngine.UI.InputField.CursorCorrector = SpellChecker.CursorCorrector;
        // Returns false when the settings service is not yet available, so input fields skip spell
        // checking instead of throwing.
        UnityEngine.UI.InputField.SpellCheckerAviabilityDeterminer = () => { return SettingsService.Instance?.CurrentSettings.IsSpellCheckerActive.Value ?? false; };
        Debug.Log(String.Format("_____ spell checker initialized / realtimeSinceStartup: {0} / {1}", Time.realtimeSinceStartup, Time.realtimeSinceStartup - before));
    }

    /// <summary>
    /// Reacts to ticket changes from RevisionControl. A null ticket clears the loaded project and
    /// asks the user to sign in.
    /// </summary>
    void ConfigureAccount()
    {
        RevisionControl.Instance.TicketChanged += (ticket) =>
        {
            // In consolidated-binary mode, ticket changes are ignored entirely.
            if (config.StartupSettings.IsBinaryConsolidated)
                return;
            
            if (ticket == null)
            {
                Debug.Log("Ticket is invalidated (null). User should be authorized.");
                // The sign-in screen is not shown while the progress screen is active, but the
                // loaded project is cleared either way.
                LoadedProject.Instance = null;
                if (FeaturesController.Instance.CurrentState != ScreensEnum.PROGRESS_SCREEN)
                    LoginScreen.Instance.Show(LoginScreen.InternalVisibilityState.SignIn);
            }
        };
    }

    /// <summary>
    /// Initialize dependent submodules
    /// </summary>
    private void InitializeSubmodules()
    {
        // Localization is initialized first, before the spell checker and the vector document
        // processor.
        Daltalia.Localization.LocalizationImpl.Initialize();

        InitializeSpellChecker();
        
        Debug.Log("_____ VectorDocumentProcessor is going to initializing...");
        VectorDocumentProcessor.Instance.Open();
        
        _ftsManager = fts.FtsManager.Instance;
    }

    /// <summary>
    /// Holds the exact delegate instance added to Web.OnConnectionChanged, so OnConnectionChanged
    /// can remove that same instance.
    /// </summary>
    System.Action<bool> onConnectionChangedEvent;

    fts.FtsManager _ftsManager;

    /// <summary>
    /// Sends an AppLaunch statistic containing the navigation mode, graphic quality and language.
    /// proxy_server is added only when a proxy is on, so it is either "true" or absent.
    /// </summary>
    void AddStat()
    {
        var values = new Dictionary<string, string>
        {
            {"navigation_mode", Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode.ToString()},
            {"graphic_mode", Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality.ToString()},
            {"language", Singleton<SettingsService>.Instance.CurrentSettings.CurrentLanguage.ToString()},
        };
        if (Web.ProxySettings.IsOn)
        {
            values["proxy_server"] = "true";
        }
        Statistics.AddStat(StatActionType.AppLaunch, values);
    }

    /// <summary>
    /// A one-shot handler: it unsubscribes itself on the first connection change and then sends the
    /// launch statistic. The bool argument is ignored.
    /// </summary>
    void OnConnectionChanged(bool tmp)
    {
        amazon.lib.Web.OnConnectionChanged -= onConnectionChangedEvent;
        onConnectionChangedEvent = null;
        this.AddStat();
    }

    /// <summary>
    /// When DorviLin is requested, the launch statistic is deferred until the first connection
    /// change. Otherwise it is sent right away, because startDorviLin stays null and null != true.
    /// </summary>
    IEnumerator  Run()
    {
        bool? startDorviLin = null;
        // startDorviLin and IsDorviLinRunning are both set to true only in this branch; otherwise
        // startDorviLin stays null when passed to CheckConnectStart.
        if (config.StartupSettings.RunDorviLin)
        {
            onConnectionChangedEvent = OnConnectionChanged;
            amazon.lib.Web.OnConnectionChanged += onConnectionChangedEvent;

            DorviLin.ViewerMaster.Initialize();
            startDorviLin = IsDorviLinRunning = true;
        }
        if (!config.StartupSettings.IsBinaryConsolidated)
        {
            Web.CheckConnectStart(startDorviLin);
        }
        if (startDorviLin != true)
        {
            AddStat();
        }
        
        Debug.Log("Run! StartupSettings:\n  " + config.StartupSettings.ToString2());
        // When the shared online mirror is on, Initialized is set only after CheckDorviLin
        // finishes successfully. If that check fails, Initialized stays false and neither branch
        // below runs.
        if (Web.ShareOnlineMirror == true)
            yield return StartCoroutine(CheckDorviLin());
        else
            Initialized = true;

        // NOTES: It is defined so because order of OpenPassedProject call (after Initialized is set). 
        bool openPassedProject = !string.IsNullOrEmpty(config.StartupSettings.ProjectToOpen)
                                 || !string.IsNullOrEmpty(config.StartupSettings.BucketName);
        // An explicit project or bucket takes priority over the gallery start action. The gallery
        // is shown only if ProjectsScreen.Instance already exists.
        if (Initialized && openPassedProject)
        {
            OpenPassedProject();
        }
        // With no project to open, the start action shows the projects gallery; with no ticket it asks for sign-in.
        else if (Initialized && config.StartupSettings.StartUpAction == config.StartupSettings.StartUpActionEnum.ShowProjectsWindow && ui.screens.gallery.mvc.ProjectsScreen.Instance != null)
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
    }

    /// <summary>
    /// Polls once per frame, updating the network client, until the shared online state has been
    /// updated. A connection error shows a localized error box whose callback quits the application
    /// silently, and the coroutine ends without setting Initialized.
    /// </summary>
    IEnumerator CheckDorviLin()
    {
        
        while (!Web.SharedOnlineStateUpdated)
        {
            if (DorviLin.ServiceClient.Singleton.IsErrorConnect)
            {
                Debug.LogError("Can't connect to DorviLin: " + DorviLin.ServiceClient.Singleton.ErrorMessage);
                Action<bool> errConnectExit = (result) =>
                    {
                        Singleton<ApplicationQuitter>.Instance.silentQuit = true;
                        Application.Quit();
                    };
                string precise = UserText.GetLocalizedString("Can't launch DorviLin.\nApplication will be terminated.");
                MessageBoxPopup.Instance.ShowError(errConnectExit, precise + "\n" + DorviLin.ServiceClient.Singleton.ErrorMessage);
                yield break;
            }
            Singleton<NetworkControl>.Instance.Client.Update();
            yield return new WaitForEndOfFrame();
        }

        Initialized = true;
    }

    /// <summary>
    /// Builds the display name and ProjectReference from the startup settings. With a project path,
    /// the name is the file name without extension; for example, a canonical path ending in
    /// /House.vim gives House. With only a bucket, the bucket name is used as the name and its
    /// cache path at revision -1 as the location.
    /// </summary>
    private void OpenPassedProject()
    {
        string projectToOpen = config.StartupSettings.ProjectToOpen;
        string bucketName = config.StartupSettings.BucketName;
        string name = string.Empty;
        ProjectReference reference = null;
        if (!String.IsNullOrEmpty(projectToOpen))
        {
            name = projectToOpen;
            // If GetFileNameWithoutExtension throws, the error is logged and the raw projectToOpen
            // string is kept as the name.
            var canonical = ProjectHelper.ToACanonicalForm(projectToOpen);
            try
            {
                name = Path.GetFileNameWithoutExtension(canonical);
            }
            catch (Exception e)
            {
                DebugConsole.LogError("Exception: {0}", e);
            }
            // A bucket given together with a path produces a reference to that path inside the
            // bucket; without a bucket, the reference is to the path alone.
            if (!string.IsNullOrEmpty(bucketName))
            {
                reference = new ProjectReference(bucketName, canonical);
            }
            else
            {
                reference = new ProjectReference(canonical);
            }
        }
        else
        {
            name = bucketName;
            reference = new ProjectReference(bucketName, RevisionControl.ProjectCachePath(bucketName, -1));
        }

        Debug.Log(string.Format("Open projectReference: {0}", reference));

        // Opens at revision -1; the two false flags are passed through unchanged to ProjectOpener.
        Singleton<ProjectOpener>.Instance.Open(name, reference, -1, false, false);
    }

    /// <summary>
    /// Each shutdown step sits in its own empty catch, so one failing step does not stop the later
    /// ones. The loaded project is closed before the network client, the spell checker, DorviLin
    /// and the libraries are terminated.
    /// </summary>
    public static void OnAppQuit()
    {
        try{
            LoadedProject.Close(true);
        }catch{ }
        try{
            TextureCache.OnAppQuit();
        }catch{ }
        try {
            if (Singleton<NetworkControl>.Instance.Client != null)
            {
                Singleton<NetworkControl>.Instance.Client.OnApplicationQuit();
            }
        }catch{}
        try{
            SpellChecker.Instance.Dispose();
        }catch{}
        try {
            if (IsDorviLinRunning)
            {
                DorviLin.ViewerMaster.OnAppQuit();
            }
        }catch{}
        try {
            amazon.lib.RevisionControl.Terminate();
        } catch {}
        try {
            WebWrap.Terminate();
        } catch {}
    }

    /// <summary>
    /// Disposes the vector document processor whenever this component is disabled, including during
    /// scene teardown.
    /// </summary>
    void OnDisable()
    {
        VectorDocumentProcessor.CloseInstance();
    }

    /// <summary>
    /// Library messages copied to the Unity console start with this key. The suffix constant below
    /// is appended to Unity messages written into the library log, so each side can recognise and
    /// drop its own echoes.
    /// </summary>
    const string logAmazonLibKey = "amazon.lib:";
    const string logViewerToAmazonLibPrefix = "\u00A0";
 
    /// <summary>
    /// Attached to Application.logMessageReceived and copies Unity log messages into the library
    /// log. Exceptions include their stack trace, other types only the message.
    /// </summary>
    private void HandleLog(string logString, string stackTrace, LogType logType)
    {
        // Drops messages that WriteLibraryLogToConsole already mirrored from the library, which
        // would otherwise be written back into the library log and loop.
        if(logString.StartsWith(logAmazonLibKey))
            return;
 
        if (logType == LogType.Exception)
        {
            Log.Write("{0} : {1}. {2}", logType, logString, stackTrace);
        }
        else
        {
            // Log messages starting with "Skipped" are discarded.
            if (logType == LogType.Log && logString.StartsWith("Skipped"))
            {
                return;
            }
            // Only the first "Screen position out of view frustum" error is kept; once
            // spovf_counter reaches 1, every later one is dropped for the rest of the session.
            if (logType == LogType.Error && logString.StartsWith("Screen position out of view frustum"))
            {
                if (spovf_counter == 0)
                    ++spovf_counter;
                else
                    return;
            }
            // The suffix is appended to the format string, so the library-side console mirror can
            // skip these lines when they come back through writeLogEvent.
            Log.Write("{0} : {1}" + logViewerToAmazonLibPrefix, logType, logString);
        }
    }
    /// <summary>
    /// Stays at 0 until the first frustum error and at 1 after it; nothing in this class resets it.
    /// </summary>
    private int spovf_counter = 0;

    const string lastLogCleanupDateKey = "lastLogCleanupDate";
        
    /// <summary>
    /// Configures stack traces, then the platform-specific log routing, and finally the SQLite
    /// provider, whose version is written to the log.
    /// </summary>
    void InitLog()
    {
        PlatformHelper.InitializeLogRedirection();

        // Warnings, errors and plain logs get full stack traces only in the macOS player and none
        // elsewhere; exceptions always get full traces.
        StackTraceLogType traceLevel = StackTraceLogType.None;
        switch (Application.platform)
        {
            case RuntimePlatform.OSXPlayer:
                traceLevel = StackTraceLogType.Full;
                break;
            default:
                traceLevel = StackTraceLogType.None;
                break;
        }
        Application.SetStackTraceLogType(
            LogType.Warning, traceLevel);
        Application.SetStackTraceLogType(
            LogType.Error, traceLevel);
        Application.SetStackTraceLogType(
            LogType.Log, traceLevel);
        Application.SetStackTraceLogType(
            LogType.Exception, StackTraceLogType.Full);

        // In the Windows editor and on Android, every library log message is also mirrored to the
        // Unity console.
        if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.Android)
        {
            int mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            Log.writeLogEvent += (message) =>
            {
                // Lines that came from HandleLog end with the suffix and are skipped here, which
                // prevents the two hooks from echoing each other.
                if (message.EndsWith(logViewerToAmazonLibPrefix))
                {
                    return;
                }
                // Messages raised on the thread that ran InitLog are written immediately; messages
                // from other threads are queued through MainThreadActions.
                if (mainThreadId == System.Threading.Thread.CurrentThread.ManagedThreadId)
                {
                    WriteLibraryLogToConsole(message);
                }
                else
                {
                    MainThreadActions.Add(() =>
                    {
                        WriteLibraryLogToConsole(message);
                    });
                }
            };
        }

        if (Application.platform == RuntimePlatform.WindowsPlayer
            || Application.platform == RuntimePlatform.WindowsEditor)
        {
            // In consolidated mode, library messages are forwarded to the Unity console with the
            // key prefix and nothing is written to a log file. Otherwise a file log named "viewer"
            // is created and Unity messages are fed into it.
            if (config.StartupSettings.IsBinaryConsolidated)
            {
                int mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                Log.writeLogEvent += (message) =>
                {
                    if (mainThreadId == System.Threading.Thread.CurrentThread.ManagedThreadId)
                    {
                        try{
                        Debug.Log(logAmazonLibKey + " " + message);
                        }catch{}
                    }
                    else
                    {
                        MainThreadActions.Add(() =>
                        {
                            try{
                            Debug.Log(logAmazonLibKey + " " + message);
                            }catch{}
                        });
                    }
                };

            }
            else {
                ralveto.Utils.LogHelper.InitializeLog("viewer");
                // In the Windows editor this runs alongside the console mirror above; the prefix
                // and suffix checks are what stop them from echoing each other.
                Application.logMessageReceived += HandleLog;

                Log.ViewerToAmazonLibSuffix = logViewerToAmazonLibPrefix;

                // Cleanup gets a size limit plus a getter and a setter that keep the last cleanup
                // date in PlayerPrefs, so the date survives restarts.
                ralveto.Utils.LogHelper.Cleanup(10485760, () => PlayerPrefs.GetString(lastLogCleanupDateKey, string.Empty), (s) => PlayerPrefs.SetString(lastLogCleanupDateKey, s), true);
            }
        }
        else if (Application.platform == RuntimePlatform.Android)
        {
            string logsFolderPath;
            // The log folder is obtained by calling GetLogsFolder on the current Android activity
            // through the Java bridge; the AndroidJavaClass is disposed once the call returns.
            using(var unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer")) 
            {
                logsFolderPath = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity").Call<string>("GetLogsFolder");
            }
            ralveto.Utils.LogHelper.InitializeLog("viewer", null, null, null, logsFolderPath);

            Application.logMessageReceived += HandleLog;
            Debug.Log("Log created in path: " + ralveto.Utils.LogHelper.LogFilePath);
            ralveto.Utils.LogHelper.Cleanup(10485760, () => PlayerPrefs.GetString(lastLogCleanupDateKey, string.Empty), (s) => PlayerPrefs.SetString(lastLogCleanupDateKey, s), true);
        }
        // The provider must be registered before any SQLite call, including the version query on
        // the next line.
        SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());
        Log.Write("SQLite3 Version: {0}", SQLite.SQLite3.LibVersionNumber());
    }

    /// <summary>
    /// Picks the Unity log level from the message text. "ERROR at", or "exception" in any case,
    /// gives an error; otherwise "Warning" (case-sensitive) gives a warning; anything else is a
    /// plain log. For example, "Unhandled Exception: x" is logged as an error. Failures are
    /// swallowed.
    /// </summary>
    internal static void WriteLibraryLogToConsole(string message)
    {
        try
        {
            if (message.Contains("ERROR at") || message.IndexOf("exception", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Debug.LogError(logAmazonLibKey + " " + message);
            }
            else if (message.Contains("Warning"))
            {
                Debug.LogWarning(logAmazonLibKey + " " + message);
            }
            else
            {
                Debug.Log(logAmazonLibKey + " " + message);
            }
        }
        catch { }
    }

    /// <summary>
    /// Collects startup values and resolves the language and UI scale. On iOS only a start URL is
    /// read. Elsewhere, command-line arguments are parsed; a failure in one argument is logged and
    /// does not stop the others.
    /// </summary>
    private void LoadPlatformSettings()
    {
        var projectToOpen = string.Empty;
        var bucketName = string.Empty;
        
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            projectToOpen = SceneOpenerScreen.GetStartUrl();
        }
        else
        {
            // Captures projectToOpen and bucketName by closure, so assignments made inside the
            // callback are visible after ParseArguments returns.
            Action<string, string> parametersProcessor = (parameter, value) =>
            {    
                try
                {
                    if (parameter == "fileToOpenUrl")
                    {
                        projectToOpen = value;
                    }
                    // Enum values are parsed case-insensitively, so navigationMode=orbit and
                    // navigationMode=Orbit give the same value. A name that is not defined throws
                    // and is caught below.
                    if (parameter == "bucketName")
                    {
                        bucketName = value;
                    }
                    else if (parameter == "navigationMode")
                    {
                        var navigationMode = (NavigationModeEnum)Enum.Parse(typeof(NavigationModeEnum), value, true);
                        Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode = navigationMode;
                        config.StartupSettings.NavigationMode = navigationMode;
                    }
                    else if (parameter == "navigation3dConnexionMode")
                    {
                        var navigation3dConnexionMode = (Navigation3dConnexionModeEnum)Enum.Parse(typeof(Navigation3dConnexionModeEnum), value, true);
                        Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = navigation3dConnexionMode;
                    }
                    else if (parameter == "afterLoadingSceneMode")
                    {
                        config.StartupSettings.AfterLoadingSceneMode = (config.StartupSettings.AfterLoadingSceneModeEnum)Enum.Parse(typeof(config.StartupSettings.AfterLoadingSceneModeEnum), value, true);
                    }
                    else if (parameter == "displayMode")
                    {
                        config.StartupSettings.IsRetinaForciblyActivated = (value == "force2x");
                    }
                    else if (parameter == "uiScale")
                    {
                        float uiScale;
                        // A value that cannot be parsed falls back to 1, so uiScale=abc behaves
                        // like uiScale=1.
                        config.StartupSettings.UIScale = float.TryParse(value, out uiScale)? uiScale : 1;
                    }
                }
                catch (Exception e){
                    Debug.LogException(e);
                }
            };

            ParseArguments(CommandLineArguments, parametersProcessor);
        }

        // In consolidated-binary mode, any project or bucket from the arguments is ignored and the
        // configured values are kept.
        if (!config.StartupSettings.IsBinaryConsolidated)
        {
            if (!string.IsNullOrEmpty(projectToOpen))
             {
                 config.StartupSettings.ProjectToOpen = projectToOpen;
             }
             if (!string.IsNullOrEmpty(bucketName))
             {
                 config.StartupSettings.BucketName = bucketName;
             }
        }

        config.StartupSettings.DefaultProject = ReplacePathes(config.StartupSettings.DefaultProject);

        config.StartupSettings.ProjectToOpen = ReplacePathes(config.StartupSettings.ProjectToOpen);

        // An explicit startup language always wins. Otherwise the system language is used, but
        // only when no language has been chosen yet.
        if (SettingsService.Instance.CurrentSettings.CurrentLanguage == SupportedLanguageEnum.None
            || config.StartupSettings.Language != SupportedLanguageEnum.None)
        {
            var language = config.StartupSettings.Language;
            if (language == SupportedLanguageEnum.None)
            {
                language = SystemLanguage2SupportedLanguage();
            }
            SettingsService.Instance.CurrentSettings.CurrentLanguage = language;            
        }

        // Recalculated only when the UI scale is unset or Retina is forced. Forced Retina gives 2;
        // otherwise a UIScale other than 1 gives -1 and exactly 1 gives 0. For example,
        // uiScale=1.5 without force2x gives -1.
        if (SettingsService.Instance.CurrentSettings.UIScale == UIScaleEnum.None || config.StartupSettings.IsRetinaForciblyActivated)
        {
            SettingsService.Instance.CurrentSettings.UIScale =
                (UIScaleEnum)(config.StartupSettings.IsRetinaForciblyActivated ? 2 : config.StartupSettings.UIScale != 1f ? -1 : 0);
        }
    }
	
    public static Platform Instance 
    { 
        get { return Singleton<Platform>.Instance; }
    }
    
    /// <summary>
    /// Casts Unity's SystemLanguage straight to SupportedLanguageEnum, which only works for entries
    /// that share the same numeric value. Undefined results and exceptions both fall back to
    /// English.
    /// </summary>
    public static SupportedLanguageEnum SystemLanguage2SupportedLanguage()
    {
        try
        {
            Debug.Log("get system language: " + Application.systemLanguage);

            var language = (SupportedLanguageEnum)Application.systemLanguage;
            if (Enum.IsDefined(typeof(SupportedLanguageEnum), language))
            {
                return language; 
            }else
            {
                return SupportedLanguageEnum.English;
            }

        }catch(Exception e){
            Debug.LogException(e);
        }
        return SupportedLanguageEnum.English;
    }

    /// <summary>
    /// Command line argument (for desktop platform only)
    /// </summary>
    private static string[] CommandLineArguments
    {
        get
        {
            try
            {
                // Logs the arguments and returns them as given. If reading them throws, an empty
                // array is returned instead.
                var args = SystemHelpers.CommandLineArgs;
                Debug.Log("GetCommandLineArgs: " + (args != null ? string.Join(", ", args) : string.Empty));
                return args;
            }catch{
                return new string[] {};
            }
        }
    }

    /// <summary>
    /// Process the program arguments.
    /// </summary>
    private static void ParseArguments(IEnumerable<string> args, Action<string, string> argumentProcessor)
    {
        // A null argument list or processor is ignored.
        if (args == null || argumentProcessor == null)
        {
            return;
        }

        // Each argument is tested against the known names in this order and is passed to the
        // processor for the first name that matches only.
        foreach (var argument in args)
        {
            // NOTES: Unified handling
            if (CheckParameter(argument, "fileToOpenUrl", argumentProcessor)) continue;
            if (CheckParameter(argument, "bucketName", argumentProcessor)) continue;
            if (CheckParameter(argument, "navigationMode", argumentProcessor)) continue;
            if (CheckParameter(argument, "navigation3dConnexionMode", argumentProcessor)) continue;
            if (CheckParameter(argument, "campos", argumentProcessor)) continue;
            if (CheckParameter(argument, "afterLoadingSceneMode", argumentProcessor)) continue;
            if (CheckParameter(argument, "displayMode", argumentProcessor)) continue;
            if (CheckParameter(argument, "uiScale", argumentProcessor)) continue;
        }
    }

    /// <summary>
    /// Builds a pattern such as "uiScale=(?&lt;uiScale&gt;[\S\s]+)". The match is not anchored, so
    /// "-uiScale=1.5" matches and passes "1.5". The value is everything after the equals sign,
    /// spaces included.
    /// </summary>
    private static bool CheckParameter(string argument, string parameter, Action<string, string> argumentProcessor)
    {
        var regex = string.Format("{0}=(?<{0}>[\\S\\s]+)", parameter);
        var rs = Regex.Match(argument, regex);
        var g = rs.Groups[parameter];
        if (!g.Success)
        {
            return false;
        }

        argumentProcessor(parameter, g.Value);

        return true;
    }

    private static string documentsPath = string.Empty;

    /// <summary>
    /// Computed once and cached. iOS and Android use persistentDataPath. Other platforms use the
    /// user's Documents folder, falling back to the folder above Application.dataPath if that
    /// lookup throws.
    /// </summary>
    public static string DocumentsPath
    {
        get
        {
            if (string.IsNullOrEmpty(documentsPath))
            {
                if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    documentsPath = Application.persistentDataPath;
                }
                /* Application.persistentDataPath; for android device returns Android/data/APPLICATION NAME/files */
                else if(Application.platform == RuntimePlatform.Android)
                {
                    documentsPath = Application.persistentDataPath;
                }
                else
                {
                    try
                    {
                        documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    }
                    catch 
                    { 
                        documentsPath = Path.Combine(Application.dataPath, "..");  
                    }
                }
            }
            return documentsPath;
        }
    }

    public enum SpecialFolder
    {
        Desktop,
        Documents,
        Home,
    }

    private static string[] specialFolders = null;

    /// <summary>
    /// Computed once as the Desktop and Documents folders. If building it throws, an empty array is
    /// cached and returned from then on.
    /// </summary>
    public static string[] SpecialFolders
    {
        get 
        {
            if (specialFolders != null)
            {
                return specialFolders;
            }

            try
            {
                specialFolders = new string[] { Environment.GetFolderPath(Environment.SpecialFolder.Desktop), DocumentsPath };
            }
            catch (Exception e)
            {
                DebugConsole.LogError("{0}", e);
                specialFolders = new string[] { };
            }

            return specialFolders;
        }
    }
    /// <summary>
    /// On iOS and Android this points to the documents path; everywhere else it is Unity's
    /// dataPath.
    /// </summary>
    private static string DataPath
    {
        get
        {
            switch (Application.platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    return DocumentsPath;
                case RuntimePlatform.Android:
                    return DocumentsPath;
                default:
                    return Application.dataPath;
            }
        }
    }

    public static string StreamingAssetsPath
    {
        get
        {
            return Application.streamingAssetsPath;
        }
    }

    /// <summary>
    /// Expands placeholders in a startup path. DataPath and CachePath are converted with
    /// ProjectHelper.ToUri, while StreamingAssetsPath is inserted as is. For example,
    /// "${DataPath}/demo.vim" becomes the URI form of the data path followed by /demo.vim. Null or
    /// empty input is returned unchanged.
    /// </summary>
    public static string ReplacePathes(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        value = Regex.Replace(value, @"\${DataPath}", aux.ProjectHelper.ToUri(DataPath));
        // Goes through the Platform singleton, so it needs InitializeCache to have run already.
        value = Regex.Replace(value, @"\${CachePath}", aux.ProjectHelper.ToUri(aux.Singleton<Platform>.Instance.CachePath));
        value = Regex.Replace(value, @"\${StreamingAssetsPath}", StreamingAssetsPath);
        // Any placeholder left after the three known ones is removed, so an unknown name such as
        // ${Foo} becomes an empty string.
        value = Regex.Replace(value, @"\${\S*}", string.Empty);

        return value;
    }

    /// <summary>
    /// Excluded from Unity serialization; it is filled in Start from the window title found at
    /// launch.
    /// </summary>
    [NonSerialized]
    string defaultTitle = string.Empty;

    /// <summary>
    /// Uses the loaded project's title, or an empty string when no project is loaded; the setter
    /// then turns an empty title into the default title.
    /// </summary>
    void UpdateWindowTitle()
    {
        MainWindowTitle = LoadedProject.Instance != null ? LoadedProject.Instance.Title : string.Empty;
    }

    public string MainWindowTitle
    {
        get
        {
            return PlatformHelper.MainWindowTitle;
        }
        set
        {
            // Null or empty values restore the title captured at startup, so closing a project
            // puts the original window title back.
            PlatformHelper.MainWindowTitle =  string.IsNullOrEmpty(value) ? defaultTitle : value;
        }
    }
}
