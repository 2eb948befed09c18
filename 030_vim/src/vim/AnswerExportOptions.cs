// New in the build: written from its caller (BribeRo's export options step).
namespace vim
{
    /// <summary>The export options step's findings: whether the CAD's view or printer changed since the last export.</summary>
    public class AnswerExportOptions
    {
        public bool view_changed { get; set; }
    }
}
