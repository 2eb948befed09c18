/*
 * The contract for a screen mode that consumes input. It exposes visibility, evented camera
 * offsets and 3D toolbar and walk permissions, a navigation check, a 3D click handler, FinishInit,
 * Tick and Close. It also has a filter for screen changes.
 */
using input2;
using UnityEngine;

namespace ui.screens
{
  public interface IMode : IConsumer
  {
    bool IsVisible { get; }
    IGetEventedProperty<RectOffsetStruct> cameraConnection { get; }
    IGetEventedProperty<bool> Allows3dToolbar { get; }
    IGetEventedProperty<bool> Allows3dWalk { get; }
    bool IsAllowsNavigation();
    IClicks3DConnection clicks3DHandler { get; }
    void FinishInit();
    void Close();
    void Tick();
    /// <summary>
    /// The filter receives the target ScreensEnum value and returns a bool.
    /// </summary>
    bool IgnoresStateShageTo( application.logic.ScreensEnum to );
  }
}
