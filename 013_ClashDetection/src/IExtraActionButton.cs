/*
 * An extra action button for a message box: it refreshes from a config, shows or hides, takes an
 * optional color, and places itself below a message rect.
 */
using static cde.messageBox.MessageComponent;
using UnityEngine;

public interface IExtraActionButton
{
  void Refresh(ButtonConfig buttonConfig);

  void SetVisible(bool visible);

  void UpdateColorStyle(Color? newColor);

  void SetPositionBellow(RectTransform msgRect);
}
