/*
 * Shows a pop-up list of option elements on its own canvas, placed next to a button, a rectangle
 * or the mouse. SetOptions turns option records into element presenters, inserts separators
 * between groups and marks the size dirty. Each Open method recomputes height and width when
 * dirty, places the rect inside the safe area through DropdownOpener, and then Show creates and
 * stacks the presenters under content. Attached components share the presenters list and can ask
 * for a resize. While shown, LateUpdate hides the list on outside clicks, the right button or
 * scrolling outside it; Hide releases the elements but keeps the presenter list for the next
 * opening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using aux;

namespace AppProfiler
{
    public class Dropdown : MonoBehaviour
    {
        /// <summary>
        /// Width bounds used by SetWidth and RecalcWidth; element text wider than MAXWIDTH is given
        /// only that width.
        /// </summary>
        private const int MINWIDTH = 200;
        private const int MAXWIDTH = 330;
        /// <summary>
        /// Visibility goes through this property alone: its handler enables or disables the canvas,
        /// and IsShowed reads the canvas back.
        /// </summary>
        protected EventedProperty<bool> isVisible = new EventedProperty<bool>(false);
        [SerializeField]
        private float maxHeight = -1f;
        [SerializeField]
        private float minWidth = -1f;

        [SerializeField]
        private DropdownElement dropdownButtonPrefab;

        [SerializeField]
        protected RectTransform content;

        [SerializeField]
        private GameObject lineObject;
        [SerializeField]
        private Canvas canvas;

        public RectTransform rectTransform;

        /// <summary>
        /// Sum of the visible presenter heights and the active component heights, written by
        /// UpdateMySize and read by RecalcSizeByMaxSize.
        /// </summary>
        private float contentHeight;

        [SerializeField]
        private RectOffset borderSize;

        [SerializeField]
        private RectTransform safeArea;

        [Header("Visual"),SerializeField]
        private Text currentValueText;


        /// <summary>
        /// Добавляемые функциональные блоки
        /// </summary>
        [SerializeField]
        private List<DropdownComponent> components = new List<DropdownComponent>();

        /// <summary>
        /// Awake hands this same list instance to every component, so components see the elements
        /// and separators that SetOptions adds later.
        /// </summary>
        protected List<IDropdownElement> presenters = new List<IDropdownElement>();
        public bool IsShowed => canvas != null && canvas.enabled;
        /// <summary>
        /// Button the list is currently attached to; it is told when the list opens and closes.
        /// </summary>
        private DropdownButton currentButton;
        /// <summary>
        /// Set before the option's action runs, so that action can read which element was clicked.
        /// </summary>
        public RectTransform LastClickedElement { get; private set; }

        protected virtual void Awake()
        {
            rectTransform = transform as RectTransform;
            SetWidth(Mathf.Max(MINWIDTH, rectTransform.rect.width));

            if (canvas == null)
                canvas = GetComponent<Canvas>();

            if (VRManager.VRForced)
                VR_UI5Transform.Instance.ChangeCanvasRaycasterToVR(canvas);

            // Each component gets this dropdown and the shared presenter list. A resize request
            // from a component only marks the size dirty; the recalculation runs in the next
            // LateUpdate while shown, or on the next open.
            foreach (var component in components)
            {
                component.Init(this, presenters);
                component.OnRefreshContentSizeRequested += () =>
                {
                    recalcMySize = true;
                };
            }

            isVisible.SetHandlerAndRefresh(value =>
            {
                canvas.enabled = value;
            });
        }

        private void LateUpdate()
        {
            if (IsShowed)
            {
                // A left press outside both the list body and the opening button closes the list;
                // clicks inside are left to the elements.
                if (Input.GetMouseButtonDown(0) && !AreBodyOrDropdownButtonContainsCursor())
                {
                    Hide();
                }

                // GetMouseButton is true on every frame the right button is held, so holding it
                // anywhere hides the list.
                if (Input.GetMouseButton(1))
                {
                    Hide();
                }

                // Scrolling over the list keeps it open; scrolling anywhere else closes it.
                if (Input.mouseScrollDelta.y != 0 && !RectTransformUtility.RectangleContainsScreenPoint(rectTransform, Input.mousePosition))
                {
                    Hide();
                }

                // Applies resize requests made while the list is open, whether from components or
                // from option changes.
                if (recalcMySize)
                    RefreshSize();
            }
        }

        bool AreBodyOrDropdownButtonContainsCursor()
        {
            // In VR the cursor is tested with an EventSystem raycast instead of a screen
            // rectangle. A hit counts only when its object is exactly this dropdown's object or
            // the current button's object, not a child of either.
            if (DropdownHelper.VRActive)
            {
                var eventSystem = EventSystem.current;
                var pointer = new PointerEventData(eventSystem)
                {
                    pointerId = -1,

                    position = Input.mousePosition,
                    delta = Vector2.zero,
                    button = PointerEventData.InputButton.Left
                };

                List<RaycastResult> objectsHit = new List<RaycastResult>();
                eventSystem.RaycastAll(pointer, objectsHit);

                return objectsHit.Any(item => item.gameObject == gameObject || (currentButton != null && item.gameObject == currentButton.gameObject));
            }
            else
            {
                return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, Input.mousePosition)// тело списка, если открыт список по правой кнопке
                    || (currentButton != null && RectTransformUtility.RectangleContainsScreenPoint(currentButton.RectTransform, Input.mousePosition)); // кнопка, на которой висит список,  если открыт список с кнопки
            }
        }

        /// <summary>
        /// Show, reached through the Open method, first releases any previously attached button, so
        /// the new button is stored and told it opened only after that. A button type other than
        /// Square or Rectangle neither places nor shows the list, but it still becomes the current
        /// button.
        /// </summary>
        public void OpenByDropdownButton(DropdownButton btn)
        {
            switch (btn.Type)
            {
                case DropdownButton.ButtonTypeEnum.Square:
                    OpenBySquareButton(btn.DropdownAnchor);
                    break;
                case DropdownButton.ButtonTypeEnum.Rectangle:
                    OpenByRectangleButton(btn.DropdownAnchor);
                    break;
            }
            if (btn != null)
            {
                currentButton = btn;
                currentButton.OnDropdownOpened();
            }
        }

        /// <summary>
        /// Lets outside code ask for a resize; it is applied on the next LateUpdate while shown, or
        /// on the next open.
        /// </summary>
        public void SetSizeDirty()
        {
            recalcMySize = true;
        }

        /// <summary>
        /// Sizes the list, then places it against the given rectangle with the context-menu
        /// placement rule.
        /// </summary>
        public void OpenByRectWithoutOffsets(RectTransform rect)
        {
            RefreshSize();
            DropdownOpener.UpdatePositionByContextmenuButton(rectTransform, safeArea, rect);
            Show();
        }

        public void OpenBySquareButton(RectTransform btnRT)
        {
            RefreshSize();
            DropdownOpener.UpdatePositionBySquareButton(rectTransform, btnRT, safeArea);

            Show();
        }

        public void OpenByRectangleButton(RectTransform btnRT)
        {
            RefreshSize();
            DropdownOpener.UpdatePositionByRectButtonPreferBottom(rectTransform, btnRT, safeArea);

            Show();
        }

        public void OpenByMouse()
        {
            RefreshSize();
            DropdownOpener.UpdatePositionByMouse(rectTransform, safeArea);
            Show();
        }

        /// <summary>
        /// Dirty flag for the size. Option changes and component requests set it, and only
        /// RefreshSize clears it.
        /// </summary>
        bool recalcMySize = false;

        /// <summary>
        /// The order matters: UpdateMySize fills contentHeight, RecalcSizeByMaxSize then turns that
        /// into the rect height, and RecalcWidth sets the width last.
        /// </summary>
        private void RefreshSize()
        {
            if (recalcMySize)
            {
                UpdateMySize();
                recalcMySize = false;
                RecalcSizeByMaxSize();
                RecalcWidth();
            }
        }

        /// <summary>
        /// Frame number of the last Show, compared in Hide.
        /// </summary>
        int openedAtFrame;

        /// <summary>
        /// Elements are created under content on every opening, because Hide releases them.
        /// Components get OnOpen before the elements are laid out.
        /// </summary>
        protected virtual void Show()
        {
            HelperV5.HackRefreshCanvasPixelPerfect(gameObject);

            RefreshCurrentDropdownButton();
            openedAtFrame = Time.frameCount;
            isVisible.Value = true;
            foreach (var component in components)
                component.OnOpen();
            RefreshPresentersView();
        }

        public void SetWidth(float width)
        {
            // The local minimum is never below MINWIDTH. With the field minWidth at -1, a
            // requested width of 150 becomes 200 and 250 stays 250.
            var minWidth = Mathf.Max(MINWIDTH, this.minWidth);
            if (minWidth > 0 && minWidth > width)
                width = minWidth;
            var r = rectTransform.sizeDelta;
            r.x = width;
            rectTransform.sizeDelta = r;
        }
        
        /// <summary>
        /// Добавляет список элементов
        /// 
        /// очищает прошлые элементы, если есть
        /// </summary>
        public void SetOptions(List<DropdownOptions> options)
        {
            ClearPrevOptions();

            // A separator goes in whenever an option's GroupID differs from the previous option's.
            // For example, group IDs 0, 0, 1, 1, 0 give separators before the third and fifth
            // options; the first option never gets one.
            int prevGroupID = 0;
            for (int i = 0; i < options.Count; i++)
            {
                if (i != 0 && prevGroupID != options[i].GroupID)
                    AddLine();
                prevGroupID = options[i].GroupID;

                // A prefab set on the option takes precedence over the default element prefab.
                DropdownElement pf = options[i].pfButton != null ? options[i].pfButton : dropdownButtonPrefab;
                var presenter = new DropdownElementPresenter(pf, options[i]);
                // The captured presenter tells the handler which element was clicked.
                presenter.OnClicked += () => ElementClickedHandler(presenter);
                presenters.Add(presenter);
            }
            PresentersChangedHandler();
            recalcMySize = true;
        }

        private void AddLine()
        {
            // Separators use the line object as their template and have a fixed height of 11.
            DropdownSeparatorPresenter line = new DropdownSeparatorPresenter(lineObject.transform as RectTransform, 11f);
            presenters.Add(line);
            recalcMySize = true;
        }

        private void ClearPrevOptions()
        {
            // Releases the views of the old presenters before the list is emptied.
            foreach (var pr in presenters)
                pr.Release();
            presenters.Clear();
            recalcMySize = true;
        }

        private void ElementClickedHandler(DropdownElementPresenter presenter)
        {
            LastClickedElement = presenter.GetClickContent();
            presenter.Option.Invoke();
            SetCurrentValueText(presenter.Option.Name);
            Hide();
        }

        public void SetCurrentValueText(string text)
        {
            if (currentValueText != null)
                currentValueText.text = text;
        }

        /// <summary>
        /// Filtered presenters add nothing to the height. For example, two options of height 30,
        /// one separator of 11 and an active component of 40 give 111.
        /// </summary>
        private void UpdateMySize()
        {
            contentHeight = 0;
            foreach (var pr in presenters)
            {
                if (!pr.isFiltered)
                    contentHeight += pr.height;
            }
            foreach (var component in components)
                if (component.IsActive)
                    contentHeight += component.height;

            ChangeHeightOfContent(contentHeight);
        }

        /// <summary>
        /// Hook for subclasses that size the content area; it does nothing here.
        /// </summary>
        protected virtual void ChangeHeightOfContent(float height)
        {
        }

        public void Hide()
        {
            // Calls made in the same frame as Show are ignored. This stops the click that opened
            // the list from closing it at once, since LateUpdate still sees that click in the same
            // frame (for example the held right button after OpenByMouse). Presenters are released
            // but stay in the list, so the next Show can recreate them.
            if (openedAtFrame != Time.frameCount)
            {
                RefreshCurrentDropdownButton();
                isVisible.Value = false;
                components.ForEach(c => c.OnClose());
                foreach (var element in presenters)
                    element.Release();
            }
        }

        private void RefreshCurrentDropdownButton()
        {
            if (currentButton != null)
            {
                // The field is cleared before the button is told, so a Hide or Show started from
                // OnDropdownClosed finds no button and does not notify it a second time.
                var btn = currentButton;
                currentButton = null;
                btn.OnDropdownClosed();
            }
        }

        void RecalcWidth()
        {
            // Takes the widest preferred element width, at least MINWIDTH and at most MAXWIDTH:
            // widths 150 and 260 give 260, and a width of 400 gives 330. The rect is made 2 wider
            // than the elements.
            float maxWidth = MINWIDTH;
            foreach (var presenter in presenters)
                maxWidth = Mathf.Max(presenter.GetPreferredWidth(), maxWidth);

            maxWidth = Mathf.Min(MAXWIDTH, maxWidth);

            SetWidth(maxWidth + 2);
            foreach (var presenter in presenters)
            {
                presenter.SetWidth(maxWidth);
            }
        }

        private void RecalcSizeByMaxSize()
        {
            // The height is the content plus the top and bottom borders, capped by maxHeight or,
            // when that is not positive, by the safe-area height. For example, content of 111 with
            // borders of 5 and 5 gives 121, unless the cap is lower.
            var expect = contentHeight + borderSize.top + borderSize.bottom;
            var max = maxHeight <= 0 ? DropdownHelper.GetScreenSafeArea().height : maxHeight;
            float min = Mathf.Min(expect, max);
            var r = rectTransform.sizeDelta;
            r.y = min;
            rectTransform.sizeDelta = r;
        }

        private void PresentersChangedHandler()
        {
            // Components are told first, and then the element views are rebuilt.
            foreach (var component in components)
                component.PresentersChangedHandler();
            RefreshPresentersView();
        }

        protected virtual void RefreshPresentersView()
        {
            // Elements are stacked downward from 0 by their heights; heights 30, 11 and 30 give
            // offsets 0, 30 and 41.
            float offset = 0;

            foreach (var element in presenters)
            {
                element.Create(content);
                element.SetPosition(0, offset);
                offset += element.height;
            }
        }
    }
}
