/*
 * Keeps a temporary folder under the configured working folder. Insert copies a file into that
 * folder and returns the copy's path. Clean deletes the files the folder holds. The folder path is
 * computed on first use and reused afterwards.
 */
using System;
using System.IO;
using ralveto;

namespace vim
{
    public static class CDETmp
    {
        public const string Folder = "cdetmp";
        static string _full_path = null;
        /// <summary>
        /// The path is cached after the first read, so a later change to the configured working
        /// folder is not picked up.
        /// </summary>
        public static string FullPath {  
            get {
                if (_full_path == null )
                    _full_path = Path.Combine(Utils.GlobalConfig.WorkingFolder, CDETmp.Folder);
                return _full_path;
            } 
        }
        public static void Clean()
        {
            // Deletes only top-level files, not subfolders; a failed delete is ignored so the rest
            // are still tried, and a missing folder makes the whole call do nothing.
            try
            {
                DirectoryInfo di = new DirectoryInfo(FullPath);
                var files = di.GetFiles();
                foreach (var fi in files)
                {
                    try { fi.Delete(); }
                    catch { }
                }
            }
            catch { }
        }
        // returns full path of the file in folder or null on not possible/error
        public static string Insert(string from_full_path, string file_name)
        {
            string res = null;
            try
            {
                if (!Directory.Exists(CDETmp.FullPath))
                {
                    Directory.CreateDirectory(CDETmp.FullPath);
                }
                var fn = Path.Combine(CDETmp.FullPath, file_name);

                // An existing file is overwritten only when its length differs from the source.
                if (File.Exists(fn))
                {
                    bool copy = true;
                    FileInfo fi_from = new FileInfo(from_full_path);
                    FileInfo fi_to = new FileInfo(fn);
                    if (fi_from.Length == fi_to.Length)
                    {
                        // file of the same size exist, assume it's
                        // the same. No need to copy.
                        copy = false;
                    }
                    if( copy)
                        File.Copy(from_full_path, fn, true);
                }
                else
                {
                    File.Copy(from_full_path, fn);
                }
                // Any exception, such as a missing source file, is logged and leaves res null.
                res = fn;
            }
            catch(Exception ex)
            {
                amazon.lib.Log.Write(ex.ToString());
            }
            return res;
        }
    }
}
