// New in the build: written from its callers (ralveto.db.Import and the working-folder Import table).
namespace ralveto.db
{
    /// <summary>
    /// Kind of a row of the working-folder Import table (stored as an int).
    /// </summary>
    public enum ImportRecordType
    {
        Import,
        ExportPublish,
    }
}
