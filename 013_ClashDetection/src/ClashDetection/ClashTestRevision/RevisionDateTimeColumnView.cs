/*
 * The date/time cell of a revision row. It holds separate date and time texts and an alternative
 * local-changes caption inside one RectTransform. Rows size and place it like any other cell
 * through IHasWidthAndPosition.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ClashTestRevision
{
    public class RevisionDateTimeColumnView : MonoBehaviour, IHasWidthAndPosition
    {
        [SerializeField] private Text dateCaption;
        [SerializeField] private Text timeCaption;
        [SerializeField] private RectTransform rectTransform;
        [SerializeField] private GameObject LocalChangesCaptionObj;

        public void SetCaption(string date, string time)
        {
            dateCaption.text = date;
            timeCaption.text = time;
        }

        public void SetPosition(float x)
        {
            rectTransform.anchoredPosition = new Vector2(x, rectTransform.anchoredPosition.y);
        }

        public void SetWidth(float w)
        {
            rectTransform.sizeDelta = new Vector2(w, rectTransform.sizeDelta.y);
        }

        /// <summary>
        /// The local-changes caption and the date/time texts never show together: enabling the
        /// caption hides both texts, and disabling it shows them.
        /// </summary>
        public void SetIsLocalChangesCaptionEnabled(bool value)
        {
            LocalChangesCaptionObj.SetActive(value);
            dateCaption.gameObject.SetActive(!value);
            timeCaption.gameObject.SetActive(!value);
        }
    }
}
