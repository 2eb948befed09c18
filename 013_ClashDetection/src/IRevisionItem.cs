/*
 * Contract for a revision entry that converts to a project revision, a CDE file or a sheet
 * revision.
 */
using UnityEngine;

public interface IRevisionItem
{
    ralveto.db.ProjectRev TryGetCorrespondingEvvirelRevision();
    ICdeFile TryCreateCdeFile();
    SheetAndRev GetSheetRevision();
}
