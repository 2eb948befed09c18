/*
 * Message severities are bit flags; ALL is 15, which is Info 1, Success 2, Warning 4 and Error 8
 * combined.
 */
namespace messagesqueue
{
  [System.Flags]
  public enum Severity
  {
    NONE    = 0,
    Info    = 1,
    Success = 2,
    Warning = 4,
    Error   = 8,
    ALL     = 15,
  }
}
