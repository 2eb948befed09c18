/*
 * Common contract for every file or folder item in the main gallery, whatever source it comes
 * from. Most operations take a helper object and let the item call the overload matching its own
 * type, so no type checks are needed. Opening, conversion to tree-trace or multi-operation items,
 * path lookup and multi-selection queries all work this way. Other members expose flags, name,
 * extension, a sheet document, revisions, a thumbnail loader and info-panel data.
 */
using System;
using cde.multioperations;
using cde.treetrace;
using embedded_viewer;
using paramData;
using RevisionStory;
using loader;
using UnityEngine;

namespace cde.maingallery
{
    public interface IMainGalleryItemModel
    {
        util.CDEItemFlags ItemFlags { get; }
        bool IsFolder { get; }

        string Name { get;}
        string FileExtension { get; }
        ralveto.Project.Sheet sheetDoc { get; }

        void SetItemFlagsDirty();
        void OpenIn(MainGalleryParentOpener opener);
        void OpenIn(MainGalleryItemOpener opener, RevisionItemStruct revision, bool openAsDoc = false);
        ElementWithTitle Convert(TreeTraceItemConverter converter);
        BaseMultiOperationItem Convert(MultiOperationItemConverter converter);
        void OpenInInfoPanel(ICdeInfoFassad cdeInfoFassad);
        ICdeFile CreateCdeFile();
        PathSource GetPathSource(IPathSourceProvider provider);
        bool IsMultiSelectable(IMultiOperationSelectionChecker dataProvider);
        bool IsMultiSelected(IMultiOperationSelectionChecker dataProvider);
        bool IsMultiSelectInteractable(IMultiOperationSelectionChecker dataProvider);
        
        bool IsThis(NN<IMainGalleryItemId> id);
        NN<IMainGalleryItemId> GetId();
        IRevisionsHolder GetRevisionHolder();
        /// <summary>
        /// The nullable return means callers must check HasValue before using the id.
        /// </summary>
        CDEId? TryGetCdeId();
        ILoader<string> GetThumbnailLoader();
        PropertyGridDataProviderBase GetInfoDataProvider();
    }
}
