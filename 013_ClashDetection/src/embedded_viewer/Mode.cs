/*
 * Viewer mode contract with visibility, revision panel state, a toolbar connection, activate and
 * close, plus an export module taking a stat action.
 */
using ui6;

namespace embedded_viewer
{
    public interface IMode
    {
        bool IsVisible { get; }
        bool IsRevisionPanelOpened { get; }
        DependentUI.Connection ToolbarConnection { get; }

        void Activate();
        void Close();
    }
    
    public interface IExportModule
    {
        IconButtonConnection conection { get; }
        void SetStat(vim.StatActionType stat);
    }
}
