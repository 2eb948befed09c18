/*
 * Checks a remote changelog for a newer application build and, if one exists, offers to install
 * it. Start waits for the app to leave the initialization state. Outside the editor it then runs
 * the check at once, or after the startup project and any scene it will load finish loading;
 * UserRequestsCheckUpdate runs the check on demand. StartTestForUpdate builds the current version
 * from the revision number and fetches the changelog as XML. Parse assembles the display text and
 * the highest version, and UpdaterMessageBox is shown unless that version was skipped earlier.
 * OnAnswer records a skip in PlayerPrefs, or launches the external updater and quits.
 */
using System;
using UnityEngine;
using System.Xml;
using amazon.lib;
using System.IO;
using System.Collections.Generic;
using aux;
using ui.common;
using ui.screens.gallery.mvc;

public class Updater : MonoBehaviour
{
    /// <summary>
    /// Changelog endpoint chosen by whether the editor component is available; StartTestForUpdate
    /// appends the full version string to it.
    /// </summary>
    string changelogUrl
    {
        get
        {
            return HasEditor 
                ? "https://update.example/v5/changelog/editor/"
                : "https://update.example/v5/changelog/viewer/";
        }
    }

    /// <summary>
    /// Patch endpoint handed to the external updater, with the current version appended in
    /// OnAnswer; it follows the same editor/viewer choice as changelogUrl.
    /// </summary>
    string patchString
    {
        get
        {
            return HasEditor
                ? "https://update.example/patch/v5/editor/"
                : "https://update.example/patch/v5/viewer/";
        }
    }

    string IniFilePath
    {
        get
        {
            return iniFileName;
        }
    }

    /// <summary>
    /// Evaluated on each access, so the endpoint choice reflects RevisionControl.IsSPCoreAvalable()
    /// at the moment a URL is built.
    /// </summary>
    static bool HasEditor { get { return amazon.lib.RevisionControl.IsSPCoreAvalable(); } }

    const string keyDontCheckForUpdates = "keyDontCheckForUpdates";
    /// <summary>
    /// PlayerPrefs key holding the last version the user chose to skip; OnAnswer writes it and only
    /// automatic checks read it.
    /// </summary>
    const string keyLastSkipRevision = "keyLastSkipVersionV5";
    const string iniFileName = "update.ini";

    void Awake()
    {
    }

    void Start()
    {
        // Consolidated builds never subscribe, so no automatic check runs for them;
        // UserRequestsCheckUpdate is not affected.
        if (config.StartupSettings.IsBinaryConsolidated)
            return;

        // The handler stays subscribed, so it runs on every transition whose source is
        // INITIALIZATiON, not only the first one.
        Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += (from, to) =>
        {
            if (from == application.logic.ScreensEnum.INITIALIZATiON)
            {
                try
                {
                    if (!Application.isEditor)
                    {
                        // With no startup project the check runs right away; otherwise
                        // HandleProjectLoaded starts it once ProjectOpener reports the load.
                        if (string.IsNullOrEmpty(config.StartupSettings.ProjectToOpen))
                        {
                            Debug.Log("Updater: start normal check");
                            StartTestForUpdate(true);
                        }
                        else
                        {
                            Debug.Log("Updater: delay check until project is loaded");
                            Singleton<ProjectOpener>.Instance.AfterLoad += HandleProjectLoaded;
                        }
                    }
                } catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        };        
    }

    /// <summary>
    /// Manual check: it ignores any skipped version and reports both the up-to-date case and
    /// connection failures to the user; it does nothing in the editor.
    /// </summary>
    public void UserRequestsCheckUpdate()
    {
        if(!Application.isEditor)
        {
            StartTestForUpdate(false, true);
        }
    }

    // если проект задан, то проверку делаем после его загрузки
    void HandleProjectLoaded(ralveto.Project prj, bool willLoad3d)
    {
        // Unsubscribes first, so this handler reacts to one project load only.
        Singleton<ProjectOpener>.Instance.AfterLoad -= HandleProjectLoaded;

        // A scene load is awaited only when 3D will be loaded and the project has a scene; a null
        // project goes straight to the check.
        if (willLoad3d && prj != null && prj.IsExistScene())
        {
            Debug.Log("Updater: delay check until scene is loaded");
            SceneLoader.Instance.SceneLoaded += HandleSceneLoaded;
        }
        else
        {
            Debug.Log("Updater: project is loaded, checking new version");
            StartTestForUpdate(true);
        }
    }

    // и сцены, если она есть, после его загрузки
    void HandleSceneLoaded()
    {
        Debug.Log("Updater: scene is loaded, checking new version");
        // Unsubscribes so that later scene loads do not trigger further checks.
        SceneLoader.Instance.SceneLoaded -= HandleSceneLoaded;
        StartTestForUpdate(true);
    }

    /// <summary>
    /// Returns the numeric build revision, or -1 when RevisionHolder.revisionN is not a positive
    /// integer. For example, "1234" gives 1234, while "0", "" or "r12" give -1, which makes
    /// StartTestForUpdate return without sending a request.
    /// </summary>
    int GetCurrentRevision()
    {
        int revision_int = 0;
        return (int.TryParse(RevisionHolder.revisionN, out revision_int) && revision_int > 0) ? revision_int : -1;
    }

    /// <summary>
    /// Fetches a URL asynchronously and passes the body to answer as text, or passes null when no
    /// response data arrived. The completion work is queued through vim.MainThreadActions.Add
    /// rather than run inside the request callback. StreamReader decodes the bytes as UTF-8 unless
    /// a byte order mark says otherwise.
    /// </summary>
    void webRequest(string request, Action<string> answer)
    {
        var req = ralveto.WebRequestSimpleFactory.New();

        req.Url = request;

        req.RequestAsync(_req =>
        {
            vim.MainThreadActions.Add(() =>
            {
                if (_req.ResponceData == null)
                {
                    answer(null);
                    return;
                }

                using (var reader = new StreamReader(new MemoryStream(_req.ResponceData)))
                {
                    var txt = reader.ReadToEnd();
                    answer(txt);
                }
            });
        });
    }

    /// <summary>
    /// Эта функция может быть вызвана при запуске приложения, либо пользователем из меню
    /// </summary>

    void StartTestForUpdate(bool useSkipRevision, bool showMsg = false)
    {
        // Without updater.exe there is nothing to launch on Install, so no request is made at all.
        bool HasUpdater = HasUpdaterExe();
        if (!HasUpdater)
        {
            Debug.Log("Won't check for update: updater is not installed.");
            return;
        }

        int currentRev = GetCurrentRevision();
        // The fixed prefix ends with a dot so the revision becomes the last version component; for
        // example, revision 1234 gives "5.9.1.1234".
        string AppVersion = "5.9.1" + ".";

        if (currentRev < 0)
        {
            return;
        }

        string currentVersionFull = string.Format("{0}{1}", AppVersion, currentRev);
        string url = changelogUrl + currentVersionFull;

        webRequest(url, delegate (string changelog_text)
        {
            // Null or empty text means the request failed or returned nothing; a reachable server
            // is expected to send at least an empty changelogs element.
            if (!string.IsNullOrEmpty(changelog_text))
            {
                try
                {
                    var doc = new XmlDocument();
                    // With no resolver, LoadXml does not fetch external DTDs or entities named in
                    // the response.
                    doc.XmlResolver = null;
                    doc.LoadXml(changelog_text);
                    // Each child of the root element is one changelog entry, and Parse reads its
                    // version, published and content children.
                    XmlNodeList changelogs = doc.DocumentElement.ChildNodes;
                    string message;
                    string biggerServerVersion;
                    Parse(changelogs, out message, out biggerServerVersion);

                    // If no entry has a version element, there is nothing newer to offer.
                    if (!string.IsNullOrEmpty(biggerServerVersion))
                    {
                        // A failed comparison is only logged; the box is still offered.
                        if (!TypeHelper.IsVersionBigger(biggerServerVersion, currentVersionFull))
                        {
                            UnityEngine.Debug.LogError("Updater Exception: server returned version that is considered newer but it is not. currentVersionFull: " + currentVersionFull + ", latestServerVersion " + biggerServerVersion);
                        }

                        bool dowork = false;
                        // Only automatic checks honor a skip, and the box is suppressed when the
                        // stored skipped version is equal to or newer than the latest server
                        // version. For example, a skip of "5.9.1.1300" with a server at
                        // "5.9.1.1300" hides the box, but a server at "5.9.1.1310" shows it again.
                        if (useSkipRevision)
                        {
                            var skipRevision = PlayerPrefs.GetString(keyLastSkipRevision, null);
                            if (!string.IsNullOrEmpty(skipRevision))
                                if (TypeHelper.IsVersionBiggerOrEqual(skipRevision, biggerServerVersion))
                                    dowork = true;
                        }

                        if (!dowork)
                        {
                            // The answer callback carries both versions so OnAnswer can build the
                            // patch argument and record a skip.
                            Singleton<UpdaterMessageBox>.Instance.Show(
                                answerType =>
                                {
                                    OnAnswer(answerType, currentVersionFull, biggerServerVersion);
                                },
                                message
                            );
                        }
                    }
                    else
                    {
                        if (showMsg)
                        {
                            // show msg you are already newest version
                            Trace.Information(UserText.YouAreOnTheLastestVersion);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Malformed XML, a missing root element or an unparsable published date all
                    // end here and are only logged, so the user sees nothing even on a manual
                    // check.
                    UnityEngine.Debug.LogError(ex.ToString());
                }
            }
            else
            {
                UnityEngine.Debug.LogError("Updater Exception: empty changelog, it should be al least <changelogs/>");
                if (showMsg)
                {
                    // show error
                    Trace.Warning(UserText.CantConnectUpdateServer);
                }
            }
        });
    }

    /// <summary>
    /// Builds the rich-text message from every entry in document order and returns the highest
    /// version found. Within an entry, a version node adds a heading at size 15 in black, and
    /// published adds the date formatted in the current localization culture. Content adds the body
    /// on a new line after rewriting a few HTML fragments. Entries are separated by three newlines,
    /// with none after the last.
    /// </summary>
    void Parse(XmlNodeList nodes, out string message, out string latestVersion)
    {
        var versions = new List<string>();

        var loc = Daltalia.Localization.LocalizationImpl.Instance;

        string messageString = string.Empty;
        for (int i = 0; i < nodes.Count; ++i)
        {
            var versionNode = nodes.Item(i);

            var childs = versionNode.ChildNodes;
            for (int j = 0; j < childs.Count; ++j)
            {
                var childNode = childs.Item(j);
                string value = childNode.InnerText;
                if (childNode.Name == "version")
                {
                    versions.Add(value);
                    messageString += "<size=15><color=black>Version : " + value + "</color></size>";
                }
                else
                    if (childNode.Name == "published")
                {
                    // DateTime.Parse uses the current thread culture and throws on unparsable
                    // text; the exception reaches the catch in StartTestForUpdate.
                    var date = DateTime.Parse(value);
                    value = date.ToString(" (dd MMMM yyyy)", loc.currentCulture);
                    messageString += value;
                }
                else
                    if (childNode.Name == "content")
                {
                    // Adjacent dd items become line breaks, non-breaking space entities are
                    // dropped, and b tags are rewritten as black color tags.
                    value = value.Replace("</dd><dd>", "\n");
                    value = value.Replace("&nbsp;", "");

                    value = value.Replace("<b>", "<color=black>");
                    value = value.Replace("</b>", "</color>");

                    messageString += "\n" + value;

                    if (i != nodes.Count - 1)
                    {
                        messageString += "\n\n\n";
                    }
                }
            }
        }

        message = messageString;
        if (versions.Count > 0)
        {
            // The list is sorted with TypeHelper.CompareVersions, and the element that sorts last
            // is reported as the latest. With no version nodes, latestVersion is null, which the
            // caller treats as up to date.
            versions.Sort((a, b) =>
            {
                return TypeHelper.CompareVersions(a, b);
            });

            latestVersion = versions[versions.Count - 1];
        }
        else
        {
            latestVersion = null;
        }
    }

    public static bool HasUpdaterExe()
    {
        string __;
        return HasUpdaterExe(out __);
    }

    /// <summary>
    /// Looks for updater.exe two directories above Application.dataPath; the resolved path is
    /// returned even when the file is missing.
    /// </summary>
    static bool HasUpdaterExe(out string updaterPath)
    {
        var root = System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, @"..\..\"));
        updaterPath = System.IO.Path.Combine(root, "updater.exe");
        return File.Exists(updaterPath);
    }

    /// <summary>
    /// Later has no case, so that answer only closes the box and nothing is stored.
    /// </summary>
    void OnAnswer(UpdaterMessageBox.Answer answer, string currentVersion, string latestVersion)
    {
        switch (answer)
        {
            case UpdaterMessageBox.Answer.Skip:
                // Overwrites any earlier skip; only automatic checks compare against this value.
                PlayerPrefs.SetString(keyLastSkipRevision, latestVersion);
                break;

            case UpdaterMessageBox.Answer.Install:
                {
                    UnityEngine.Debug.LogError("Updater: onAnswer install started, version: " + latestVersion);
                    string updaterPath;
                    if (HasUpdaterExe(out updaterPath))
                    {
                        // The updater receives the patch endpoint followed by the current version,
                        // such as "5.9.1.1234".
                        var args = "/checknow -url " + patchString + currentVersion;

                        Debug.Log("Updater: start " + updaterPath + " " + args);
                        try
                        {
                            // A launch failure is logged, and the application still quits below.
                            new System.Diagnostics.Process { StartInfo = { FileName = updaterPath, Arguments = args } }.Start();
                        }
                        catch (System.Exception ex)
                        {
                            Log.Write("{0}", ex);
                        }

                        Singleton<ApplicationQuitter>.Instance.silentQuit = true;
                        Application.Quit();
                    }
                    break;
                }
        }
    }
}
