using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;


#if VIM_CLIENT
namespace ui6.styles
#else
namespace ui6.styles
#endif
{
    public abstract class BaseSelectableStyleController6 : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        protected Selectable thisButton;

        [System.NonSerialized]
        private bool isHover;
        [System.NonSerialized]
        private bool initialized;
        [System.NonSerialized]
        private bool isInteractable = true;

        private void Awake()
        {
            InitInternal();
            Refresh();
        }

        private void InitInternal()
        {
            if(initialized == false)
            {
                initialized = true;

                if (thisButton == null)
                {
                    thisButton = GetComponent<Selectable>();
                    isInteractable = thisButton.interactable;
                }
                if (thisButton == null)
                {
                    Debug.LogError("[SelectableStyleController6] missing target button on " + gameObject.name);
                }

                AdditionalInit();
            }
        }


        protected void Refresh()
        {
            if(initialized == false)
            {
                InitInternal();
            }
            Refresh(isHover, isInteractable);
        }

        protected abstract void Refresh(bool isHover, bool isInteractable);

        private void Update()
        {
            if (isInteractable != thisButton.interactable)
            {
                isInteractable = thisButton.interactable;
                Refresh();
            }
        }

        void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
        {
            isHover = true;
            Refresh();
        }

        void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
        {
            isHover = false;
            Refresh();
        }

        public void ResetBeforeRelease()
        {
            isHover = false;
            Refresh();
        }

        private void OnDisable()
        {
            if(isHover)
            {
                isHover = false;
                Refresh();
            }
        }

        protected virtual void AdditionalInit() { }
    }
}
