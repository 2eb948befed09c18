using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

#if VIM_CLIENT
#endif
#if VIM_CLIENT
namespace ui6.styles
#else
namespace ui6.styles
#endif
{
    public sealed class InputFieldStyleController6 : BaseMultiStateStyleController6
    {

        private InputField InputField { get { return thisButton as InputField; } }

        protected override int State
        {
            get
            {
                return IsFocused ?
                    1 :
                    0;
            }
        }

        private bool _isFocused;
        private bool IsFocused
        {
            get { return _isFocused; }
            set
            {
                if (_isFocused == value)
                {
                    return;
                }

                _isFocused = value;
                Refresh();
            }
        }

        void Update()
        {
            if (UIHelper.IsVisible(InputField) == false)
                return;

            IsFocused = InputField.isFocused;
        }
    }
}
