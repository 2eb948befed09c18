/*
 * Extends EntityExport for imports; ExportDocAttributes attaches the source document's file name
 * and full path as attributes of one stored item.
 */
using System.IO;
using ralveto.db;
using vimexp;

namespace ImportFBX
{
    public class ImportEntityExport : EntityExport
    {
        public ImportEntityExport(EntityStorage storage) : base(storage)
        {
        }

        public static ImportEntityExport Create(EntityStorage storage)
        {
            return new ImportEntityExport(storage);
        }

        internal void ExportDocAttributes(int item_id, string docPathName)
        {
            var fileName = Path.GetFileName(docPathName);

            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, fileName);
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, docPathName);
        }
    }
}
