using UnityEngine;
using UnityEngine.UI;

#if VIM_CLIENT
namespace ui6
#else
namespace ui6
#endif
{
    [RequireComponent(typeof(Button))]
    public class ToggleButton6 : MonoBehaviour
    {
        [SerializeField]
        private Button button;

        public EventedProperty<bool> IsOn { get; }

        public Button.ButtonClickedEvent OnClick { get { return button.onClick; } }

        protected bool IsInteractable
        {
            get { return button.interactable; }
        }

        protected ToggleButton6()
        {
            IsOn = new EventedProperty<bool>();
        }

        public virtual void SetState(bool isOn)
        {
            IsOn.Value = isOn;
        }

        public virtual void SetInteractable(bool isInteractable)
        {
            button.interactable = isInteractable;
        }

        public Button GetAreaForHotKey()
        {
            return button;
        }
    }
}
