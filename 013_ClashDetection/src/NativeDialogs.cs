/*
 * Wraps a native dialog plugin so the app can show file-open, folder, save, IFC save, video save,
 * executable export and colour-picker dialogs. Each Open or Show method does nothing while
 * IsNativeDialogVisible is true. Otherwise it sets that flag, stores the caller's callback in a
 * static field for its dialog kind, and passes the plugin a static method to call back. That
 * method logs the result, normalises the path and approval, calls the stored callback and clears
 * the flag. The flag and callback fields are shared statics, so at most one native dialog is open
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using AOT;
using aux;
using settings;
using static settings.Paramerters;
using ui.screens;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class NativeDialogs
{
    static bool _isNativeDialogVisible = false;
    /// <summary>
    /// Setting the flag also sets UIHelper.IgnoreInput, so Unity UI ignores input while a native
    /// dialog is open; the setter acts only on an actual change.
    /// </summary>
    public static bool IsNativeDialogVisible
    {
        get { 
            return _isNativeDialogVisible;
        }
        private set
        {
            if (_isNativeDialogVisible == value)
                return;
            _isNativeDialogVisible = value;
            UIHelper.IgnoreInput = IsNativeDialogVisible;
        }
    }
    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "SetLogCallback")]
    static extern void SetLogCallback(LogDelegate callback);
    
    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "_openSelectFolderDialog")]
    static extern void _openSelectFolderDialog(FolderSelectedDelegate folderSelectedDelegate, string parentWindowName, string defaultFolder);
    
    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "_openSelectFileDialog")]
    static extern void _openSelectFileDialog(FilesSelectedDelegate fileSelectedDelegate, string[] filterNames, string[] filterValues, int filterCount, bool allowMultiSelect, string parentWindowName);
    
    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "_openSaveFileDialog")]
    static extern void _openSaveFileDialog(ItemSaveSelectedDelegate fileSelectedDelegate, string tempName, string filter, string defaultExtension, string parentWindowName);

    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "PC_ShowSaveFileDialog")]
    static extern void PC_ShowSaveFileDialog(FileSelectedDelegate callback,
        string title, string defaultFileName, string filter, uint defaultFilterIndex, IntPtr parentWindow);

    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
        EntryPoint = "PC_ShowSaveIfcDialog")]
    static extern void PC_ShowSaveIfcDialog(FileSelectedDelegate callback,
        string title, string defaultFileName, uint defaultFilterIndex, IntPtr parentWindow, string[] localizations);
    
    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "_openSaveVideoDialog")]
    static extern void _openSaveVideoDialog(VideoSelectedDelegate fileSelectedDelegate, string tempName, string filter, int selectedQualityID, string parentWindowName, string selectedExtension, string[] quality, int qualityCount, string[] localizations);

    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "_openSelectMacAppFolderDialog")]
    static extern void _openSelectMacAppFolderDialog(ExportToExeDelegate folderSelectedDelegate, string parentWindowName, string defaultFolder, bool exportIssues);
    
    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "_openExportToExeDialog")]
    static extern void _openExportToExeDialog(ExportToExeDelegate fileSelectedDelegate, string tempName, string filter, bool exportIssuesPicked, string parentWindowName, string selectedExtension, string[] localizations);

    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "_openSystemColorPicker")]
    static extern void _openSystemColorPicker(ColorSelectedDelegate callback, string parentWindowName);

    /// <summary>
    /// Caller callbacks, one per dialog kind, replaced each time a dialog of that kind opens. Most
    /// start as no-op lambdas so the native callbacks can invoke them without a null check.
    /// </summary>
    static Action<bool, string[]> onFinishFileSelectingCallback = (a,b)=>{};
    static Action<bool, string> onFinishFileSavingCallback = (a,b)=>{};
    /// <summary>
    /// These are declared as events but assigned with =, so each new dialog replaces the previous
    /// subscriber instead of adding to it.
    /// </summary>
    static event Action<bool, string, uint> _fileWasSelectedCallbackCache;
    static event Action<bool, string, uint> _folderWasSelectedCallbackCache;
    static Action<bool, string> onFinishVideoCallback = (a, b) => { };
    static Action<bool, string, bool> onFinishExportToExeCallback = (a, b, c) => { };
    static Action<bool, string> onFinishFolderSelectingCallback = (a,b)=>{};
    const string pluginName = "PCNativeDialogs";

    /// <summary>
    /// One filter entry, holding an extension without its leading dot and its display text;
    /// MakeExtensionFilterString joins entries into a single string.
    /// </summary>
    public struct ExtensionFilter
    {
        public string extNoDot;
        public string desc;
        public ExtensionFilter(string extNoDot, string desc)
        {
            this.extNoDot = extNoDot;
            this.desc = desc;
        }
    }

    delegate void LogDelegate([MarshalAs(UnmanagedType.LPWStr)] string message);

    delegate void FolderSelectedDelegate(bool state, [MarshalAs(UnmanagedType.LPWStr)] string folderPath);

    /// <summary>
    /// The native side sends the path array with fileCount as its length, which SizeParamIndex = 0
    /// tells the marshaller.
    /// </summary>
    delegate void FilesSelectedDelegate(int fileCount,[MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 0)] string[] filePaths, bool state);

    private delegate void ItemSaveSelectedDelegate(bool state, [MarshalAs(UnmanagedType.LPWStr)] string Path);

    private delegate void FileSelectedDelegate(bool approved, [MarshalAs(UnmanagedType.LPWStr)] string fullPath, uint extensionIndex);

    delegate void VideoSelectedDelegate(bool state, [MarshalAs(UnmanagedType.LPWStr)] string folderPath, [MarshalAs(UnmanagedType.LPWStr)] string quality);

    delegate void ExportToExeDelegate(bool state, [MarshalAs(UnmanagedType.LPWStr)] string folderPath, bool exportIssues);

    public delegate void PickCallbackDelegate(bool approved, string path);

    private delegate void ColorSelectedDelegate(bool approved, int color);

    static Action<bool,int> onFinishColorSelectingCallback;

    /// <summary>
    /// Held in a static readonly field so the delegate passed to SetLogCallback stays referenced
    /// and is not collected while native code may still call it.
    /// </summary>
    static readonly LogDelegate logHandlerDelegate = LogHandler;

    private static void OpenSelectFileDialogMAC(Action<bool, string[]> callback, Dictionary<string, string> filter, bool allowMultiSelect)
    {
    }

    /// <summary>
    /// Flattens the filter dictionary into parallel name and value arrays in enumeration order;
    /// fract ends equal to filter.Count and is passed as the count. Example: {"Models": "*.ifc"}
    /// gives names ["Models"], values ["*.ifc"] and count 1.
    /// </summary>
    private static void OpenSelectFileDialogPC(Action<bool, string[]> callback, Dictionary<string, string> filter, bool allowMultiSelect)
    {
        if (IsNativeDialogVisible)
        {
            return;
        }
        IsNativeDialogVisible = true;
        int fract = 0;
        var filterNames = new string[filter.Count];
        var filterValues = new string[filter.Count];
        foreach (string key in filter.Keys)
        {
            filterNames[fract] = key;
            filterValues[fract] = filter[key];
            fract++;
        }
        _openSelectFileDialog(OnFileSelected, filterNames, filterValues, fract, allowMultiSelect, PlatformHelper.MainWindowTitle);
    }

    public static void OpenColorPicker(Action<bool, int> callback)
    {
        if (IsNativeDialogVisible)
        {
            return;
        }
        IsNativeDialogVisible = true;
        onFinishColorSelectingCallback = callback;
        _openSystemColorPicker(OnColorSelected, PlatformHelper.MainWindowTitle);
    }

    /// <summary>
    /// Logs the colour as eight hex digits and forwards it. This callback field has no no-op
    /// default, hence the null check.
    /// </summary>
    [MonoPInvokeCallback(typeof(FilesSelectedDelegate))]
    private static void OnColorSelected(bool approved, int color)
    {
        Debug.Log("native color picker approved: " + approved + ", color: 0x" + color.ToString("X8"));
        if (onFinishColorSelectingCallback != null)
        {
            onFinishColorSelectingCallback(approved, color);
        }
        IsNativeDialogVisible = false;
    }

    /// <summary>
    /// Stores the callback before delegating. A null or empty filter becomes a single all-files
    /// entry, so the plugin always receives at least one filter.
    /// </summary>
    public static void OpenSelectFileDialog(Action<bool, string[]> callback, Dictionary<string, string> filter, bool allowMultiSelect)
    {
        if (IsNativeDialogVisible)
            return;
        onFinishFileSelectingCallback = callback;
        if (filter == null || filter.Count == 0)
        {
            filter = new Dictionary<string, string>
            {
                ["*.*"] = "*.*"
            };
        }
        OpenSelectFileDialogPC(callback, filter, allowMultiSelect);
    }

    /// <summary>
    /// Registers the log callback before the dialog opens, so plugin messages go to LogHandler.
    /// </summary>
    public static void ShowSelectFolderDialog(string defaultFolder, Action<bool, string> callback)
    {
        if (IsNativeDialogVisible)
        {
            return;
        }
        IsNativeDialogVisible = true;
        onFinishFolderSelectingCallback = callback;
        SetLogCallback(logHandlerDelegate);
        _openSelectFolderDialog(OnFolderSelected, PlatformHelper.MainWindowTitle, defaultFolder);
    }
    
    public static string MakeExtensionFilterString(ExtensionFilter item)
    {
        return MakeExtensionFilterString(new List<ExtensionFilter>() { item });
    }

    /// <summary>
    /// Builds description and pattern pairs separated by pipes, with one extra pipe at the end.
    /// Example: ("ifc", "IFC files") gives "IFC files|*.ifc||"; an empty list gives "|".
    /// </summary>
    public static string MakeExtensionFilterString(List<ExtensionFilter> list)
    {
        string res = string.Empty;
        foreach (var extensionFilter in list)
        {
            res += $"{extensionFilter.desc}|*.{extensionFilter.extNoDot}|";
        }

        res += "|";

        return res;
    }
    
    /// <summary>
    /// Normalises the arguments for the plugin: a null or empty default extension becomes an empty
    /// string, and an empty filter becomes null.
    /// </summary>
    public static void ShowSaveFileDialog(Action<bool, string> callback, string defaultFileName, string filter, string defaultExtension = null)
    {
        if (IsNativeDialogVisible)
        {
            return;
        }
        IsNativeDialogVisible = true;
        onFinishFileSavingCallback = callback;

        if (string.IsNullOrEmpty(defaultExtension))
            defaultExtension = string.Empty;

        if (string.IsNullOrEmpty(filter))
            filter = null;

        _openSaveFileDialog(OnSaveFileSelected, defaultFileName, filter, defaultExtension, PlatformHelper.MainWindowTitle);
    }

    /// <summary>
    /// This overload passes the main window handle rather than its title. It also returns the
    /// chosen filter index, so the caller learns which format was picked.
    /// </summary>
    public static void ShowSaveFileDialog(Action<bool, string, uint> callback, string defaultFileName, string filter, uint filterIndex = 0, string title = "Save as")
    {
        if (IsNativeDialogVisible)
        {
            return;
        }
        IsNativeDialogVisible = true;

        _fileWasSelectedCallbackCache = callback;
        PC_ShowSaveFileDialog(FileWasSelectedCallbackWrapper, title, defaultFileName, filter, filterIndex,
            PlatformHelper.MainWindowHandler);
    }

    /// <summary>
    /// The string array gives the plugin its labels: the specification caption, then the two
    /// version names. filterIndex selects the default entry, and the callback receives the index
    /// the user finally chose.
    /// </summary>
    public static void ShowSaveIfcDialog(Action<bool, string, uint> callback, string defaultFileName, uint filterIndex = 0, string title = "Save as")
    {
        if (IsNativeDialogVisible)
        {
            return;
        }
        IsNativeDialogVisible = true;

        _folderWasSelectedCallbackCache = callback;
        PC_ShowSaveIfcDialog(FolderWasSelectedCallbackWrapper, title, defaultFileName, filterIndex,
            PlatformHelper.MainWindowHandler, new[] {UserText.IfcSpecification, "IFC 4", "IFC 2x3"});
    }
    
    /// <summary>
    /// Clears the flag before calling back, so the callback may open another dialog. An approved
    /// result stays approved only if the path is non-empty and writable; otherwise an error is
    /// traced and approved becomes false, but the path is still passed on.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(FileSelectedDelegate))]
    private static void FileWasSelectedCallbackWrapper(bool approved, string path, uint filterIndex)
    {
        Debug.LogFormat("file was selected, approved: {0}, path: {1}, filterIndex: {2}", approved, path, filterIndex);
        IsNativeDialogVisible = false;
        
        // Различия для Win8 и Win10: на Win10 дважды всплывает окно запроса на перезапись файла. Когда нажимаешь отмена в первом окне, во втором - вернется True, но путь будет пустым. 
        if (string.IsNullOrEmpty(path))
        {
            approved = false;
        }

        if (approved && SystemHelpers.IsFileWritable(path) == false)
        {
            Trace.Error(string.Format(UserText.GetLocalizedString("Warning! File '{0}' is not writable"), path));
            approved = false;
        }

        if (_fileWasSelectedCallbackCache != null)
        {
            _fileWasSelectedCallbackCache(approved, path, filterIndex);
        }
    }

    /// <summary>
    /// Works like the file wrapper but has no writability check: only an empty path forces approved
    /// to false.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(FileSelectedDelegate))]
    private static void FolderWasSelectedCallbackWrapper(bool approved, string path, uint filterIndex)
    {
        Debug.LogFormat("file was selected, approved: {0}, path: {1}, filterIndex: {2}", approved, path, filterIndex);
        IsNativeDialogVisible = false;

        // Различия для Win8 и Win10: на Win10 при нажатии отмены результат выполнения этой функции будет отрицательным. 
        if (string.IsNullOrEmpty(path))
        {
            approved = false;
        }

        if (_folderWasSelectedCallbackCache != null)
        {
            _folderWasSelectedCallbackCache(approved, path, filterIndex);
        }
    }

    /// <summary>
    /// Each resolution title maps to its position in available, and qID tells the plugin which
    /// option to preselect. Example: a current setting rendered as "1280x720 (720p)" gives qID 3.
    /// That title must be one of the five keys, because the dictionary indexer throws for any other
    /// string.
    /// </summary>
    public static void ShowSaveVideoDialog(Action<bool, string> callback, string tempName, string filter, string defaultExtension = null)
    {
        if (IsNativeDialogVisible)
        {
            return;
        }
        IsNativeDialogVisible = true;
        
        if (string.IsNullOrEmpty(defaultExtension))
            defaultExtension = string.Empty;
        
        // Built once, on first use, then reused by later calls.
        if (resolutionIDByTitle == null)
        {
            resolutionIDByTitle = new Dictionary<string, int>();
            resolutionIDByTitle.Add("640x360 (360p)", 0); 
            resolutionIDByTitle.Add("854x480 (480p)", 1);
            resolutionIDByTitle.Add("960x540 (540p)", 2);
            resolutionIDByTitle.Add("1280x720 (720p)", 3);
            resolutionIDByTitle.Add("1920x1080 (1080p)", 4);
        }

        onFinishVideoCallback = callback;
        var defaultResolution =
            DropDownList.ResolutionListBuilder.videoResolutionEnum2string(
                Singleton<SettingsService>.Instance.CurrentSettings.VideoResolution);
        var qID = resolutionIDByTitle[defaultResolution];
        
        string[] available = new string[]
        {
            "640x360 (360p)",
            "854x480 (480p)",
            "960x540 (540p)",
            "1280x720 (720p)",
            "1920x1080 (1080p)",
        };
        // Must equal the length of available, because the plugin receives it as the array size.
        const int availableCount = 5;
        
        _openSaveVideoDialog(OnVideoSelected, tempName, filter, qID, PlatformHelper.MainWindowTitle, defaultExtension, available, availableCount, new string[] {UserText.Quality});
    }
    private static Dictionary<string, int> resolutionIDByTitle;

    const string availableQuality = "640x360 (360p);854x480 (480p);960x540 (540p);1280x720 (720p);1920x1080 (1080p)";
    /// <summary>
    /// Preselects the export-issues choice stored in PlayerPrefs, where a missing key means false.
    /// The localized strings supply the caption and the No and Yes options.
    /// </summary>
    public static void ShowExportToExeDialog(Action<bool, string, bool> callback, string tempName, string filter, string defaultExtension = null)
    {
        if (IsNativeDialogVisible)
        {
            return;
        }
        IsNativeDialogVisible = true;
        if (defaultExtension == null)
            defaultExtension = "";

        onFinishExportToExeCallback = callback;

        var exportIssues = PlayerPrefs.GetInt(keyExportIssues, 0) == 1;

        _openExportToExeDialog(OnSaveToExeFileSelected, tempName, filter, exportIssues, PlatformHelper.MainWindowTitle, defaultExtension, new string[] {UserText.ExportIssues, UserText.No, UserText.Yes});
    }
    const string keyExportIssues = "keyExportIssues";
    /// <summary>
    /// Picks a folder instead of a file, but shares the export-issues preference and the
    /// OnSaveToExeFileSelected callback with the exe dialog.
    /// </summary>
    public static void ShowSelectMacAppFolderDialog(string defaultFolder, Action<bool, string, bool> callback)
    {
        if (IsNativeDialogVisible)
        {
            return;
        }
        IsNativeDialogVisible = true;
        
        var exportIssues = PlayerPrefs.GetInt(keyExportIssues, 0) == 1;
        
        onFinishExportToExeCallback = callback;
        SetLogCallback(logHandlerDelegate);
        _openSelectMacAppFolderDialog(OnSaveToExeFileSelected, PlatformHelper.MainWindowTitle, defaultFolder, exportIssues);
    }

    /// <summary>
    /// Saves the export-issues choice only when the user approves, so cancelling keeps the previous
    /// preference. A null path becomes empty. The flag is cleared after the callback, so a dialog
    /// opened from inside it does not open.
    /// </summary>
    [MonoPInvokeCallback(typeof(ExportToExeDelegate))]
    private static void OnSaveToExeFileSelected(bool state, string path, bool exportIssues)
    {
        if (path == null)
            path = string.Empty;

        if (state)
        {
            PlayerPrefs.SetInt(keyExportIssues, exportIssues ? 1 : 0);
        }
        Debug.Log($"EXE SaveFileSelected State {state} Path {path} ExportIssues {exportIssues}");
        onFinishExportToExeCallback(state, path, exportIssues);
        IsNativeDialogVisible = false;
    }
    [MonoPInvokeCallback(typeof(LogDelegate))]
    private static void LogHandler([MarshalAs(UnmanagedType.LPWStr)] string message)
    {
    }
    
    /// <summary>
    /// A null path becomes empty so the caller always receives a string. The flag is cleared only
    /// after the callback returns.
    /// </summary>
    [MonoPInvokeCallback(typeof(ItemSaveSelectedDelegate))]
    private static void OnSaveFileSelected(bool state, string path)
    {
        if (path == null)
            path = string.Empty;

        Debug.Log($"SaveFileSelected State {state} Path {path}");
        onFinishFileSavingCallback(state, path);
        IsNativeDialogVisible = false;
    }


    /// <summary>
    /// On cancel the path array is replaced by null, so callers have to check state before using
    /// it.
    /// </summary>
    [MonoPInvokeCallback(typeof(FilesSelectedDelegate))]
    private static void OnFileSelected(int fileCount, string[] path, bool state)
    {
        if (!state)
            path = null;
        Debug.Log("native filedialog result: " + state + ", path: " + path);
        onFinishFileSelectingCallback(state, path);
        IsNativeDialogVisible = false;
    }

    /// <summary>
    /// On cancel the path is replaced by null. The flag is cleared only after the callback returns.
    /// </summary>
    [MonoPInvokeCallback(typeof(FilesSelectedDelegate))]
    private static void OnFolderSelected(bool state, string path)
    {
        if (!state)
            path = null;
        Debug.Log("native filedialog result: " + state + ", path: " + path);
        onFinishFolderSelectingCallback(state, path);
        IsNativeDialogVisible = false;
    }
    
    /// <summary>
    /// Converts the returned quality title back to a resolution value and stores it in the current
    /// settings. If the conversion yields None, the previous setting stays. The caller then
    /// receives state and path, with a null path turned into an empty string.
    /// </summary>
    [MonoPInvokeCallback(typeof(VideoSelectedDelegate))]
    private static void OnVideoSelected(bool state, string path, string quality)
    {
        if (path == null)
            path = string.Empty;
        Debug.Log($"Set Video resolution: {Singleton<SettingsService>.Instance.CurrentSettings.VideoResolution} " +
                  $"returned quality: {quality}");
        var newCameraResolutionEnum = DropDownList.ResolutionListBuilder.string2videoResolutionEnum(quality);
        if (newCameraResolutionEnum != VideoResolutionEnum.None)
        {
            Singleton<SettingsService>.Instance.CurrentSettings.VideoResolution = newCameraResolutionEnum;
        }
        
        onFinishVideoCallback(state, path);
        IsNativeDialogVisible = false;
    }
}
