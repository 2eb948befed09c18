using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

#if VIM_CLIENT
#endif
using ui5;
#if VIM_CLIENT
namespace ui6.styles
#else
namespace ui6.styles
#endif
{
    public sealed class Multistate5StyleController6 : BaseMultiStateStyleController6
    {
        [SerializeField]
        private MultiState5 holder;

        protected override int State
        {
            get
            {
                return holder.State;
            }
        }

        protected override void AdditionalInit()
        {
            holder = GetComponent<MultiState5>();
            holder.OnChanged += Refresh;
            base.AdditionalInit();
        }
    }
}
