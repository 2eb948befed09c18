/*
 * Builds the ordered list of info fields shown for a marker preset and passes view and
 * accessibility refreshes on to each field. The Id is "preset" followed by the main preset's GUID
 * and, when there is a parent, the parent's GUID. The fields appear in the order they are added.
 * First come an abbreviation field for stamp (Node) presets only and a duplicate button only when
 * a handler is given. Title, public flag, priority, deadline, color, assignee, tags and watchers
 * always follow. clashId is never set here, so it stays null.
 */
using System;
using System.Collections.Generic;
using vim;

namespace info
{
    public class BasePresetInfoItem : ISingleEditItem
	{
		public List<ISingleInfoField> infoFields { get; private set; }
        public string Id { get; private set; }
        public ClashPair? clashId { get; private set; } = null;

        public BasePresetInfoItem(MarkerPreset mainData, MarkerPreset parentData = null, Action duplicateHandler = null)
		{
            // The parent GUID is appended with no separator, so Id is "preset" + main GUID +
            // parent GUID when a parent is given.
            Id = "preset";
            Id += mainData.GUID.ToString();
            if (parentData != null)
                Id += parentData.GUID.ToString();

            infoFields = new List<ISingleInfoField>();

            // Only stamp presets (Node) get the abbreviation field, so categories show one field fewer.
            if (mainData.node_role == MarkerPreset.NodeRole.Node)
            {
                AddInfo(new StampTemplateAbrSingleEditableInfo(mainData, parentData, stampsProvider));
            }      

            if(duplicateHandler != null)
            {
                AddInfo(new DuplicateTemplateInfo(duplicateHandler));
            }          
            // The second argument is true only for category presets (Folder).
            AddInfo(new StampTemplateTitleSingleEditableInfo(mainData, mainData.node_role == MarkerPreset.NodeRole.Folder));
            AddInfo(new StampTemplateIsPublicSingleInfo(mainData, parentData));
            AddInfo(new StampTemplatePrioritySingleEditableInfo(mainData, parentData));
            AddInfo(new StampTemplateDeadlineSingleEditableInfo(mainData, parentData));
            AddInfo(new StampTemplateColorSingleEditableInfo(mainData, parentData));
            AddInfo(new StampTemplateAssigneeSingleEditableInfo(mainData, parentData));
            AddInfo(new StampTemplateTagsSingleEditableInfo(mainData, parentData));
            AddInfo(new StampTemplateWatchersSingleEditableInfo(mainData, parentData));
        }

        private void AddInfo(ISingleInfoField info)
		{
			infoFields.Add(info);
		}

		/// <summary>
		/// Every field gets the same gui elements, in list order.
		/// </summary>
		public void View(MarkerInfoGuiElements ge)
        {
			foreach(var c in infoFields)
			{
				c.View(ge);
			}
		}

        public void RefreshFieldsAccessibility()
        {
            foreach (var c in infoFields)
            {
                c.RefreshAccessibility();
            }
        }

        /// <summary>
        /// Read from the singleton on each access; only the abbreviation field is given it.
        /// </summary>
        private Stamps stampsProvider => aux.LSingleton<Stamps>.Instance;
	}
}
