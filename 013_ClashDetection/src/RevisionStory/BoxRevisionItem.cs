/*
 * Adapts a Box file version and its sheet/revision pair to IRevisionItem through explicit
 * interface members. The Evvirel revision comes from the stored pair, and the CDE file is built
 * from the version data by BoxHelper.CdeFile.TryCreate.
 */
using vim;

namespace RevisionStory
{
    public class BoxRevisionItem : IRevisionItem
    {
        private readonly BoxHelper.VersionDataForLoadFile data;
        private SheetAndRev                               sheetRev;

        public BoxRevisionItem(BoxHelper.VersionDataForLoadFile data, SheetAndRev sheetRev)
        {
            this.data     = data;
            this.sheetRev = sheetRev;
        }

        ralveto.db.ProjectRev IRevisionItem.TryGetCorrespondingEvvirelRevision()
        {
            return sheetRev.projRev;
        }

        SheetAndRev IRevisionItem.GetSheetRevision()
        {
            return sheetRev;
        }

        ICdeFile IRevisionItem.TryCreateCdeFile()
        {
            return TryCreateCdeFile();
        }

        /// <summary>
        /// Keeps the concrete Box type privately while the interface member exposes it as ICdeFile.
        /// </summary>
        private BoxHelper.CdeFile TryCreateCdeFile()
        {
            return BoxHelper.CdeFile.TryCreate(data);
        }
    }
}
