/*
 * Keeps a lazily created singleton that owns one FtsWrapper for the open project. On a project
 * change it disposes the old wrapper, then creates a new one and processes the project's sheets.
 * On unload it disposes the wrapper. It also counts sheets eligible for indexing, runs indexing of
 * all sheets behind the progress screen, and indexes cached Box files with a temporary wrapper.
 * SimpleProgress holds the last reported value, scaled, for polling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using aux;
using amazon.lib;
using fts;
using Evvirel;
using ui.screens;
using ralveto;

namespace fts
{
    public class SimpleProgress : IProgress<float>
    {
        /// <summary>
        /// Scales each report. For example, with coeff 0.5, Report(0.8) sets Value to 0.4.
        /// </summary>
        private readonly float _coeff;
        public float Value { get; private set; }

        public SimpleProgress(float coeff)
        {
            _coeff = coeff;
        }
        
        public void Report(float value)
        {
            Value = value * _coeff;
        }
    }

    public class FtsManager
    {
        private static FtsManager _instance;
        public FtsWrapper FtsWrapper { get; private set; }
        /// <summary>
        /// The first access creates the instance, and its constructor subscribes to the project
        /// events. Nothing is tracked before that access.
        /// </summary>
        public static FtsManager Instance => _instance ?? (_instance = new FtsManager());

        private FtsManager()
        {
            LoadedProject.OnProjectWasChanged += OnProjectChanged;
            LoadedProject.OnProjectWillUnloaded += OnProjectClose;
        }

        /// <summary>
        /// Close runs first, so the previous wrapper is disposed even when no new project is
        /// opened. Exceptions from the initial sheet processing are logged and not rethrown.
        /// </summary>
        private async void OnProjectChanged(Project prevProject, Project openedProject)
        {
            Close();
            if (openedProject == null)
                return;

            FtsWrapper = FtsWrapper.Create(openedProject, true);
            var sheets = openedProject.GetListSheets();
            try
            {
                await FtsWrapper.ProcessSheetsOnProjectLoadAsync(sheets);
            }
            catch (Exception err)
            {
                Log.Write(err.ToString());
            }
        }

        private void OnProjectClose(Project _1, bool _2)
        {
            Close();
        }

        private void Close()
        {
            FtsWrapper?.Dispose();
            FtsWrapper = null;
        }

        /// <summary>
        /// Counts the sheets that FtsWrapper.IsSuitableSheetForIndexing accepts. A null project
        /// gives 0.
        /// </summary>
        public static int GetCountOfSheetsWithoutFts(Project project)
        {
            if (project == null)
                return 0;

            var sheets = project.GetListSheets();
            return sheets.Count(FtsWrapper.IsSuitableSheetForIndexing);
        }

        public void GenerateFtsDataForAllEvvirelSheets(Project project, int sheetsToIndexCount, Action onCompliteCallback)
        {
            if (project == null) throw new ArgumentNullException(nameof(project));

            // Document actions are paused here and woken by the completion callback passed to
            // ProgressScreen.Run below.
            project.DocumentActionsSleep();

            ProgressScreen.OperationName = string.Format(UserText.IndexingSheetsOperationProgress, sheetsToIndexCount);
            ProgressScreen.Information = null;
            ProgressScreen.Run(Run(), null, 
                new Action<@async.IEnumerableProcess>(_ => project.DocumentActionsWakeup(false)), false);

            // Starts the indexing task on the first step of the iteration, then yields the latest
            // progress on each step until the task completes.
            IEnumerable<float> Run()
            {
                var progress = new SimpleProgress(1f);
                var generateTask = FtsWrapper.GenerateMetasForSheetsInProject(project, progress);

                while (!generateTask.IsCompleted)
                {
                    yield return progress.Value;
                }

                // Invoked once the task is completed, whether it finished normally or faulted.
                onCompliteCallback?.Invoke();
            }
        }

        /// <summary>
        /// Uses its own wrapper, created with false instead of the shared one, and disposes it
        /// after the Box files are processed.
        /// </summary>
        public async Task GenerateFtsDataForCachedBoxSheets(Project project, IProgress<float> maoFtsUpdateProgress)
        {
            if (project == null)
                throw new ArgumentNullException(nameof(project));

            var boxSupportedFiles = Box.GetCachedMaoFilesSuitableForFts(project);
            var ftsWrapper = FtsWrapper.Create(project, false);
            await ftsWrapper.ProcessCdeBoxFilesAsync(project, boxSupportedFiles, maoFtsUpdateProgress);
            ftsWrapper.Dispose();
        }
    }
}
