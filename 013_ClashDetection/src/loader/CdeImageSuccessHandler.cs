/*
 * Wraps a plain image success handler so it can serve as a versioned image handler.
 */
using embedded_viewer;

namespace loader
{
    public class CdeImageSuccessHandler : VersionSuccessHandlerWrapper<IImageSuccessHandler>, IVersionImgHandler
    {
        public CdeImageSuccessHandler(IImageSuccessHandler simpleHandler) : base(simpleHandler)
        {
        }
    }
}
