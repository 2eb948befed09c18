using iGUI;
using UnityEngine;

namespace info
{
    /// <summary>
    /// One labelled text line whose height follows its wrapped text.
    /// </summary>
    public class GUIClashItemInfoLine : MonoBehaviour
    {

        [SerializeField] public iGUIElement container;

        [SerializeField] iGUILabel caption;
	    [SerializeField] iGUILabel textLabel;

        private GUIContent lbContent = new GUIContent();

        void Start()
        {
            // The text sits 19 below the top, the same offset that ChangeText adds.
            textLabel.setY(19f);
        }

        public float ChangeText(string text)
        {
            float newHeight = 0f;
            textLabel.label.text = text;
	        lbContent.text = text;

            // The text is measured with the label's style at its current width, then 19 is added
            // above and 7 below. Text measuring 32 gives 58, which also becomes the container
            // height.
            float h = textLabel.style.CalcHeight(lbContent, textLabel.getAbsoluteRectNonScaled().width);

            newHeight = 19 + h + 7;
            container.setHeight(newHeight);
            return newHeight;
        }
    }
}
