/*
 * Exposes the sheet-picker popup's scene references through a singleton and turns Unity's
 * per-frame Update into an OnTick event for subscribers.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Measurements2D
{
    public class ChooseSheetsPopupView : MonoBehaviour
    {
        public static ChooseSheetsPopupView Instance => aux.Singleton<ChooseSheetsPopupView>.Instance;

        public Canvas Canvas;
        
        public InputField SearchField;
        public ScrollRect Scroll;
        public ChooseSheetsSheetElement SheetElementPrefab;

        public Text DocumentNameCaption;
        public UIDocumentPreview DocumentPreview;

        public GameObject DocumentLockedObject;

        public Button ButtonDone;
        public Button ButtonCancel;

        public event Action OnTick;


        private void Update()
        {
            // Ticks are raised only while the canvas is enabled, so listeners do no work while the
            // popup is hidden.
            if (Canvas.enabled)
            {
                OnTick?.Invoke();
            }
        }
    }
}
