/*
 * Adapts a project sheet and its project revision to IRevisionItem. The revision is held as
 * non-null and returned on request, the pair can be read back as SheetAndRev, and no CDE file is
 * ever created for it.
 */
using System;
using ui6;
using UnityEngine;
using ralveto;
using Object = UnityEngine.Object;

namespace RevisionStory
{
    public class EvvirelSheetRevisionItem : IRevisionItem
    {
        private NN<ralveto.db.ProjectRev> rev;
        private Project.Sheet sheet;

        public EvvirelSheetRevisionItem(Project.Sheet sheet, NN<ralveto.db.ProjectRev> rev)
        {
            this.rev = rev;
            this.sheet = sheet;
        }

        ralveto.db.ProjectRev IRevisionItem.TryGetCorrespondingEvvirelRevision()
        {
            return rev.nn;
        }

        ICdeFile IRevisionItem.TryCreateCdeFile()
        {
            // Null tells callers that this item has no CDE-side file.
            return null;
        }

        public SheetAndRev GetSheetRevision()
        {
            return new SheetAndRev(sheet, rev.nn);
        }
    }
}
