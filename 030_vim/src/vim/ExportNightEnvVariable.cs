/*
 * Holds one public string constant, Name, for other code to share.
 */
namespace vim
{
  public class ExportNightEnvVariable
  {
    public const string Name = "BELDELIN_EXPORT_FILE";
  }
}
