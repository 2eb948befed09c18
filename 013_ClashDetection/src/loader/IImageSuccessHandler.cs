namespace loader
{
    /// <summary>
    /// A success handler for a loaded image file (ImageSuccessHandler, or the attachment viewer's
    /// caller); the image kind of IFileSuccessHandler.
    /// </summary>
    public interface IImageSuccessHandler : IFileSuccessHandler
    {
    }
}
