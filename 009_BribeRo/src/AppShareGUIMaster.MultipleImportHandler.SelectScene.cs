/*
 * Decides which project scene each file of a multi-file import goes into, and creates a scene when
 * needed. Each file is first mapped either to a placeholder meaning "new scene" or to an editable
 * existing scene that matches it. The user sees a linking window only when there is a real choice
 * to make. Creating a scene also stores its id and local import record in MoveImportToViewerArgs,
 * which is shared state.
 */
using amazon.lib;
using DorviLin;
using BribeRo.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ralveto;
using ralveto.db;
using vim;
using Path = System.IO.Path;
using Rpc = vim.Rpc;


namespace BribeRo
{

    public partial class AppShareGUIMaster: AppMasterClient, vim.Rpc.IDirectImportSupporter, vim.ViewerRpc.IAsyncImportSupporter
    {
        internal partial class MultipleImportHandler : ExportBase
        {
            public PositioningType? SelectedPositioningType { get; set; }
            public string SelectedPositioningName { get; set; }
            private IEnumerator<ImportFileMappingItem> FilesIterator { get; set; }
            /// <summary>
            /// Null when no iterator is set or the iterator has no current item.
            /// </summary>
            public string CurrentFilePath => FilesIterator?.Current?.FilePath;

            internal MultipleImportHandler(AppShareGUIMaster THIS, List<string> filesToImport, ProjectReference projectReference) : base(THIS, null)
            {
                // Each path becomes a model that has only its Path filled in.
                FilesToImport = filesToImport.Select(path => new Rpc.Model { Path = path }).ToList();
                ProjectReference = projectReference;
                DirectImport = false;
            }

            public bool DirectImport { get; set; }
            public MultipleImportHandler(AppShareGUIMaster THIS, List<Rpc.Model> filesToImport, ralveto.Project project) : base(THIS, null)
            {          
                // Models that arrive together with a project count as direct imports, so
                // SelectSceneAsync never shows the linking dialog for them.
                DirectImport = true;
                FilesToImport = filesToImport;
                Project = project;
                ProjectReference = project.GetProjectReference();
            }

            async Task<ResultSelectScene> SelectSceneAsync(CancellationToken cancellationToken, List<vim.Rpc.Model> filesToImport)
            {
                var linkingWindow = new MultiImportSceneLinkingWindow();
                // A MappedCad with a null Cad stands for creating a new scene, and PrepareMapping
                // uses it as every file's default target.
                var newCad = new MappedCad(null);
                var project = Project;
                var projectRev = project.GetRevision(ProjectBranchType.main, project.currentProjectRev.number);
                // Only scenes that the user may edit or create 2D content in are offered as
                // targets.
                var cadList = project.Prj5_GetCadsImportOnly(projectRev)
                    .Where(c => project.IsEnableEdit(c) || project.IsEnableCreate2d(c))
                    .Select(c => new MappedCad(c))
                    .ToList();
                
                var importMapping = PrepareMapping(filesToImport, newCad, cadList);

                // The placeholder is inserted after mapping, so the name scan never matches it,
                // yet it still comes first in the window's list of choices.
                cadList.Insert(0, newCad);
                // The dialog is skipped when nothing can be chosen. For example, with no editable
                // existing scenes cadList holds only newCad (Count 1).
                if (DirectImport || cadList.Count == 1 
                    || importMapping.All(item => item.MappedCad == newCad 
                        && item.AvailableCads.Count() == 1))
                {
                    return new ResultSelectScene{Status = vim.Rpc.ResultStatus.Ok, MappedCads = importMapping};
                }

                // hide topmost before showing a dialog window
                if (App.THIS.markersWindow.Topmost && ralveto.Utils.Debug.Topmost)
                {
                    App.THIS.markersWindow.Topmost = false;
                    linkingWindow.Topmost = true;
                }
                // The markers window stays hidden while the dialog is open and is shown again
                // whatever the result, and any topmost flag is handed back to it afterwards.
                App.THIS.markersWindow.Hide();
                var results = await linkingWindow.ShowWindow(cadList, importMapping, cancellationToken);
                
                App.THIS.markersWindow.Show();
                if (linkingWindow.Topmost && ralveto.Utils.Debug.Topmost)
                {
                    linkingWindow.Topmost = false;
                    App.THIS.markersWindow.Topmost = true;
                }
                // A null result from the window means the user cancelled, so no mapping is
                // returned.
                if (results == null)
                {
                    return new ResultSelectScene{Status = vim.Rpc.ResultStatus.Cancel};
                }
                amazon.lib.Statistic.Add(vim.StatActionType.scene_in_file_count, 0f, null);

                return new ResultSelectScene{Status = vim.Rpc.ResultStatus.Ok, MappedCads = results};
            }

            private static List<ImportFileMappingItem> PrepareMapping(List<Rpc.Model> modelsToImport, MappedCad newCad, List<MappedCad> cadList)
            {
                var importMapping = modelsToImport.Select(model =>
                {
                    var mappedCad = newCad;
                    foreach (var item in cadList)
                    {
                        // Skips the placeholder entry, which has no Cad to compare against.
                        if (item.Cad == null) continue;
                        // check if previously imported
                        if (item.Cad.IsLocalImported(model.Path) ||
                        String.CompareOrdinal(item.Cad.GetModelName(), Path.GetFileName(model.Path)) == 0)
                        {
                            // The first match wins, so a file maps to the earliest scene that
                            // imported its path or has an exactly equal, case-sensitive model
                            // name. For example, a path ending in Pump.ifc matches a scene whose
                            // model name is Pump.ifc.
                            mappedCad = item;
                            break;
                        }
                    }
                    var mapping = new ImportFileMappingItem(model)
                    {
                        MappedCad = mappedCad
                    };
                    return mapping;
                }).ToList();
                // Fills each item's AvailableCads, which SelectSceneAsync checks when deciding
                // whether to skip the dialog.
                MultiImportSceneLinkingWindow.UpdateAvailableCads(importMapping, cadList);
                return importMapping;
            }

            private ralveto.Project.Cad createCadScene(DorviLin.AppType cad_app_type, string cad_id, string cad_file_path, string model_name)
            {
                var fileName = Path.GetFileName(cad_file_path);
                // Both the scene's file list and its name use only the file-name part of each
                // path.
                var cad = Project.Prj4_AddCad(new List<string> { fileName }, Path.GetFileName(model_name));
                if (cad == null)
                    return null;

                var importLocal = cad.importLocalCreate((int)HostAppId(cad_app_type), cad_id, cad_file_path, model_name);
                // Records the new scene id and its import record on the shared
                // MoveImportToViewerArgs, overwriting whatever an earlier call stored there.
                MoveImportToViewerArgs.imported_cad_id = cad.id;
                MoveImportToViewerArgs.import_local = importLocal;
                return cad;
            }

            private ResultInfo TryCreateCadScene(DorviLin.AppType cad_app_type, string cad_id, string cad_file_path, string model_name, out ralveto.Project.Cad cad)
            {
                cad = createCadScene(cad_app_type, cad_id, cad_file_path, model_name);
                if (cad != null)
                    return ResultInfo.Ok;

                // On failure the caller gets a fixed error result with a message, and cad stays
                // null.
                return new ResultInfo(unchecked((amazon.lib.Result)(-29)), "Can't create cad scene", null);
            }
        }
    }
}
