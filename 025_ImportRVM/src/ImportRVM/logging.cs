namespace ImportRVM
{
    /// <summary>
    /// Export status lines: the file, what happened to it and the progress reached, in the log.
    /// </summary>
    public static class logging
    {
        public static void Info(string file, string message, float percentage)
        {
            amazon.lib.Log.Write("{0}: {1} ({2})", file, message, percentage);
        }
    }
}
