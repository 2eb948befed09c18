/*
 * Builds the revision timeline for one sheet. LoadOnce publishes the sheet's Evvirel revisions at
 * once as placeholders. A background task then visits the revisions in the same sorted order,
 * reads the CDE link stored on each revision's document, and hands a CDE-aware revision to
 * SpansManager. SpansManager groups consecutive revisions with the same link into Spans, and each
 * Span loads that CDE file's version history and interleaves it by time with its Evvirel
 * revisions. Later changes are published through OnChanged on the main thread, and GetRevisions
 * yields the spans' rows followed by the placeholders not yet replaced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using ralveto.db;
using static ralveto.Project;
using vim;
using Debug = UnityEngine.Debug;
using Document = ralveto.Project.Document;

namespace RevisionStory
{
    public class SheetRevisionsHolder : IRevisionsHolder
    {
        /// <summary>
        /// Holds the lazy sequence from SpansManager.GetRevisions; it stays null until LoadOnce
        /// reaches a sheet with a revision list.
        /// </summary>
        private IEnumerable<IRevision> revisionsList;

        private CancellationTokenSource loadingCdeRevisionsToken;

        /// <summary>
        /// spansManagerLock serialises AddRevision calls from the loading tasks; revisionsListLock
        /// guards only the swap and read of revisionsList, not its enumeration.
        /// </summary>
        private readonly object spansManagerLock = new object();
        private readonly object revisionsListLock = new object();

        private SpansManager spansManager;

        private readonly EventedProperty<bool> isLoading;

        private Sheet initSheetDoc;

        public event Action<bool> OnChanged;

        private bool LoadCalled;

        public SheetRevisionsHolder(Sheet sheetDoc)
        {
            initSheetDoc = sheetDoc;
            isLoading = new EventedProperty<bool>(false);
        }

        /// <summary>
        /// Returns the stored sequence without walking it, so enumeration happens later on the
        /// caller's side and takes SpansManager's own lock there.
        /// </summary>
        public IEnumerable<IRevision> GetRevisions()
        {
            lock (revisionsListLock)
            {
                return revisionsList;
            }
        }

        public IGetEventedProperty<bool> IsLoading => isLoading;

        /// <summary>
        /// Cancelling the token keeps further TaskBody steps from starting, and awaiting a
        /// cancelled task ends the ConfigRevisions loop; each span's CDE loader is deactivated as
        /// well.
        /// </summary>
        public void Deactivate()
        {
            loadingCdeRevisionsToken?.Cancel();
            spansManager?.Deactivate();
        }

        /// <summary>
        /// Works only once; a repeat call logs an error and returns. With no sheet, nothing is
        /// published and revisionsList stays null.
        /// </summary>
        public void LoadOnce()
        {
            if (LoadCalled)
            {
                Debug.LogError("Exception loadOnce");
                return;
            }

            LoadCalled = true;

            if (initSheetDoc == null)
                return;

            var initRevisions = ((Document)initSheetDoc).Revisions();
            if (initRevisions != null)
            {
                // Sorted with the same comparison that ConfigRevisions uses, so the i-th
                // placeholder matches the i-th revision the background task adds.
                initRevisions.Sort(new Comparison<ProjectRev>(SheetsHelper.RevisionsCompare));

                var initRevisionsCreated = initRevisions.Select(
                    x => new EvvirelSheetRevision(initSheetDoc, x.CreateNN().Value));
                
                initRevisionsCreated.Reverse();
                
                isLoading.Value = initRevisionsCreated.Any();

                // The manager copies the placeholders into an array, which fixes the objects
                // GetRevisions yields until they are replaced.
                spansManager = new SpansManager(initRevisionsCreated);
                // Raised from worker tasks or CDE loaders; the new sequence is stored under the
                // lock, and the loading state and OnChanged are posted through MainThreadActions
                // to run on the main thread.
                spansManager.OnChanged += finished =>
                {
                    lock (revisionsListLock)
                    {
                        revisionsList = spansManager.GetRevisions();
                        MainThreadActions.Add(() =>
                        {
                            isLoading.Value = finished;
                            OnChanged?.Invoke(finished);
                        });
                    }
                };
                
                lock (revisionsListLock)
                {
                    revisionsList = spansManager.GetRevisions();
                }

                loadingCdeRevisionsToken = new CancellationTokenSource();

                // Starts the loading loop on the thread pool with the sheet as state; the returned
                // task is not awaited.
                Task.Factory.StartNew<Task>(ConfigRevisions, initSheetDoc, loadingCdeRevisionsToken.Token);

                // Raised synchronously, so listeners see the placeholders at once, before any CDE
                // data arrives.
                OnChanged?.Invoke(false);
            }
        }

        /// <summary>
        /// Walks the re-read, re-sorted revisions one at a time and awaits each TaskBody before
        /// starting the next, so revisions reach SpansManager in sorted order. Revisions that fail
        /// CreateNN are skipped, and the final index is flagged as last so the last span is closed.
        /// </summary>
        private async Task ConfigRevisions(object sheetDocObject)
        {
            var sheetDoc = sheetDocObject as Sheet;

            var projRevisions = ((Document)sheetDoc).Revisions();
            projRevisions.Sort(new Comparison<ProjectRev>(SheetsHelper.RevisionsCompare));
            
            for (var i = 0; i < projRevisions.Count; i++)
            {
                var projectRev = projRevisions[i].CreateNN();

                if (!projectRev.HasValue) continue;

                var taskParam = new TaskParam(sheetDoc, projectRev.Value, i == projRevisions.Count - 1);

                await Task.Factory.StartNew(TaskBody, taskParam, loadingCdeRevisionsToken.Token);
            }
        }

        /// <summary>
        /// Loads the document as of the given revision, reads its CDE link and builds an Evvirel
        /// revision whose revision number comes from that revision's document.
        /// </summary>
        private void TaskBody(object taskParameterObject)
		{
			var taskParameter = taskParameterObject as TaskParam;
			var sheetDoc = taskParameter.sheetDoc;
			var projectRev = taskParameter.projectRev;
			var last = taskParameter.last;
			
			var revisionDoc = ((Document) sheetDoc).SelectRevision(projectRev.nn) as Sheet;
			var cdeLink = SheetsHelper.GetCdeLink(revisionDoc);
			var evvirelRevision = new EvvirelSheetRevision(sheetDoc, projectRev, CdeHelper.GetCdeType(cdeLink), revisionDoc);

			lock (spansManagerLock)
			{
				spansManager.AddRevision(cdeLink, evvirelRevision, last);
			}
		}

        /// <summary>
        /// Groups revisions, in arrival order, into spans of consecutive revisions that share a CDE
        /// link, and merges the spans' rows with the placeholders not yet replaced. E.g. links L1,
        /// L1, L2, L1 give three spans: two revisions under L1, one under L2, then one under L1
        /// again, because only the current span's link is compared.
        /// </summary>
        private class SpansManager
        {
            public event Action<bool> OnChanged;

            private readonly object lockSpansObject = new object();

            private List<Span> spans = new List<Span>();

            private int finishedLoadingSpans;

            private readonly IRevision[] initialRevisions;
            /// <summary>
            /// Count of revisions added so far; GetRevisions skips that many placeholders.
            /// </summary>
            private int initIndex;

            public SpansManager(IEnumerable<IRevision> initialRevisions)
            {
                this.initialRevisions = initialRevisions.ToArray();
            }

            /// <summary>
            /// The first call opens the first span, and a link that differs from the current span's
            /// closes that span and opens a new one. Only the first call raises OnChanged here;
            /// later additions appear with the next span-finished notification. The last flag
            /// closes the current span.
            /// </summary>
            public void AddRevision(CDELink cdeLink, EvvirelSheetRevision evvirelRevision, bool last)
            {
                lock (lockSpansObject)
                {
                    var currentSpan = (spans.Any()) ? (Span)spans.Last() : null;

                    var hadInit = false;
                    if (!spans.Any())
                    {
                        hadInit = true;
                        currentSpan = CreateNewSpan(cdeLink, true);
                        currentSpan.LoadOnce();
                    }

                    if (!CdeLinksEqual(currentSpan.CdeLink, cdeLink))
                    {
                        currentSpan.FinishedFillingEvvirelRevisions();


                        currentSpan = CreateNewSpan(cdeLink, false);
                        currentSpan.LoadOnce();
                    }

                    currentSpan.AddEvvirelRevision(evvirelRevision);
                    initIndex++;
                    
                    if (hadInit)
                        OnChanged?.Invoke(IsFinished());
                    
                    if (last)
                        currentSpan.FinishedFillingEvvirelRevisions();
                }
            }

            private Span CreateNewSpan(CDELink cdeLink, bool first)
            {
                var s = new Span(cdeLink, first);
                s.Finished += HandleSpanFinished;

                spans.Add(s);

                return s;
            }

            private void HandleSpanFinished()
            {
                finishedLoadingSpans++;
                OnChanged?.Invoke(IsFinished());
            }

            /// <summary>
            /// Finished when every span has reported done and every placeholder has been replaced
            /// by an added revision.
            /// </summary>
            private bool IsFinished()
            {
                return (finishedLoadingSpans == spans.Count) && (initIndex >= initialRevisions.Length);
            }

            /// <summary>
            /// An iterator: the lock is taken when enumeration reaches the spans and held while
            /// they are yielded, not when this method is called. E.g. with 5 placeholders and 2
            /// revisions added, the spans' rows come first, then placeholders 2 to 4.
            /// </summary>
            public IEnumerable<IRevision> GetRevisions()
            {
                lock (lockSpansObject)
                {
                    foreach (var s in spans)
                    {
                        var revisions = s.GetRevisionsList();
                        foreach (var r in revisions)
                        {
                            yield return r;
                        }
                    }
                }

                for (var i = initIndex; i < initialRevisions.Length; i++)
                {
                    yield return initialRevisions[i];
                }
            }

            public void Deactivate()
            {
                lock (lockSpansObject)
                {
                    spans.ForEach(x => x.Deactivate());
                }
            }

            private static bool CdeLinksEqual(CDELink a, CDELink b)
            {
                return CDELink.IsEquals(a, b);
            }

            private static bool RowDataEquals(RowView.RowData a, RowView.RowData b)
            {
                return a.guid == b.guid;
            }

            /// <summary>
            /// Inclusive range test that accepts the bounds in either order; e.g. check 10 with
            /// start 20 and end 5 takes the second branch and returns true.
            /// </summary>
            public static bool IsDateTimeBetween(DateTime check, DateTime start, DateTime end)
            {
                if (start < end)
                {
                    return check >= start && check <= end;
                }

                return check <= start && check >= end;
            }
        }

        /// <summary>
        /// Pairs one CDE file's history with a run of Evvirel revisions that share its link.
        /// Finished is raised once both the CDE load and the Evvirel filling are done, whichever
        /// completes second.
        /// </summary>
        private class Span
        {
            public event Action Finished;

            public CDELink CdeLink { get; private set; }

            private IRevisionsHolder cdeRevisionsLoader;

            private List<EvvirelSheetRevision> evvirelRevisions = new List<EvvirelSheetRevision>();
            private List<IRevision> cdeRevisions = new List<IRevision>();

            /// <summary>
            /// endDateTimeUtc is the time of the first revision added and startDateTimeUtc that of
            /// the latest one added.
            /// </summary>
            private DateTime startDateTimeUtc;
            private DateTime endDateTimeUtc;

            /// <summary>
            /// Only the first span lists CDE revisions dated at or after its first Evvirel
            /// revision.
            /// </summary>
            private bool isFirstSpan;

            private bool finishedEvvirelRevisions {get; set;}
            private bool finishedHolderLoading {get; set;}
            
            public bool IsFinished { get; private set; }

            private void FinishedCheck()
            {
                if (finishedHolderLoading && finishedEvvirelRevisions)
                {
                    IsFinished = true;
                    Finished?.Invoke();
                }
            }
            
            public Span(CDELink cdeLink, bool isFirstSpan)
            {
                CdeLink = cdeLink;
                this.isFirstSpan = isFirstSpan;
            }

            /// <summary>
            /// With no link, no CDE type or no loader, the CDE side counts as loaded at once, so
            /// only FinishedFillingEvvirelRevisions gates Finished. Otherwise each loader change
            /// replaces cdeRevisions with the loader's full list.
            /// </summary>
            public void LoadOnce()
            {
                if (CdeLink != null)
                {
                    var cdeType = CdeHelper.GetCdeType(CdeLink);

                    cdeRevisionsLoader = cdeType?.TryCreateRevisionsHolder(CdeLink.FileId);

                    if (cdeRevisionsLoader != null)
                    {
                        cdeRevisionsLoader.OnChanged += finished =>
                        {
                            cdeRevisions.Clear();
                            cdeRevisions.AddRange(cdeRevisionsLoader.GetRevisions());
                            
                            finishedHolderLoading = finished;
                            if(finished)
                                FinishedCheck();
                        };

                        cdeRevisionsLoader.LoadOnce();
                    }
                    else
                    {
                        finishedHolderLoading = true;
                    }

                }
                else
                {
                    finishedHolderLoading = true;
                }
            }

            public void AddEvvirelRevision(EvvirelSheetRevision revision)
            {
                var createdTime = revision.GetData().dateTimeUtc;

                if (!evvirelRevisions.Any())
                {
                    endDateTimeUtc = createdTime;
                }
                
                evvirelRevisions.Add(revision);
                startDateTimeUtc = createdTime;
            }

            /// <summary>
            /// Until the CDE history is loaded and non-empty, only the Evvirel revisions are
            /// yielded. After that, each CDE revision is placed by time and linked to an Evvirel
            /// revision: those at or after the first go to the first (first span only), those
            /// between two neighbours go to the later-listed one, and those before the last go to
            /// the last. E.g. Evvirel 30, 20, 10 and CDE 35, 25, 15, 5 yield 35, 30, 25, 20, 15,
            /// 10, 5, with 35 linked to 30, 25 to 20, and 15 and 5 to 10.
            /// </summary>
            public IEnumerable<IRevision> GetRevisionsList()
            {
                if (!finishedHolderLoading || !cdeRevisions.Any())
                {
                    foreach (var r in evvirelRevisions)
                    {
                        yield return r;
                    }

                    yield break;
                }

                if (isFirstSpan)
                {
                    var cdeRevisionsLocal = cdeRevisions.Where(x => x.GetData().dateTimeUtc >= endDateTimeUtc);
                    var enumeratorCdeRevisionsLocal = cdeRevisionsLocal.GetEnumerator();

                    var sheetRev = default(SheetAndRev);
                    if (evvirelRevisions.Any())
                    {
                        var firstRevision = evvirelRevisions[0].GetEvvirelSheetRevizion();
                        if (firstRevision != null)
                        {
                            sheetRev = new SheetAndRev(firstRevision.GetSheetDocument(), firstRevision.GetProjectRev().nn);
                        }
                    }

                    while (enumeratorCdeRevisionsLocal.MoveNext())
                    {
                        // Linking is a side effect of enumeration and is repeated each time the
                        // sequence is walked.
                        enumeratorCdeRevisionsLocal.Current.SetSheetAndProjRevision(sheetRev);
                        yield return enumeratorCdeRevisionsLocal.Current;
                    }
                }

                for (int i = 0; i < evvirelRevisions.Count - 1; i++)
                {
                    var evvirelA = evvirelRevisions[i];
                    var evvirelB = evvirelRevisions[i + 1];

                    var aEndTime = evvirelA.GetData().dateTimeUtc;
                    var bStartTime = evvirelB.GetData().dateTimeUtc;

                    yield return evvirelA;

                    var sheetRev = default(SheetAndRev);
                    var revizion = evvirelB.GetEvvirelSheetRevizion();
                    if (revizion != null)
                    {
                        sheetRev = new SheetAndRev(revizion.GetSheetDocument(), revizion.GetProjectRev().nn);
                    }

                    var cdeRevisionsLocal =
                        cdeRevisions.Where(x =>
                            SpansManager.IsDateTimeBetween(x.GetData().dateTimeUtc, bStartTime, aEndTime));
                    
                    var enumeratorCdeRevisionsLocal = cdeRevisionsLocal.GetEnumerator();
                    while (enumeratorCdeRevisionsLocal.MoveNext())
                    {
                        enumeratorCdeRevisionsLocal.Current.SetSheetAndProjRevision(sheetRev);
                        yield return enumeratorCdeRevisionsLocal.Current;
                    }
                }

                var lastRevision = evvirelRevisions.Last();


                yield return lastRevision;
                var sheetRevLast = default(SheetAndRev);
                var lastRevisionRevizion = lastRevision.GetEvvirelSheetRevizion();
                if (lastRevisionRevizion != null)
                {
                    sheetRevLast = new SheetAndRev(lastRevisionRevizion.GetSheetDocument(),
                        lastRevisionRevizion.GetProjectRev().nn);
                }

                var bStartTimeLast = lastRevision.GetData().dateTimeUtc;
                var cdeRevisionsLocalLast = cdeRevisions.Where(x => x.GetData().dateTimeUtc < bStartTimeLast);
                var enumeratorCdeRevisionsLocalLast = cdeRevisionsLocalLast.GetEnumerator();
                while (enumeratorCdeRevisionsLocalLast.MoveNext())
                {
                    var r = enumeratorCdeRevisionsLocalLast.Current;
                    r.SetSheetAndProjRevision(sheetRevLast);
                    yield return r;
                }
            }

            /// <summary>
            /// Called when this link's run of revisions ends, either because a different link
            /// arrived or because the last revision was added.
            /// </summary>
            public void FinishedFillingEvvirelRevisions()
            {
                finishedEvvirelRevisions = true;
                FinishedCheck();
            }
            
            public void Deactivate()
            {
                cdeRevisionsLoader?.Deactivate();
            }
        }

        /// <summary>
        /// Bundles the arguments for TaskBody, since StartNew passes a single state object; last
        /// marks the final revision so that its span gets closed.
        /// </summary>
        private class TaskParam
        {
            public Sheet sheetDoc;
            public NN<ProjectRev> projectRev;
            public bool last;

            public TaskParam(Sheet sheetDoc, NN<ProjectRev> projectRev, bool last)
            {
                this.sheetDoc = sheetDoc;
                this.projectRev = projectRev;
                this.last = last;
            }
        }
    }
}
