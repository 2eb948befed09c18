/*
 * Holds an icon type and up to three decision titles paired with actions. Reset sets empty titles
 * rather than the null a default struct holds.
 */
using System;

namespace async
{
public struct InterruptionViewParams
{
  public IconTypeEnum iconType;
  public string DecisionTitle1;
  public Action DecisionReaction1;
  public string DecisionTitle2;
  public Action DecisionReaction2;
  public string DecisionTitle3;
  public Action DecisionReaction3;

  public void Reset()
  {
    iconType = IconTypeEnum.Information;
    DecisionTitle1 = string.Empty;
    DecisionReaction1 = null;
    DecisionTitle2 = string.Empty;
    DecisionReaction2 = null;
    DecisionTitle3 = string.Empty;
    DecisionReaction3 = null;
  }
}
}
