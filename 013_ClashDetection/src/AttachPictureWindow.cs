/*
 * Opens the native file-selection dialog with an extension filter chosen by FilterMode and reports
 * the picked paths through the caller's callback. The first BeginInvoke overload hands the whole
 * selection to one callback. The second stores its callback in onFinishAction and forwards each
 * selected path separately through onFinishSelection. Both overloads overwrite currentFilters
 * before opening the dialog, and every successful pick records a path under one shared last-path
 * key in FileManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FileSystem;
using UnityEngine;

public class AttachPictureWindow : MonoBehaviour
{
    public enum FilterMode
    {
        PICTURE,
        PDF_AND_DWF,
        ISSUE_COMMENT_ATTACH
    }

    /// <summary>
    /// Maps a dialog label to semicolon-separated wildcard patterns; the first entry combines PDF
    /// and DWFX.
    /// </summary>
    Dictionary<string, string> filterPdfsAndDWFs = new Dictionary<string, string>() { { "All (*.pdf, *.dwfx)", "*.pdf;*.dwfx" }, { "pdf", "*.pdf" }, { "dwfx", "*.dwfx" } };

    Dictionary<string, string> currentFilters = new Dictionary<string, string>();

    /// <summary>
    /// Starts as a no-op so onFinishSelection can call it before any single-path BeginInvoke; each
    /// such call replaces it.
    /// </summary>
    private Action<bool, string> onFinishAction = (a, b) => { };

    private const string attachmentPictureLastPathKey = "attachmentPictureLastPathKey";

    /// <summary>
    /// Picture and comment-attachment modes build a single "All" filter from the supported
    /// extension lists; an unknown mode is logged and yields no filters.
    /// </summary>
    private Dictionary<string, string> GetFilters(FilterMode filtermode)
    {
        switch (filtermode)
        {
            case FilterMode.PICTURE:
                return GetFilters(SerializedDataHolder.AllSupportedImageExtensions);
            case FilterMode.PDF_AND_DWF:
                return filterPdfsAndDWFs;
            case FilterMode.ISSUE_COMMENT_ATTACH:
                return GetFilters(SerializedDataHolder.AllSupportedExtensions);
            default:
                UnityEngine.Debug.LogError("unknown filter mode: " + filtermode);
                return new Dictionary<string, string>();
        }
    }

    private static Dictionary<string, string> GetFilters(IList<string> list)
    {
        string filters = string.Empty;
        // For ".png" and ".jpg" the loop yields "*.png;*.jpg"; an empty list gives an empty
        // pattern.
        for (int i = 0; i < list.Count; i++)
        {
            filters += "*" + list[i];
            if (i != list.Count - 1) filters += ";";
        }

        return new Dictionary<string, string> { ["All"] = filters };
    }

    public void BeginInvoke(Action<bool, List<string>> onFinish, FilterMode filtermode, bool allowMultiSelect = true)
    {
        currentFilters = GetFilters(filtermode);
        NativeDialogs.OpenSelectFileDialog((bool state, string[] filePaths) =>
        {
            if (filePaths == null) filePaths = new string[0];
            List<string> pathsList = filePaths.ToList();

            Debug.LogWarning("success: " + state + " paths: " + aux.ListUtil.FormString(pathsList));

            // Success needs a true dialog state and at least one path, so a null array ends up
            // here as failure; only the first path is stored as the last location.
            if (state && pathsList.Any())
            {
                FileManager.SetLastPathForKey(attachmentPictureLastPathKey, pathsList.First());
                // Exceptions from the caller's success handler are logged instead of escaping the
                // dialog callback; the failure call below is not wrapped.
                try
                {
                    onFinish(true, pathsList);
                }
                catch (Exception e)
                {
                    DebugConsole.LogError("{0}", e);
                }
            }
            else
            {
                onFinish(false, new List<string>());
            }
        }, currentFilters, allowMultiSelect);
    }

    public void BeginInvoke(Action<bool, string> onFinish, FilterMode filtermode)
    {
        currentFilters = GetFilters(filtermode);
        onFinishAction = onFinish;

        OpenStandaloneAttachPictureWindow();
    }

    void OpenStandaloneAttachPictureWindow()
    {
        NativeDialogs.OpenSelectFileDialog((bool state, string[] filePaths) =>
        {
            // A cancelled dialog returns without calling onFinishAction at all.
            if (!state)
            {
                return;
            }

            // Multi-select is on, so the stored callback runs once per chosen path.
            foreach (var filePath in filePaths)
            {
                FileManager.Result res = new FileManager.Result();
                res.Ok = state;
                res.FullPath = filePath;
                onFinishSelection(res);
            }

        }, currentFilters, true);
    }

    void onFinishSelection(global::FileSystem.FileManager.Result result)
    {
        if (result.Ok)
        {
            FileManager.SetLastPathForKey(attachmentPictureLastPathKey, result.FullPath);
            try
            {
                onFinishAction(true, result.FullPath);
            }
            catch (Exception e)
            {
                DebugConsole.LogError("{0}", e);
            }
        }
        else
            onFinishAction(false, null);
    }
}
