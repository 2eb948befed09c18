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
    public class MultiStateButtonStyleController6 : BaseMultiStateStyleController6
    {
        [SerializeField]
        private MultiStateButton6 thisToggle;

        protected override void AdditionalInit()
        {
            base.AdditionalInit();
            thisToggle.stateProp.OnChanged+=(state)=>Refresh();
        }

        protected override int State
        {
            get
            {
                return thisToggle.stateProp.Value;
            }
        }
    }
}
