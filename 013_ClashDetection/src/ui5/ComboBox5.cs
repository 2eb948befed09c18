/*
 * Drop-down built from a Button that opens and closes a RadioGroup5 list. The open state lives in
 * the list's Canvas.enabled when the list has a Canvas, and otherwise in its GameObject's active
 * flag; every change raises OnExpandedChanged. The button toggles the list, an item click closes
 * it, and LateUpdate closes it on a mouse click outside both the list holder and the button.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(Button))]
    public class ComboBox5 : MonoBehaviour
    {
        protected Button expandButton;
        [SerializeField]
        private RadioGroup5 itemsGroup;
        private Canvas itemsCanvas;

        public RadioGroup5 Items
        {
            get
            {
                return itemsGroup;
            }
        }

        protected virtual void Awake()
        {
            expandButton = GetComponent<Button>();
            itemsCanvas = itemsGroup.GetComponent<Canvas>();

            // When VR is forced, the items canvas is handed to the VR_UI5Transform singleton to
            // swap its raycaster.
            if (VRManager.VRForced)
            {
                Singleton<VR_UI5Transform>.Instance.ChangeCanvasRaycasterToVR(itemsCanvas);
            }
        }

        protected virtual void Start()
        {
            itemsGroup.OnItemWasClicked += (id) =>
            {
                Expanded = false;
            };

            expandButton.onClick.AddListener(() =>
            {
                Expanded = !Expanded;
            });
        }

        public event Action<bool> OnExpandedChanged;

        /// <summary>
        /// Show items list or hide it
        /// </summary>
        public bool Expanded
        {
            get
            {
                if (itemsCanvas != null)
                {
                    return itemsCanvas.enabled;
                }
                return itemsGroup.gameObject.activeSelf;
            }
            set
            {
                // Setting the current value does nothing and raises no event.
                if (Expanded == value)
                {
                    return;
                }

                if (itemsCanvas != null)
                {
                    itemsCanvas.enabled = value;
                }
                else
                {
                    itemsGroup.gameObject.SetActive(value);
                }

                if (OnExpandedChanged!=null)
                {
                    OnExpandedChanged(Expanded);
                }
            }
        }

        bool IsExternalClick
        {
            get
            {
                // Counts as a click when the left or right button went down this frame, unless the
                // middle button also went down; for example, left and middle together do not
                // count.
                bool clickWasOccured = (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) && !Input.GetMouseButtonDown(2);
                if (!clickWasOccured)
                {
                    return false;
                }

                bool isInsideItemsHolder = RectTransformUtility.RectangleContainsScreenPoint(Items.Holder, Input.mousePosition);
                if (isInsideItemsHolder)
                {
                    return false;
                }

                // A press on the button is excluded so that the button's own onClick alone decides
                // the toggle.
                bool isInsideButton = RectTransformUtility.RectangleContainsScreenPoint(expandButton.transform as RectTransform, Input.mousePosition);
                if (isInsideButton)
                {
                    return false;
                }

                return true;
            }
        }

        protected virtual void LateUpdate()
        {
            // Hidden or closed combo boxes skip the click test.
            if (!UIHelper.IsVisible(expandButton))
            {
                return;
            }

            if (!Expanded)
            {
                return;
            }
            if (IsExternalClick)
            {
                Expanded = false;
            }
        }

    }

}
