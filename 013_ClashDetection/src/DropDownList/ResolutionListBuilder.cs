/*
 * Fills a drop-down with one item per video resolution and converts between VideoResolutionEnum
 * values and the labels those items show. BuildList walks the enum, skips None and labels each
 * item through videoResolutionEnum2string, while string2videoResolutionEnum maps a chosen label
 * back to its value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using application.logic;

using settings;
using static settings.Paramerters;

using UnityEngine;



namespace DropDownList
{
    public class ResolutionListBuilder : ListBuilder
    {
        /// <summary>
        /// Here iGUIListItem is the method's own type parameter. The base constraint binds it to
        /// iGUIListItem or a subclass, which is what makes Initialize callable. The method never
        /// yields, so the whole list is built on the first MoveNext.
        /// </summary>
        public override IEnumerator BuildList<iGUIListItem>(Action<iGUIListItem> actionOnTheItem)
        {

            if(actionOnTheItem == null)
            {
                yield break;
            }

            int index = 0;

            // Enum.GetValues returns values in order of their underlying numbers, so that order
            // sets the list order.
            foreach (VideoResolutionEnum resolution in Enum.GetValues(typeof(VideoResolutionEnum)))
            {
                
                if (resolution == VideoResolutionEnum.None)
                {
                    continue;
                }

                var item = CreateItem<iGUIListItem>();
                if(item == null)
                {
                    continue;
                }
                var id = videoResolutionEnum2string(resolution);
                // The pre-increment numbers items from 1, and items that failed to clone take no
                // number.
                item.Initialize(id, ++index);
                actionOnTheItem(item);
            }
        }
       

        public static string videoResolutionEnum2string(VideoResolutionEnum value)
        {
            switch (value)
            {
                case VideoResolutionEnum.P480:
                    return "854x480 (480p)";
                case VideoResolutionEnum.P540:
                    return "960x540 (540p)";
                case VideoResolutionEnum.P720:
                    return "1280x720 (720p)";
                case VideoResolutionEnum.P1080:
                    return "1920x1080 (1080p)";
                // None and any unlisted value also get the 360p label, so converting None to text
                // and back gives P360.
                case VideoResolutionEnum.P360:
                default:
                    return "640x360 (360p)";

            }
        }
        public static VideoResolutionEnum string2videoResolutionEnum(string id)
        {
            if(string.IsNullOrEmpty(id))
            {
                return VideoResolutionEnum.None;
            }

            // Matching ignores case, and any text not listed below gives None.
            if (id.Equals("854x480 (480p)", StringComparison.OrdinalIgnoreCase))
            {
                return VideoResolutionEnum.P480;
            }
            else if (id.Equals("960x540 (540p)", StringComparison.OrdinalIgnoreCase))
            {
                return VideoResolutionEnum.P540;
            }
            else if (id.Equals("1280x720 (720p)", StringComparison.OrdinalIgnoreCase))
            {
                return VideoResolutionEnum.P720;
            }
            else if (id.Equals("1920x1080 (1080p)", StringComparison.OrdinalIgnoreCase))
            {
                return VideoResolutionEnum.P1080;
            }
            else if (id.Equals("640x360 (360p)", StringComparison.OrdinalIgnoreCase))
            {
                return VideoResolutionEnum.P360;
            }

            return VideoResolutionEnum.None;
        }
    }
}
