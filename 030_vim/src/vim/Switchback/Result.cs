// New in the build: written from its callers (PlainResponse answers of the CAD plug-ins' switchback handlers; 013).
namespace vim.Switchback
{
    /// <summary>
    /// How a CAD host carried out a switchback request; 0 is success.
    /// </summary>
    public enum Result
    {
        Success = 0,
        Fail = 1,
        NotAllowedPerspectiveView = 2,
        NotFullyCompleted = 3,
        // the Revit plug-in's names
        Ok = Success,
        Error = Fail,
        PerspectiveViewNotSupported = NotAllowedPerspectiveView,
        Cancelled = 4,
    }
}
