/*
 * Exposes the list builder's top, bottom and spacing offsets as settable properties that write
 * straight into the base class fields.
 */
using UnityEngine;
using ui6;

namespace ClashDetection.GroupingPopupComponents
{
    public class CustomHeightListBuilder5WithEditableOffsets : CustomHeightListBuilder5
    {
        /// <summary>
        /// 'new' hides the base member, so these setters take effect only when called through a
        /// reference of this type, as GroupsComponent does through its view.
        /// </summary>
        new public int Top
        {
            get => top;
            set => top = value;
        }

        new public int Bottom
        {
            get => bottom;
            set => bottom = value;
        }

        new public int Spacing
        {
            get => spacing;
            set => spacing = value;
        }
    }
}
