using System.Collections.Generic;

namespace vim {
  /// <summary>
  /// Holds the settings for one scheduled nightly model export. Every field is public and mutable,
  /// with no validation.
  /// </summary>
  public class ExportNightEnv : ExportNightEnvLoadType {

    public string path;

    public Dictionary<string, string> file_descrip;
    public string view_uuid;
    public List<string> worksetUUIDs;
    public bool sync_with_central;
    public bool sync_with_central_relinquish;
    public bool suppress_popups;
    /// <summary>
    /// This is stored as a raw int rather than an enum.
    /// </summary>
    public int worksets_load_type;
  }

  // values of worksets_load_type, as the service GUI's workset window sets them; in a base class of
  // ExportNightEnv, since LitJson writes (and fails to set back) every public field of the type itself
  public class ExportNightEnvLoadType
  {
    public const int LOAD_PREVIOUSLY = 0;
    public const int LOAD_ALL = 1;
    public const int LOAD_SPECIFIED = 2;
    public const int LOAD_CLOSE = 3;
  }
}
