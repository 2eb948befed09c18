/*
 * Wraps a Procore file as a multi-operation item keyed by a nullable long id. It forwards the file
 * to the loader, the offline-state changer and the Procore link helper.
 */
using amazon.lib;
using static amazon.lib.Procore;
using cde.util;
using static Markers2;
using System;

namespace cde.multioperations
{
    /// <summary>
    /// The id type is Nullable&lt;long&gt;, so equality compares nullable values and two null ids
    /// count as equal.
    /// </summary>
    public class ProcoreFileMultiOperationItem : BaseMultiOperationItem<Nullable<long>>
    {
        private File file;

        /// <summary>
        /// Always constructed as a file, with its name taken directly from the Procore file.
        /// </summary>
        public ProcoreFileMultiOperationItem(File file, CDEItemFlags flags, string fileExtensionNoDot) : base(file.id, false, file.name, flags, fileExtensionNoDot)
        {
            this.file = file;
        }

        public override void LoadIn(IMultiOperationFileLoader loader)
        {
            loader.Load(file);
        }

        public override VimCdeLinkData? ToCDELink()
        {
            return ProcoreHelper.CreateMarkerCDELink(file);
        }

        public override void SetAvailableOffline(MAOStateChanger changer, bool isAvailableOffline)
        {
            changer.SetAvailableOffline(file, isAvailableOffline);
        }
    }
}
