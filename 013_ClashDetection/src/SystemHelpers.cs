using System;
using System.IO;

/// <summary>
/// The program's command line, and whether a file can be written where it is or would be.
/// </summary>
public static class SystemHelpers
{
    public static string[] CommandLineArgs => Environment.GetCommandLineArgs();

    /// An existing file must open for writing; a new one must be creatable (it is removed again).
    public static bool IsFileWritable(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                using (File.Open(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) { }
                return true;
            }
            using (File.Create(path)) { }
            File.Delete(path);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
