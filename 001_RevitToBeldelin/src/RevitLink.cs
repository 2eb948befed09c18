/*
 * Supplies the link merger used when merging Revit models. Each model is identified by a name plus
 * a cadModelId. Links take their file name and link number, and the main document takes its
 * document id with no cadModelId.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using amazon.lib;
using vimexp;
using vim;

namespace RevitToBeldelin
{
    public sealed class RevitLinkMergeFactory : ILinkMergerFactory
    {
        public ILinkMerger CreateLinkMerger(CadMergeData data)
        {
            return new RevitLinkMerger(data);
        }
    }

    public sealed class RevitLinkMerger : LinkMergerBase
    {
        public RevitLinkMerger(CadMergeData data)
            : base(data)
        {
        }

        protected override string GetModelName(CadModelMergeData md)
        {
            // The display name joins the two parts as "name : id".
            return $"{md.name} : {md.cadModelId}";
        }

        protected override CadModelMergeData FindMergeDataByTag(CadModelMergeData modelTag)
        {
            // Returns null when there is no MergeData or when no model matches both name and
            // cadModelId.
            return MergeData?.models.Find(mergeData => mergeData.name == modelTag.name && mergeData.cadModelId == modelTag.cadModelId);
        }

        protected override void UpdateLinkImpl(CadModelMergeData modelMergeData, VimedTreeNode link)
        {
            link.cad_model_id = modelMergeData.cadModelId;
        }

        /// <summary>
        /// The link's file name serves as both the name and the only path entry.
        /// </summary>
        public static CadModelMergeData GetLinkInstanceMergeData(Instance linkInst)
        {
            if (linkInst == null)
                throw new ArgumentNullException(nameof(linkInst));

            var linkPath = CommonUtils.GetLinkInstanceFileName(linkInst);
            return new CadModelMergeData
            {
                name = linkPath,
                path = new List<string> { linkPath },
                cadModelId = CommonUtils.GetLinkInstanceNum(linkInst)
            };
        }

        /// <summary>
        /// The main document gets its document id as name and sole path, with cadModelId left null.
        /// </summary>
        public static CadModelMergeData GetMainMergeData(Document doc)
        {
            if (doc == null)
                throw new ArgumentNullException(nameof(doc));

            var path = CommonUtils.GetDocId(doc);

            return new CadModelMergeData
            {
                name = path,
                path = new List<string> { path },
                cadModelId = null
            };
        }
    }
}
