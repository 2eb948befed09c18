/// <summary>
/// The viewer build's revision number and hash, from the startup settings (Platform sets them);
/// RevisionControl passes them to the cloud client and Updater compares the number with the
/// published one.
/// </summary>
public static class RevisionHolder
{
    public static string revisionN;
    public static string revisionHash;
}
