/*
 * Represents one Evvirel sheet revision as a timeline row. The constructor stores the revision and
 * the sheet, then builds the row data once, so GetData returns the same object on every call.
 * GetRevisionItem and GetEvvirelSheetRevizion instead build a new object on each call from the
 * same two stored values.
 */
using aux;
using ralveto.db;
using static RevisionStory.RowView;
using services;
using UnityEngine;

namespace RevisionStory
{
    public class EvvirelSheetRevision : IRevision
    {
        private RowData data;
        private readonly NN<ProjectRev> rev;
        private readonly ralveto.Project.Sheet sheetDoc;

        public EvvirelSheetRevision(ralveto.Project.Sheet sheetDoc, NN<ProjectRev> rev, ICde cdeProvider = null, ralveto.Project.Sheet sheetRevisionDoc = null)
        {
            this.rev = rev;
            this.sheetDoc = sheetDoc;

            Init(cdeProvider, sheetRevisionDoc);
        }

        /// <summary>
        /// The Revit revision number is read from sheetRevisionDoc when it is given and from
        /// sheetDoc otherwise; cdeLink stays null when no provider is passed, and the author id is
        /// turned into a user name.
        /// </summary>
        private void Init(ICde cdeProvider = null, ralveto.Project.Sheet sheetRevisionDoc = null)
        {
            data = new RowData()
            {
                guid = CdeHelper.GetRevisionID(rev.nn),
                revisionNumber = SheetsHelper.GetRevisionNumberForView(rev),
                isEvvirelRevizion = true,
                dateTimeUtc = rev.nn.created.ConvertUnspecifiedUtc_To_Utc(),
                cdeLink = cdeProvider,
                author = Singleton<AccountController>.Instance.GetUserName(rev.nn.author),
                revitVersionNumber = (sheetRevisionDoc ?? sheetDoc).GetDescription("Revision Number")
            };
        }

        public bool IsEvvirelSheetRevizion => true;
        
        public virtual IEvvirelSheetRevizion GetEvvirelSheetRevizion()
        {
            return new EvvirelRevisionObj(rev, sheetDoc);
        }

        public RowData GetData()
        {
            return data;
        }

        public NN<IRevisionItem> GetRevisionItem()
        {
            return new EvvirelSheetRevisionItem(sheetDoc, rev).CreateNN<IRevisionItem>().Value;
        }

        /// <summary>
        /// Sheet and revision are fixed at construction, so this setter only logs an error and
        /// changes nothing.
        /// </summary>
        void IRevision.SetSheetAndProjRevision(SheetAndRev sheetRev)
        {
            Debug.LogError("SetSheetRevision not supported for EvvirelSheetRevision, is should be passed in constructor");
        }
    }
}
