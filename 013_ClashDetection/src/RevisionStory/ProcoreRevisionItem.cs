/*
 * Wraps a Procore file version with its sheet/revision pair for the revision timeline. The Evvirel
 * revision is read from the pair, and the CDE file comes from ProcoreHelper.CdeFile.TryCreate.
 */
using static amazon.lib.Procore;
using UnityEngine;
using vim;

namespace RevisionStory
{
    public class ProcoreRevisionItem : IRevisionItem
    {
        private readonly FileVersion fileVersion;
        private SheetAndRev          sheetRev;

        public ProcoreRevisionItem(FileVersion fileVersion, SheetAndRev sheetRev)
        {
            this.fileVersion = fileVersion;
            this.sheetRev    = sheetRev;
        }

        public SheetAndRev GetSheetRevision()
        {
            return sheetRev;
        }

        ralveto.db.ProjectRev IRevisionItem.TryGetCorrespondingEvvirelRevision()
        {
            return sheetRev.projRev;
        }

        ICdeFile IRevisionItem.TryCreateCdeFile()
        {
            return TryCreateCdeFile();
        }
        
        /// <summary>
        /// Keeps the concrete Procore type privately while the explicit interface member returns it
        /// as ICdeFile.
        /// </summary>
        private ProcoreHelper.CdeFile TryCreateCdeFile()
        {
            return ProcoreHelper.CdeFile.TryCreate(fileVersion);
        }
    }
}
