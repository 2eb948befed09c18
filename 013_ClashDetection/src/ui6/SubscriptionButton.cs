#if VIM_CLIENT
namespace ui6
#else
namespace ui6
#endif
{
    public class SubscriptionButton
    {
        private IInteractableButton button;
        private event System.Action OnClickInternal;

        public event System.Action OnClick
        {
            add
            {
                OnClickInternal += value;
                Refresh();
            }
            remove
            {
                OnClickInternal -= value;
                Refresh();
            }
        }

        public SubscriptionButton(IInteractableButton button)
        {
            this.button = button;
            Refresh();

            button.OnClick += Button_OnClick;
        }

        void Button_OnClick()
        {
            if (OnClickInternal != null)
            {
                OnClickInternal();
            }
        }

        void Refresh()
        {
            button.Interactable = OnClickInternal != null && OnClickInternal.GetInvocationList().Length > 0;
        }
    }
}
