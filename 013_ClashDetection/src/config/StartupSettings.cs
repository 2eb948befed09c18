/*
 * Keeps application startup options as static properties and fills them from XML files at startup.
 * StartupSettingsManager.Awake first assigns defaults, then loads the viewer config and then the
 * installer config, so the later file wins for the same name. Helper reads each file through WWW
 * on Android and as a plain file elsewhere. It maps each child element's name attribute to a
 * StartupSettings property by reflection and converts the element text to that property's type.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml;
using aux;

namespace config
{
  public static class StartupSettings
  {
    public static string ProjectToOpen { get; set; }
    public static string BucketName { get; set; }
    public static string DefaultProject { get; set; }
    public static string Revision { get; set; }
    public static string RevisionHash { get; set; }
    public static bool IsBinaryConsolidated { get; set; }
    public static bool RunDorviLin { get; set; }
    public static AfterLoadingSceneModeEnum AfterLoadingSceneMode { get; set; }
    public static StartUpActionEnum StartUpAction { get; set; }
    public static settings.NavigationModeEnum NavigationMode { get; set; }
    public static settings.SupportedLanguageEnum Language { get; set; }
    public static bool HaveBeenInitialized { get; set; }
    public static bool IsRetinaForciblyActivated { get; set; }
    public static float UIScale { get; set; }
    public static bool IsBottomToolbarForciblyExpanded { get; set; }

    /// <summary>
    /// Builds one line per public static property declared on this class; a property whose read
    /// throws is logged and skipped.
    /// </summary>
    public static string ToString2()
    {
      var ret = string.Empty;
      var type = typeof(StartupSettings);
      var props = type.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly);
      var format = "    ";
      foreach (var p in props)
      {
        try
        {
          // The separator becomes a newline only after the first successful entry, so the result
          // has no leading newline.
          ret += string.Format("{0}{1} : {2}", format, p.Name, p.GetValue(type, BindingFlags.Default, null, null, null));
          format = "\n    ";
        }
        catch (Exception exc)
        {
          UnityEngine.Debug.LogException(exc);
        }
      }
      return ret;
    }

    public enum AfterLoadingSceneModeEnum
    {
      None = 0,
      Mode2d = 1,
      Mode3d = 2,
      IssueTracker = 3,
    }

    public enum StartUpActionEnum
    {
      ShowWelcomeWindow = 0,
      ShowProjectsWindow = 1,
    }
  }
}

namespace config
{
  /// <summary>
  /// This class define external settings
  /// The values are initialized in the Awake method
  /// </summary>
  public sealed class StartupSettingsManager : UnityEngine.MonoBehaviour
  {
    public const string ConfigurationFileName = "viewer.config";
    public const string installerConfigFileName = "installer.config";
    public const string spellChekerConfigFileName = "spell.cheker.config";

    void Awake()
    {
      // Defaults are set before loading, so a setting absent from both files keeps them;
      // properties not assigned here keep their current values.
      StartupSettings.StartUpAction = StartupSettings.StartUpActionEnum.ShowProjectsWindow;
      StartupSettings.Revision = "0";
      StartupSettings.RevisionHash = string.Empty;
      StartupSettings.IsBinaryConsolidated = true;
      StartupSettings.Language = settings.SupportedLanguageEnum.None;
      StartupSettings.RunDorviLin = false;
      StartupSettings.HaveBeenInitialized = false;
      StartupSettings.IsRetinaForciblyActivated = false;
      StartupSettings.UIScale = 1.0f;

      // Loading from internal shipping settings
      Helper.Load(System.IO.Path.Combine(Platform.StreamingAssetsPath, ConfigurationFileName));
      Helper.Load(System.IO.Path.Combine(Platform.StreamingAssetsPath, installerConfigFileName));

      // A consolidated binary forces RunDorviLin off even if a config file set it to true.
      if (StartupSettings.IsBinaryConsolidated)
      {
        StartupSettings.RunDorviLin = false;
      }

      // The flag is set only after both files are processed, even when a file is missing or fails
      // to parse.
      StartupSettings.HaveBeenInitialized = true;
      UnityEngine.Debug.Log($"Loaded startup settings:\n    {StartupSettings.ToString2()}");
    }
  }

  internal static class Helper
  {
    public static void Load(string path)
    {
      var stream = default(System.IO.Stream);
      try
      {
        // On Android the path is made into a URI and fetched with WWW; every other platform opens
        // the file directly.
        var isMobile = UnityEngine.Application.platform == UnityEngine.RuntimePlatform.Android;
        if (isMobile)
        {
          if (!path.IsUri())
            path = path.ToUri();

          TypeHelper.LogTask("REV-13769");
          using (var you = new UnityEngine.WWW(path))
          {
            // Spins on isDone, so Load continues only after the request has finished.
            while (!you.isDone)
              ;

            // On a request error the stream stays null, and the later Load(stream) returns without
            // changing anything.
            if (string.IsNullOrEmpty(you.error))
              stream = new System.IO.MemoryStream(you.bytes);
          }
        }
        else
        {
          stream = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
        }
      }
      catch (Exception e)
      {
        UnityEngine.Debug.LogException(e);
        stream = null;
      }

      Load(stream);
      if (stream != null)
        stream.Dispose();
    }

    static void Load(System.IO.Stream stream)
    {
      if (stream == null)
      {
        return;
      }

      try
      {
        // Whitespace and comment nodes are skipped, so they do not appear among the root's
        // children.
        var xmlReader = System.Xml.XmlReader.Create(new System.Xml.XmlTextReader(stream)
        {
          DtdProcessing = System.Xml.DtdProcessing.Prohibit,
          XmlResolver = null
        }, new System.Xml.XmlReaderSettings()
        {
          IgnoreWhitespace = true,
          IgnoreComments = true
        });

        var document = new System.Xml.XmlDocument();
        document.Load(xmlReader);

        var rootNode = document.DocumentElement;
        var type = typeof(StartupSettings);
        // Each child is handled on its own: a missing name attribute or a bad value is logged and
        // the loop moves on.
        foreach (XmlNode childNode in rootNode.ChildNodes)
        {
          try
          {
            var name = childNode.Attributes["name"].Value;
            // Names match properties case-insensitively; for example, an element named uiscale
            // sets UIScale.
            var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (property != null)
            {
              // Enums go through Enum.Parse, and other types convert with the invariant culture,
              // so a value like 1.5 reads the same on every locale.
              var value = property.PropertyType.IsEnum ? Enum.Parse(property.PropertyType, childNode.InnerText) : Convert.ChangeType(childNode.InnerText, property.PropertyType, System.Globalization.CultureInfo.InvariantCulture);
              property.SetValue(type, value, null);
            }
            else
            {
              UnityEngine.Debug.LogWarningFormat("Can't find property '{0}' in type '{1}'", name, type.Name);
            }
          }
          catch (Exception exc)
          {
            UnityEngine.Debug.LogException(exc);
          }
        }
      }
      catch (Exception exc)
      {
        // If the document itself fails to load, the error goes to DebugConsole and no setting from
        // this file is applied.
        DebugConsole.LogError("{0}", exc);
      }
    }
  }
}
