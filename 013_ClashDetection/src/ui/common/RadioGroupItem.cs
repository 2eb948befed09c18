// New in the build: the items of RadioGroup (ElementComboBox and ColorComboBox read the selected one).
using UnityEngine;

namespace ui.common
{
    /// <summary>
    /// One item of a RadioGroup: an area with its id. A MultistateButton item shows the selection
    /// as its state (1 on, 0 off).
    /// </summary>
    [RequireComponent(typeof(Area))]
    public class RadioGroupItem : MonoBehaviour
    {
        [SerializeField]
        private long id;

        private Area area;

        public long Id
        {
            get { return id; }
        }

        public Area Area
        {
            get
            {
                if (area == null)
                    area = GetComponent<Area>();
                return area;
            }
        }

        /// <summary>
        /// The title of an Element item; other areas have none.
        /// </summary>
        public string Title
        {
            get
            {
                var element = Area as Element;
                return element != null ? element.Title : string.Empty;
            }
            set
            {
                var element = Area as Element;
                if (element != null)
                    element.Title = value;
            }
        }

        public bool IsSelected
        {
            get
            {
                var button = Area as MultistateButton;
                return button != null && button.CurrentState == MultistateButton.State.Selected;
            }
            set
            {
                var button = Area as MultistateButton;
                if (button != null)
                    button.CurrentState = value ? MultistateButton.State.Selected : MultistateButton.State.Normal;
            }
        }
    }

    /// <summary>
    /// An item drawn as an element: its image and title stand for it in a closed combo box.
    /// </summary>
    public class ElementRadioGroupItem : RadioGroupItem
    {
        public Texture2D Texture
        {
            get
            {
                var element = Area as Element;
                return element != null ? element.Style.normal.background : null;
            }
        }
    }

    /// <summary>
    /// An item that stands for a colour.
    /// </summary>
    public class ColorRadioGroupItem : RadioGroupItem
    {
        [SerializeField]
        private Color colorValue = Color.black;

        public Color ColorValue
        {
            get { return colorValue; }
        }
    }
}
