/*
 * Base for components that can highlight themselves and later restore their look, exposing whether
 * a highlight is on.
 */
using System.ComponentModel;
using UnityEngine;

namespace ui.common
{
  public abstract class IHighlighter : MonoBehaviour
  {
    [DefaultValue(false)]
    public virtual bool Hightlighted { get; protected set; }

    public abstract void HighLight();
    public abstract void Restore();
  }
}
