using UnityEngine;

namespace FileSystem
{
    /// <summary>
    /// What a file dialog answered (whether a file was chosen, and its full path), and the last
    /// folder chosen per dialog, kept in PlayerPrefs under the dialog's key.
    /// </summary>
    public static class FileManager
    {
        public class Result
        {
            public bool Ok;
            public string FullPath;
        }

        public static void SetLastPathForKey(string key, string path)
        {
            PlayerPrefs.SetString(key, path);
            PlayerPrefs.Save();
        }
    }
}
