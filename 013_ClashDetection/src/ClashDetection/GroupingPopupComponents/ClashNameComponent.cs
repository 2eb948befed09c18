// New in the build: written from its callers (GroupingPopup edits the clash name through it: a caption in which
// the clash's elements stand as "{Element A}" and "{Element B}").
using System.Collections.Generic;
using Evvirel.Clashes;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents
{
    /// <summary>
    /// The clash name's caption field. Its bricks are the elements of the default clash naming.
    /// </summary>
    public class ClashNameComponent : MonoBehaviour
    {
        [SerializeField] private InputField inputField;

        public void Refresh(string caption)
        {
            inputField.text = caption ?? string.Empty;
        }

        public string GetCaption()
        {
            return inputField.text ?? string.Empty;
        }

        /// <summary>A caption item stands as its text, a brick as "{its name}".</summary>
        public string ConvertNameFormatItemToCaption(SClashesNameFormatItem item)
        {
            return item.Key == SClashesNameFormatItem.TypeEnum.Caption ? item.Text : "{" + item.Text + "}";
        }

        /// <summary>The bricks a clash name can hold: the non-caption items of the default clash naming.</summary>
        public IEnumerable<SClashesNameFormatItem> GetBricksNameFormat()
        {
            foreach (var item in GroupingPopup.DefaultClashNaming)
            {
                if (item.Key != SClashesNameFormatItem.TypeEnum.Caption)
                {
                    yield return item;
                }
            }
        }

        public void SetIsActive(bool value)
        {
            gameObject.SetActive(value);
        }

        public void SetIsEditMode(bool value)
        {
            inputField.interactable = value;
        }
    }
}
