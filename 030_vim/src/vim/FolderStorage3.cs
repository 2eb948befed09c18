// New in the build: a converted scene part on disk, written from its callers (the viewer's CadPart, ExportToIFC's
// reader, the share GUI): the scene definition file and the blobs beside it, named by Scene3Def.blobs[i].path.
using System.IO;

namespace vim
{
    public class FolderStorage3 : ralveto.Storage
    {
        public string folderPath { get; private set; }
        public Scene3Def scene3Def { get; private set; }

        public static FolderStorage3 Open(string sceneDefinitionPath)
        {
            using (var stream = File.OpenRead(sceneDefinitionPath))
                return new FolderStorage3 { folderPath = Path.GetDirectoryName(sceneDefinitionPath), scene3Def = Scene3Def.Deserialize(stream) };
        }

        public string EntryFullFileName(string entry) => Path.Combine(folderPath, entry);

        public Stream OpenEntry(string entry) => File.OpenRead(EntryFullFileName(entry));
    }
}
