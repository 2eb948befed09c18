/*
 * Block for one side of a clash: an "Item n" caption, a colour swatch and up to three lines for
 * category, discipline and source. FillLabels shows a line only for a non-null value and sets the
 * block height to 27 plus the heights of the lines shown. The discipline arrives as a bit mask and
 * is turned into readable names.
 */
using iGUI;
using UnityEngine;
using vim;

namespace info
{
    [System.Serializable]
    public class GUIClashItemInfo : MonoBehaviour
    {
        [SerializeField] iGUIElement container;

        public iGUIPanel identificator;
        public iGUILabel caption;

        [SerializeField] GUIClashItemInfoLine lb1;

        [SerializeField] GUIClashItemInfoLine lb2;

        [SerializeField] GUIClashItemInfoLine lb3;

        public void SetVisible(bool value)
        {
            container.setEnabled(value);
        }

        public void SetNum(int num)
        {
            caption.label.text = "Item " + num;
        }

        public void FillLabels(string category, int? eDisipline, string src)
        {
            // If only the source line shows and its text measures 19, ChangeText returns 19+19+7 =
            // 45, so the block is 27+45 = 72.
            float h = 27;
            lb1.container.setEnabled(category != null);
            if (category != null)
            {
                h += lb1.ChangeText(category);
            }

            lb2.container.setEnabled(eDisipline != null);
            if (eDisipline != null)
            {
                var disipline = GetDisipline(eDisipline.Value);
                h += lb2.ChangeText(disipline);
            }

            lb3.container.setEnabled(src != null);
            if (src != null)
            {
                h += lb3.ChangeText(src);
            }

            container.setHeight(h);
        }

        string GetDisipline(int eDisipline)
        {
            string disipline = "";

            // None and the full Mask are matched by exact value first. Any other value with a mask
            // bit set lists each set discipline in fixed order, joined by commas, for example
            // "Architectural, Structural". A value with no mask bits gives "".
            if (eDisipline == (int)SViewPoint.ViewDiscipline.None)
            {
                disipline = "None";
            }
            else if (eDisipline == (int)SViewPoint.ViewDiscipline.Mask)
            {
                disipline = "All";
            }
            else if ((eDisipline & (int)SViewPoint.ViewDiscipline.Mask) != 0)
            {
                bool first = true;
                AddText(ref disipline, eDisipline, SViewPoint.ViewDiscipline.Architectural, ref first);
                AddText(ref disipline, eDisipline, SViewPoint.ViewDiscipline.Electrical, ref first);
                AddText(ref disipline, eDisipline, SViewPoint.ViewDiscipline.Mechanical, ref first);
                AddText(ref disipline, eDisipline, SViewPoint.ViewDiscipline.Plumbing, ref first);
                AddText(ref disipline, eDisipline, SViewPoint.ViewDiscipline.Structural, ref first);
            }
            return disipline;
        }

        void AddText(ref string disipline, int eDisipline, SViewPoint.ViewDiscipline eDis, ref bool first)
        {
            // first stays true until a name is written, so the comma goes only between names.
            if ((eDisipline & (int)eDis) != 0)
            {
                if (!first)
                {
                    disipline += ", ";
                }
                disipline += eDis.ToString();
                first = false;
            }
        }
    }
}
