using loader;

namespace embedded_viewer
{
    /// <summary>
    /// An image success handler that is also told the loaded CDE file's version
    /// (CdeImageSuccessHandler; the attachment viewer's LoadCde takes it).
    /// </summary>
    public interface IVersionImgHandler : IImageSuccessHandler, IVersionTarget
    {
    }
}
