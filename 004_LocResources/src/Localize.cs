// New in the build: written from its caller (009 AppShareGUIMaster.ExportLink.cs, `_st._1("Open in")`).
namespace LocResources
{
    /// <summary>Looks a text up in the resources by itself as the key; the text itself where there is none.</summary>
    public static class Localize
    {
        public static string _1(string text)
        {
            return Resources.ResourceManager.GetString(text) ?? text;
        }
    }
}
