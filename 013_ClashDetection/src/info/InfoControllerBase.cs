/*
 * MonoBehaviour base for info panels. It instantiates its GUI elements from a prefab and routes
 * input and accessibility refreshes to the view held in guiCurrent. Awake creates ge under the
 * container and re-runs RefreshFieldsAccessibility on permission changes and on changes to the
 * change-operations flag. Consume and Fill skip a null guiCurrent. RefreshFieldsAccessibility and
 * Clear call it directly, so guiCurrent must be set before those are reached.
 */
using aux;
using input2;
using UnityEngine;


namespace info
{
    public abstract class InfoControllerBase<T> : MonoBehaviour, IConsumer, IToggleConsumer where T : IControllableInfo
    {
        /// <summary>
        /// visible info
        /// </summary>
        protected T guiCurrent;
        [SerializeField]
        iGUI.iGUIElement guiElementsContainer;
        [SerializeField]
        MarkerInfoGuiElements gePrefab;
        [SerializeField]
        int moveEditContainerUpThisPixels = 48;

        protected MarkerInfoGuiElements ge;

        protected virtual void Awake()
        {
            ge = Instantiate(gePrefab, guiElementsContainer.transform, false);
            Markers2.Instance.OnPermissionsChanged += RefreshFieldsAccessibility;
            GlobalObservers.isChangeOperationsEnabled.OnChanged += (bool val) =>
               { RefreshFieldsAccessibility(); };
        }

        protected virtual void Start()
        {
            // The bottom margin and the Y offset both get the negative of the same amount: with
            // the default of 48, the edit container moves up 48 pixels.
            ge.editInfoContainer.setMargin(new RectOffset(0, 0, 0, -moveEditContainerUpThisPixels));
            ge.editInfoContainer.setY(-moveEditContainerUpThisPixels);
        }

        protected void RefreshFieldsAccessibility()
        {
            guiCurrent.RefreshFieldsAccessibility();
        }

        bool IToggleConsumer.IsActive
        {
            get { return guiCurrent != null && guiCurrent.IsActive; }
        }
        void IConsumer.Consume(IReusableData inputData)
        {
            if (guiCurrent != null)
                guiCurrent.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            if (guiCurrent != null)
                guiCurrent.Fill(log);
        }

        public virtual void Clear()
        {
            guiCurrent.Clear();
        }
    }
}
