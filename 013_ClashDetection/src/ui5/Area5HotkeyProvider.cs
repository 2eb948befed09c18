/*
 * Lets a keyboard shortcut press the Area5 on the same object. Each frame, the area must be
 * visible and interactable, no input field may have been focused in the last two frames, and the
 * configured key combination must fire. When all of this holds, a wrapper is queued with the
 * hotkeys controller at the set priority. When it runs, the wrapper builds a synthetic left-button
 * single click and passes it to the area's click handler, so the shortcut takes the same path as a
 * real click.
 */
using aux;
using ui.common;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ui5 {
  [RequireComponent(typeof(Area5))]
  sealed public class Area5HotkeyProvider : UIBehaviour {
    public Area5 Holder { get; private set; }

    [SerializeField]
    private int priority;

    [SerializeField]
    private HotKeyDescriptor hotKey;

    sealed class HotKeyWrapper : IHotKeyAction {
      private readonly Area5 holder;

      public int Priority { get; private set; }

      public KeyCode keyDown { get; private set; }

      public HotKeyWrapper(Area5 holder, KeyCode keyDown, int priority) {
        this.holder = holder;
        this.Priority = priority;
        this.keyDown = keyDown;
      }

      public void Invoke(EventWrapper e) {
        var eventData = new PointerEventData( EventSystem.current );
        eventData.button = PointerEventData.InputButton.Left;
        eventData.clickCount = 1;

        holder.OnPointerClick( eventData );
      }

      public override string ToString() {
        return string.Format( "name: {0}, priority: {1}", UnityHelpers.FullName( holder ), Priority );
      }
    }

    protected override void Start() {
      base.Start();
      Holder = GetComponent<Area5>();
    }

    void Update() {
      if ( !UIHelper.IsVisible( Holder ) || !hotKey.IsAssign ) return;

      if ( !Input.anyKeyDown ) return;

      if ( !Holder.IsInteractable() ) return;

      if ( UIHelper.IsSomeInputFieldFocusedLastTwoFrames ) return;

      CheckHotKey();
    }

    void CheckHotKey() {
      if ( !HotKeyDescriptor.CheckIfIsActivated( hotKey ) ) return;

      HotkeysController.Instance.QueueAction( new HotKeyWrapper( Holder, hotKey.key, priority ), null );
    }

    public string GetHotKeys() {
      if ( !hotKey.IsAssign ) return string.Empty;

      // Names are joined with no separator, key first: key S with modifier LeftControl gives
      // "SLeftControl".
      string text = hotKey.key.ToString();
      if ( hotKey.modifier1 != KeyCode.None ) text += hotKey.modifier1.ToString();
      if ( hotKey.modifier2 != KeyCode.None ) text += hotKey.modifier2.ToString();
      return text;
    }
  }
}
