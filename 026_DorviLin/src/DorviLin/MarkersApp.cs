using vimexp;
using vim;
using DorviLin;

namespace DorviLin
{
/// <summary>
/// Static entry point that forwards to the single AppWelraRioMaster instance, so callers need no
/// reference to it.
/// </summary>
public class MarkersApp
{
  public static AppWelraRioMaster Instance {get {return AppWelraRioMaster.Instance;}}
}
}
