/*
 * Wraps a Forge file version with its sheet/revision pair for the revision timeline. The Evvirel
 * revision is read from the pair, and the CDE file is built by ForgeHelper.CdeFile.TryCreate.
 */
using static amazon.lib.Forge;
using UnityEngine;
using vim;

namespace RevisionStory
{
    public class ForgeRevisionItem:IRevisionItem
    {
        private readonly VersionInfo	fileVersion;
        private SheetAndRev sheetRev;

        public ForgeRevisionItem(VersionInfo fileVersion,SheetAndRev sheetRev)
        {
            this.fileVersion = fileVersion;
            this.sheetRev = sheetRev;
        }
        public SheetAndRev GetSheetRevision()
        {
            return sheetRev;
        }

        public ICdeFile TryCreateCdeFile()
        {
            return ForgeHelper.CdeFile.TryCreate(fileVersion);
        }

        public ralveto.db.ProjectRev TryGetCorrespondingEvvirelRevision()
        {
            return sheetRev.projRev;
        }
    }
}
