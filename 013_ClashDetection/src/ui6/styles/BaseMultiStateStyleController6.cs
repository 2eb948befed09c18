using UnityEngine;
using UnityEngine.UI;
#if VIM_CLIENT
#endif
#if VIM_CLIENT
namespace ui6.styles
#else
namespace ui6.styles
#endif
{
    public abstract class BaseMultiStateStyleController6 : BaseSelectableStyleController6
    {
        [SerializeField]
        private StyleState[] states;

        protected override void Refresh(bool isHover, bool isInteractable)
        {
            Refresh(isHover, isInteractable, State);
        }

        private void Refresh(bool isHover, bool isInteractable, int state)
        {
            if(state >= 0 && state < states.Length)
            {
                var styleState = states[state];

                if (styleState.fontStyles != null)
                {
                    foreach (var fontStyle in styleState.fontStyles)
                    {
                        fontStyle.Refresh(isHover, isInteractable);
                    }
                }

                if (styleState.colorStyles != null)
                {
                    foreach (var colorStyle in styleState.colorStyles)
                    {
                        colorStyle.Refresh(isHover, isInteractable);
                    }
                }

                if (styleState.spriteStyles != null)
                {
                    foreach (var spriteStyle in styleState.spriteStyles)
                    {
                        spriteStyle.Refresh(isHover, isInteractable);
                    }
                }
            }
            else
            {
                Debug.LogError("no such state: " + state);
            }
        }

        public void TestRefresh(bool isHover, bool isInteractable, int state)
        {
            Refresh(isHover, isInteractable, state);
        }

        protected abstract int State { get; }
    }
}
