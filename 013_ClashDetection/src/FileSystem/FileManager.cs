// New in the build: written from its callers (the attachment picker and the movie export's save dialog).
using System.IO;
using UnityEngine;

namespace FileSystem
{
    /// <summary>
    /// The outcome of a file dialog, and the folders that dialogs remember per purpose.
    /// </summary>
    public static class FileManager
    {
        /// <summary>
        /// A file dialog's answer: Ok when the user chose FullPath.
        /// </summary>
        public class Result
        {
            public bool Ok;
            public string FullPath;
        }

        /// <summary>
        /// Remembers (in the player preferences) the folder of path under key.
        /// </summary>
        public static void SetLastPathForKey(string key, string path)
        {
            PlayerPrefs.SetString(key, Path.GetDirectoryName(path));
        }
    }
}
