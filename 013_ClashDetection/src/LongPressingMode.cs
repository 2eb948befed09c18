/*
 * Watches an ongoing touch and raises OnTouchUp on each Tick that finds no touch, including the
 * Tick that Activate runs at once.
 */
using System;

public class LongPressingMode : TouchClicks3D.IMode {

    public event Action OnTouchUp;

    public void Activate() {
        Tick();
    }

    public void Close() {
        
    }

    public void Tick() {
        var touchPos = TouchClicks3D.TouchPosUI();
        if (!touchPos.HasValue) {
            OnTouchUp?.Invoke();
        }
    }
    
}
