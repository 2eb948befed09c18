/*
 * Maps an SQLite row keyed by cad_file_path to an opaque data blob.
 */
using SQLite;

namespace ralveto.db
{
    public class SwitchbackLinkLocal
    {
        [Column("cad_file_path")]
        [PrimaryKey]
        public string CadFilePath { get; set; }

        [Column("data")]
        public byte[] SwitchbackLinkLocalRecord { get; set; }
    }
}
