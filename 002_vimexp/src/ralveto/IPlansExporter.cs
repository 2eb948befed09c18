/*
 * Read-only view of plan export settings: viewpoint and sheet imports, a sheet category name, an
 * image options file path, a sheet extension and an IsSheetBindingOnly switch.
 */
namespace ralveto 
{
    using vim;

    public interface IPlansExporter
    {
        vim.SViewPoints Viewpoints
        {
            get;
        }

        vim.SViewPoints5Import Viewpoints5
        {
            get;
        }

        vim.SSheetsImport Sheets 
        {
            get;
        }

        string SheetCategoryName
        {
            get;
        }

        string ImageOptionsFilePath
        {
            get;
        }

        string SheetExt
        {
            get;
        }

        bool IsSheetBindingOnly
        {
            get;
        }
    }
}
