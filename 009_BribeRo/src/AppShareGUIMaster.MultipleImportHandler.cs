/*
 * Declares the stage names and result shapes for a multi-file import flow nested in
 * AppShareGUIMaster, along with a helper that turns a modal yes/no question into an integer
 * callback.
 */
using System.Collections.Generic;
using vim;
using vim.ViewerRpc;
using static DorviLin.AppViewerMirrorClient;
using amazon.lib;
using vim.Rpc;
using ralveto.db;
using Point = System.Windows.Point;
using static DorviLin.RPC.ProgressAsync;
using static ralveto.Utils;
using ralveto;
using System.Drawing;
using System.Windows.Controls;
using System.Windows;
using DorviLin;
using System.Linq.Expressions;
using System.Web;
using System.Windows.Documents;
using BribeRo.Positioning;
using static DorviLin.AppType;
using Newtonsoft.Json;

namespace BribeRo {
    public partial class AppShareGUIMaster : AppMasterClient, IDirectImportSupporter, IAsyncImportSupporter {

        internal partial class MultipleImportHandler : ExportBase {

            /// <summary>
            /// Three-way outcome of a check step: step back, go on to the next stage, or abandon
            /// the flow.
            /// </summary>
            private enum CheckRes { Back, Continue, Cancel }

            /// <summary>
            /// Stages of the multi-file import, from the lock check through export and
            /// post-processing; End is the terminal stage.
            /// </summary>
            private enum State { CheckLock, UpdateProject, SelectScene, SelectExportModelPositioning, ProcessNewFile, MergeScenes, SelectRegularOrNight, ExportOptions, Export, PostProcess, End }

            private struct exportAccessRights {
                public bool enable3d;
                public bool enable2d;
                public bool enableView;
            }

            private struct ResultSelectScene {
                public ResultStatus Status;
                public List<Windows.ImportFileMappingItem> MappedCads;
            }

            /// <summary>
            /// Pairs the result of a pre-export check with the user's choice about unsaved changes
            /// (a three-way CheckRes) and whether parameters should be saved.
            /// </summary>
            private struct ResultCheckBeforeExport {
                public App.ResultExt resExt;
                public CheckRes saveChanges;
                public bool saveParams;
            }

            private struct ResultExportOptions {
                public ResultStatus Status;
            }

            private struct ResultExportProcess {
                public App.ResultExt resExt;
                public vim.ExportParams exportParams;
            }

            private struct ResultMergeScenes {
                public ResultStatus Status;
            }

            /// <summary>
            /// Callback for the export-options step; nextStep is nullable so a third, undecided
            /// outcome can be told apart from yes and no.
            /// </summary>
            private delegate void OnRequestExportOptionsFinished(bool? nextStep, bool renew);

            /// <summary>
            /// Asks a yes/no question over the markers window; answers 1 for yes, 0 for no.
            /// </summary>
            private void showQuestionDialog(string text, System.Action<int> answer)
            {
                // MessageBox.Show is modal and returns only once the user answers, so the callback
                // runs synchronously, before this method returns.
                var result = System.Windows.MessageBox.Show(App.THIS.markersWindow, text, App.THIS.markersWindow.Title,
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                // Any result other than Yes is reported as 0.
                answer(result == System.Windows.MessageBoxResult.Yes ? 1 : 0);
            }
        }
    }
}
