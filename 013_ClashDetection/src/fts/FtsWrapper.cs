/*
 * Keeps a per-project full-text index, stored in a database file under the platform cache, in step
 * with the project's sheets and CDE box files. Create opens the connection. The constructor can
 * hook ProjectManager document events, which lead into removal or into OnDocumentsAddedOrUpdated.
 * Both kinds of record are compared with fingerprint snapshots from the index, split by category,
 * so only new or changed items are re-read and entries that no longer match are removed.
 * ProcessSheetsOnProjectLoadAsync turns off add/update handling while it reconciles.
 * GenerateMetasForSheetsInProject downloads sheet bodies when needed and writes the extracted text
 * as meta files, which later feed the index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using ralveto;
using static ralveto.Project;
using System.IO;
using amazon.lib;
using FTS.Core;

namespace fts
{
    public partial class FtsWrapper : IDisposable
    {
        /// <summary>
        /// Handlers get no arguments and are only told that an event-driven add, update or removal
        /// has finished, not whether the index calls inside it succeeded.
        /// </summary>
        public delegate void FtsUpdatedEvent();

        /// <summary>
        /// Raised at the end of OnDocumentsRemoved and OnDocumentsAddedOrUpdated; the load-time and
        /// CDE reconciliation methods do not raise it.
        /// </summary>
        public event FtsUpdatedEvent FtsUpdated;

        /// <summary>
        /// Subfolder of the platform cache path that holds one index database per project.
        /// </summary>
        private const string CacheFolder = ".cache";

        private readonly Project _project;
        private readonly FtsConnection _fts;

        private bool _isDisposed;
        /// <summary>
        /// True only while ProcessSheetsOnProjectLoadAsync runs; OnDocumentsAddedOrUpdated then
        /// returns at once without raising FtsUpdated, but removal events are still handled.
        /// </summary>
        private bool _ignoreAddedDocumentsEventHandler;

        /// <summary>
        /// The wrapper takes ownership of fts, which Dispose disposes; with subscribeProjectEvents
        /// false the index changes only through the public Process and Generate methods.
        /// </summary>
        public FtsWrapper(Project prj, FtsConnection fts, bool subscribeProjectEvents = true)
		{
			_project = prj;
            _fts = fts;

            if (subscribeProjectEvents)
            {
                aux.Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments += OnDocumentsRemoved;
                aux.Singleton<ProjectManager>.Instance.Prj4_AddedDocuments += OnDocumentsAdded;
                aux.Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments += OnDocumentsUpdated;
            }
        }

        /// <summary>
        /// Uses the project's uuid when it is set; otherwise it uses a hash of the title with seed
        /// 0, written in decimal, so the same title always maps to the same file. Example: uuid
        /// "abc" gives "abc.db".
        /// </summary>
        private static string GetFtsDbFileName(Project prj)
        {
            return (prj.Params.uuid ?? vim.Hash.Long(prj.Title, 0UL).ToString()) + ".db";
        }

        /// <summary>
        /// Any exception while creating the folder or opening the connection is logged and turned
        /// into a null result, so callers must check for null before use.
        /// </summary>
        public static FtsWrapper Create(Project prj, bool subscribeProjectEvents)
        {
            var ftsDbFileName = GetFtsDbFileName(prj);
            var ftsDbPath = Path.Combine(Platform.Instance.CachePath, CacheFolder, ftsDbFileName);

            FtsConnection fts;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ftsDbPath));
                fts = FtsConnectionFactory.Create(ftsDbPath);
            }
            catch (Exception err)
            {
                Log.Write(err.ToString());
                return null;
            }

            return new FtsWrapper(prj, fts, subscribeProjectEvents);
        }
        
        /// <summary>
        /// The _isDisposed guard makes repeat calls return early, so handlers are removed and the
        /// connection is disposed only once.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            aux.Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments -= OnDocumentsRemoved;
            aux.Singleton<ProjectManager>.Instance.Prj4_AddedDocuments -= OnDocumentsAdded;
            aux.Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments -= OnDocumentsUpdated;
            _fts.Dispose();
        }

        /// <summary>
        /// Failures are logged and return an empty list, which looks the same to a caller as a
        /// search with no hits.
        /// </summary>
        public async Task<IEnumerable<string>> GetDocIdsByTextAsync(string text)
        {
            try
            {
                Log.Write("Get sheets by fts");
                return await _fts.GetKeysByContentAsync(text);
            }
            catch (Exception err)
            {
                Log.Write(err.ToString());
                return new List<string>();
            }
        }

        /// <summary>
        /// Documents that are not Sheet instances are rejected before IsSuitableSheet runs.
        /// </summary>
        private static bool DocIsSuitableSheet(IDocument doc)
        {
            return doc is Sheet sheet && IsSuitableSheet(sheet);
        }

        /// <summary>
        /// Matches a sheet that is ready to be indexed: vector, no CDE provider, fts flag set, and
        /// both sheet and meta content present. IsSuitableSheetForIndexing requires the fts flag to
        /// be clear, so no sheet passes both tests.
        /// </summary>
        private static bool IsSuitableSheet(Sheet sheet)
        {
            var body = sheet.body;
            return
                sheet.IsVector() &&
                sheet.CdeProvider == null &&
                body.location.fts &&
                !body.IsEmpty(body.GetIndexBySubtype(ContentSubtype.Sheet)) &&
                !body.IsEmpty(body.GetIndexBySubtype(ContentSubtype.Meta));
        }

        /// <summary>
        /// Picks the sheets that still need a meta generated; GenerateMetasForSheetsInProject uses
        /// it, and unlike IsSuitableSheet it does not look at meta content.
        /// </summary>
        public static bool IsSuitableSheetForIndexing(Sheet sheet)
        {
            var body = sheet.body;
            return
                sheet.IsVector() &&
                sheet.CdeProvider == null &&
                !body.location.fts &&
                !body.IsEmpty(body.GetIndexBySubtype(ContentSubtype.Sheet));
        }

        /// <summary>
        /// UUIDs of every removed document are passed on, sheets or not. A failed removal is only
        /// logged, and FtsUpdated is raised either way.
        /// </summary>
        private async void OnDocumentsRemoved(IReadOnlyCollection<IDocument> docDeletions)
        {
            var docUuids = docDeletions.Select(doc => doc.UUID).ToList();

            try
            {
                Log.Write("Remove sheets from fts cache due to sheets deletion event");
                await _fts.RemoveByKeyAsync(docUuids);
            }
            catch (Exception err)
            {
                Log.Write(err.ToString());
            }

            FtsUpdated?.Invoke();
        }

        private async void OnDocumentsAdded(IReadOnlyCollection<IDocument> docsAdded)
        {
            try
            {
                await OnDocumentsAddedOrUpdated(docsAdded);
            }
            catch (Exception err)
            {
                Log.Write(err.ToString());
            }
        }

        private async void OnDocumentsUpdated(IReadOnlyCollection<DocumentChange> docChanges)
        {
            // Only changes whose Field flags include Body are forwarded; a change that flags only
            // other fields is ignored here.
            var updatedDocs = docChanges.Where(change => (change.fields & DocumentChange.Field.Body) != 0).Select(change => change.doc).ToList();
            try
            {
                await OnDocumentsAddedOrUpdated(updatedDocs);
            }
            catch (Exception err)
            {
                Log.Write(err.ToString());
            }
        }

        /// <summary>
        /// Filters suitable sheets and diffs them against the index's Evvirel entries by uuid plus
        /// meta hash, so unchanged sheets are skipped. Changed sheets get their meta loaded first,
        /// then are added or updated. Entries are removed for sheets that lost suitability or whose
        /// meta file is missing.
        /// </summary>
        private async Task OnDocumentsAddedOrUpdated(IReadOnlyCollection<IDocument> documents)
        {
            if (_ignoreAddedDocumentsEventHandler) return;

            var docsToAddOrUpdateInFts = documents.Where(DocIsSuitableSheet).Select(doc => new SheetFtsDocument(doc)).ToList();

            // One snapshot serves the whole pass; CdeBox entries are filtered out so CDE records
            // never take part in the sheet diff.
            var allFingerprints = await _fts.GetAllFingerprintsAsync(CancellationToken.None);
            var evvirelSheetsFingerprintsInFts = allFingerprints.Where(item => item.Category == (int)DocumentCategory.Evvirel).ToList();
            // Example: index holds (A, hash 5); input sheets A with hash 5 and B with hash 7 give
            // changedFtsDocuments = [B].
            var changedFtsDocuments = docsToAddOrUpdateInFts.Except(evvirelSheetsFingerprintsInFts, ftsDocumentExactComparer).Cast<SheetFtsDocument>().ToList();

            IEnumerable<SheetFtsDocument> evvirelDocsToRemove;
            if (changedFtsDocuments.Any())
            {
                // dirty hack. we need to load meta files to be able to add sheets to fts cache
                var tcs = new TaskCompletionSource<amazon.lib.ResultInfo>();
                // The callback completes tcs, and the await sits inside the using block, so the
                // request object is disposed only after the meta request has reported back.
                using (var revContol = aux.Singleton<RevisionControl>.Instance.RequestSheetsMetaContent(_project, changedFtsDocuments.Select(item => item.Document).ToList(), (res) => tcs.SetResult(res)))
                {
                    await tcs.Task;
                }

                // HasValidMeta is also true when the sheet has no meta path; such sheets are added
                // with the empty content that ReadMetaContent returns.
                var changedFtsDocsWithValidMeta = changedFtsDocuments.Where(item => item.HasValidMeta).ToList();

                foreach (var ftsDocValidMeta in changedFtsDocsWithValidMeta)
                {
                    // Must run before AddOrUpdateAsync because the Content getter throws until
                    // LoadContent has run.
                    ftsDocValidMeta.LoadContent();
                }

                if (changedFtsDocsWithValidMeta.Any())
                {
                    Log.Write("Add/update sheets to fts cache due to sheets update event");
                    try
                    {
                        await _fts.AddOrUpdateAsync(changedFtsDocsWithValidMeta);
                    }
                    catch (Exception err)
                    {
                        Log.Write(err.ToString());
                    }
                }

                // Changed sheets whose meta path points to a missing file are removed from the
                // index instead of being left with outdated text, and each one is logged.
                evvirelDocsToRemove = changedFtsDocuments.Except(changedFtsDocsWithValidMeta).ToList();
                var sb = new StringBuilder();
                foreach (var item in evvirelDocsToRemove)
                    sb.AppendLine($"Absent meta file {item.MetaFileName} for sheet {item.Uuid}");
                Log.Write(sb.ToString());
            }
            else
            {
                evvirelDocsToRemove = Array.Empty<SheetFtsDocument>();
            }

            // A document is dropped from the index if it is no longer a suitable sheet but still
            // has a Evvirel entry. Changed sheets without meta are then appended to that list.
            var docUuidsToRemoveFromFts = documents
                .Select(item => item.UUID)
                .Except(docsToAddOrUpdateInFts.Select(item => item.Uuid))
                .Intersect(evvirelSheetsFingerprintsInFts.Select(item => item.Uuid))
                .Concat(evvirelDocsToRemove.Select(item => item.Uuid))
                .ToList();

            // Example: input {A, B, C} where A is suitable, B is not suitable but has an Evvirel
            // entry, C is not suitable and has none, and nothing lacks meta; only B is removed.
            if (docUuidsToRemoveFromFts.Any())
            {
                Log.Write("Remove sheets from fts cache due to sheets update event");
                try
                {
                    await _fts.RemoveByKeyAsync(docUuidsToRemoveFromFts);
                }
                catch (Exception err)
                {
                    Log.Write(err.ToString());
                }
            }

            // Raised even when the add or remove calls above failed and were only logged.
            FtsUpdated?.Invoke();
        }

        /// <summary>
        /// Shared instance for uuid-only matching, which finds index entries whose item has
        /// disappeared whatever its content.
        /// </summary>
        private static readonly FtsDocumentUuidComparer ftsDocumentUuidComparer = new FtsDocumentUuidComparer();

        private class FtsDocumentUuidComparer : IEqualityComparer<IFtsDocumentFingerprint>
        {
            public bool Equals(IFtsDocumentFingerprint left, IFtsDocumentFingerprint right)
            {
                return left.Uuid == right.Uuid;
            }

            public int GetHashCode(IFtsDocumentFingerprint value)
            {
                return value.Uuid.GetHashCode();
            }
        }

        private static readonly FtsDocumentExactComparer ftsDocumentExactComparer = new FtsDocumentExactComparer();

        /// <summary>
        /// Two records are equal only when both uuid and fingerprint match, so a new meta hash or
        /// sha1 makes the item count as changed and be processed again.
        /// </summary>
        private class FtsDocumentExactComparer : IEqualityComparer<IFtsDocumentFingerprint>
        {
            public bool Equals(IFtsDocumentFingerprint left, IFtsDocumentFingerprint right)
            {
                return left.Fingerprint == right.Fingerprint && left.Uuid == right.Uuid;
            }

            public int GetHashCode(IFtsDocumentFingerprint value)
            {
                // Combines the same two fields that Equals compares, so equal records always get
                // equal hashes.
                return (17 * 31 + value.Fingerprint.GetHashCode()) * 31 + value.Uuid.GetHashCode();
            }
        }


        /// <summary>
        /// Every failure path returns an empty array, never null. A trailing NUL byte is turned
        /// into a space, e.g. bytes 'h','i',0 become 'h','i',' '.
        /// </summary>
        private static byte[] ReadMetaContent(IDocument sheet)
        {
            var uuid = sheet.UUID;
            var metaPath = sheet.Body.FullLocalPath(ContentSubtype.Meta);
            if (metaPath == null)
            {
                Log.Write("No Meta for sheet " + uuid);
                return Array.Empty<byte>();
            }

            if (!File.Exists(metaPath))
            {
                Log.Write("Meta file does not exist");
                return Array.Empty<byte>();
            }

            var content = ReadMetaContent(metaPath);

            if (content == null)
            {
                Log.Write("Error reading Meta content for sheet " + uuid);
                content = Array.Empty<byte>();
            }
            else if (content.Length == 0)
            {
                Log.Write("Empty Meta for sheet " + uuid);
            }

            if (content.Length > 0 && content[content.Length - 1] == '\0')
                content[content.Length - 1] = (byte)' ';

            return content;
        }

        /// <summary>
        /// Null means the read threw, which the caller tells apart from an empty file.
        /// </summary>
        private static byte[] ReadMetaContent(string metaPath)
        {
            try
            {
                byte[] content;
                vim.SheetText.LoadFromFile(metaPath, out content);
                return content;
            }
            catch (System.Exception err)
			{
                Log.Write(err.ToString());
                return null;
            }
        }

        /// <summary>
        /// Reconciles the index with the project on load. Every suitable sheet is re-read and
        /// written with no fingerprint diff, then Evvirel entries without a matching sheet are
        /// removed.
        /// </summary>
        public async Task ProcessSheetsOnProjectLoadAsync(IReadOnlyCollection<Sheet> sheetsInProject)
        {
            // The flag is reset at the end of this method, even when an exception escapes
            // before that point, so add and update events are handled again afterwards.
            _ignoreAddedDocumentsEventHandler = true;
            try
            {

            // IsSuitableSheet is used directly because the input is already typed as Sheet.
            var ftsDocInProject = sheetsInProject.Where(IsSuitableSheet).Select(sheet => new SheetFtsDocument(sheet)).ToList();

            var allFingerprints = await _fts.GetAllFingerprintsAsync(CancellationToken.None);
            var evvirelSheetsFingerprintsInFts = allFingerprints.Where(item => item.Category == (int)DocumentCategory.Evvirel).ToList();

            foreach (var ftsDoc in ftsDocInProject)
            {
                // ReadMetaContent never returns null, so after this loop each Content getter
                // succeeds.
                ftsDoc.LoadContent();
            }

            if (ftsDocInProject.Count > 0)
            {
                // add/replace Evvirel Sheets in fts index table
                Log.Write("Add sheets to fts cache");
                try
                {
                    await _fts.AddOrUpdateAsync(ftsDocInProject);
                }
                catch (Exception err)
                {
                    Log.Write(err.ToString());
                }
            }

            // Comparison is by Uuid only, so every Evvirel entry whose sheet is no longer
            // suitable in the project is removed, whatever its fingerprint.
            var evvirelSheetFilesUuidsToDelete = evvirelSheetsFingerprintsInFts
                .Except(ftsDocInProject, ftsDocumentUuidComparer)
                .Select(ftsDoc => ftsDoc.Uuid)
                .ToList();
            if (evvirelSheetFilesUuidsToDelete.Count > 0)
            {
                Log.Write($"Remove sheets from fts cache");
                try
                {
                    await _fts.RemoveByKeyAsync(evvirelSheetFilesUuidsToDelete);
                }
                catch (Exception err)
                {
                    Log.Write(err.ToString());
                }
            }

            }
            finally
            {
                _ignoreAddedDocumentsEventHandler = false;
            }
        }

        /// <summary>
        /// Syncs the CdeBox category. It first removes entries whose file id is absent from
        /// cdeFiles, then extracts text for files that are new or have a different sha1
        /// fingerprint. Progress ends at 1.0 when the method completes normally.
        /// </summary>
        public async Task ProcessCdeBoxFilesAsync(Project project, IReadOnlyCollection<amazon.lib.Box.File> cdeFiles, IProgress<float> progress)
        {
            var allFingerprints = await _fts.GetAllFingerprintsAsync(CancellationToken.None);
            var cdeSheetsFingerprintsInFts = allFingerprints.Where(item => item.Category == (int)DocumentCategory.CdeBox).ToList();

            var cdeFileDocsInProject = cdeFiles.Select(item => new CdeFtsDocument(project, item)).ToList();

            var cdeFileUuidsToDelete = cdeSheetsFingerprintsInFts
                .Except(cdeFileDocsInProject, ftsDocumentUuidComparer)
                .Select(ftsDoc => ftsDoc.Uuid)
                .ToList();
            if (cdeFileUuidsToDelete.Count > 0)
            {
                Log.Write("Remove cde doc records from fts cache");
                try
                {
                    await _fts.RemoveByKeyAsync(cdeFileUuidsToDelete);
                }
                catch (Exception err)
                {
                    Log.Write(err.ToString());
                }
            }
            
            var cdeFileDocsToUpdateInFts = cdeFileDocsInProject.Except(cdeSheetsFingerprintsInFts, ftsDocumentExactComparer).Cast<CdeFtsDocument>().ToList();
            if (cdeFileDocsToUpdateInFts.Count > 0)
            {
                var tasksFinished = 0;
                // The extra 1 keeps progress below 1 until the index write is done; with 3 files
                // the reports are 1/4, 2/4 and 3/4, then 1.0.
                var totalTasks = cdeFileDocsToUpdateInFts.Count + 1;

                // Hands control back to the caller before text extraction starts.
                await Task.Yield();

                // All extractions run at once; if any throws, WhenAll rethrows and the add and
                // final progress report are skipped.
                await Task.WhenAll(cdeFileDocsToUpdateInFts.Select(async cdeFtsDocument => {
                    var content = await VectorDocumentProcessor.Instance.GetDocumentTextsAsync(cdeFtsDocument.CachedFilePath, -1);

                    cdeFtsDocument.SetContent(content);

                    progress.Report((float)(++tasksFinished) / totalTasks);
                }).ToArray());

                Log.Write("Add cde docs records to fts cache");
                try
                {
                    await _fts.AddOrUpdateAsync(cdeFileDocsToUpdateInFts);
                }
                catch (Exception err)
                {
                    Log.Write(err.ToString());
                }
            }

            progress.Report(1.0f);
        }

        /// <summary>
        /// Turns the callback-based loader into a task that completes with the load result on
        /// success, or with null after logging the reason on any failure event, so it does not
        /// fault through these events.
        /// </summary>
        private Task<loader.FileLoadResult?> DownloadSheet(Sheet sheet)
		{
            var tcs = new TaskCompletionSource<loader.FileLoadResult?>();

            // Every failure handler ends here and logs the sheet name with its external uuid.
            Action<string> fail = (reason) =>
			{
                var name = $"{aux.ProjectHelper.Name(sheet)} ({sheet.external_uuid})";
                Log.Write($"Failed to download sheet {name}: {reason}");
                tcs.SetResult(null);
            };

            var progressAsync = new ralveto.ProgressAsync(null);

            var fileLoader = new loader.EmbeddedDocumentFileLoader<loader.ICdeFileResult>(new loader.SheetDocFileLoader(sheet, progressAsync));
            
            fileLoader.OnSuccess += (loadRes) => tcs.SetResult(loadRes);
            fileLoader.OnOffline += (_, __) => fail(loader.Helper.DownloadFileError_Offline());
            fileLoader.OnBodyNull += () => fail(loader.Helper.SheetError_BodyNull());
            fileLoader.OnNoAccess += (_, __) => fail(loader.Helper.DownloadFileError_NoAccess());
            // A missing login is reported as an unexpected error with an extra reason text.
            fileLoader.OnNoLogin += (_, __) => fail(loader.Helper.DownloadFileError_Unexpected(optionalExtraReason: "Unknown CDE"));
            fileLoader.OnServerError += (_, __) => fail(loader.Helper.DownloadFileError_Server());
            fileLoader.OnUnknownError += (reason) => fail(loader.Helper.DownloadFileError_Unexpected(optionalExtraReason: reason));

            // Called after all handlers are attached, so an outcome raised during Load still
            // reaches tcs.
            fileLoader.Load();

            return tcs.Task;
        }

        /// <summary>
        /// Does nothing on the main revision or when no sheet needs a meta. Otherwise it downloads
        /// missing bodies, extracts text from each sheet page, and records it as the sheet's meta.
        /// </summary>
        public async Task GenerateMetasForSheetsInProject(Project project, IProgress<float> progress)
        {
            if (project.CurrentProjectRevIsMain())
            {
                Log.Write("Creating sheet meta in Main branch is meaningless.");
                return;
            }

            var sheetsToCreateMetaFor = project.GetListSheets().Where(IsSuitableSheetForIndexing).ToList();

            if (sheetsToCreateMetaFor.Count == 0)
                return;

            var downloadedSheets = sheetsToCreateMetaFor.Where(sheet => sheet.Body.IsLocalExist(ContentSubtype.Sheet)).ToList();
            var sheetsToDownload = sheetsToCreateMetaFor.Except(downloadedSheets).ToList();

            // Each download and each meta step weighs 0.5. Example: 4 sheets with 1 to download
            // gives totalWeight 0.5 + 2 = 2.5; after the download the report is 0.5/2.5 = 0.2, and
            // after all metas it is 2.5/2.5 = 1.
            var downloadWeight = sheetsToDownload.Count * 0.5f;
            var downloadsFinished = 0;

            var updateMetaTasksWeight = sheetsToCreateMetaFor.Count * 0.5f;
            var updateMetaTasksFinished = 0;

            var totalWeight = downloadWeight + updateMetaTasksWeight;

            Action updateProgress = () => progress.Report((downloadsFinished * 0.5f + updateMetaTasksFinished * 0.5f) / totalWeight);

            // Returns control to the caller before downloads and extraction begin.
            await Task.Yield();

            var tasks = sheetsToDownload.Select(async sheet => {

                var loadRes = await DownloadSheet(sheet);
                ++downloadsFinished;
                updateProgress();

                // A failed download skips meta creation, so that sheet's meta step never counts,
                // and progress reaches 1 only through the final report.
                if (loadRes != null)
                {
                    await SetMeta(sheet);
                }
            }).ToList();

            tasks.AddRange(downloadedSheets.Select(async sheet => {
                await SetMeta(sheet);
            }));

            await Task.WhenAll(tasks);
            progress.Report(1.0f);
            
            async Task SetMeta(Sheet sheet)
            {
                // Text is extracted for the sheet's own page of its local file.
                var glyph = await VectorDocumentProcessor.Instance.GetDocumentTextsAsync(sheet.LocalPath, sheet.PageNumber);

                if (glyph.Length > 0)
                {
                    // The text goes into a new, uniquely named file in the cache root, and that
                    // path is handed to CreateMeta; empty text creates the meta with a null path
                    // instead.
                    var metaPath = Path.Combine(aux.Singleton<Platform>.Instance.CachePath, Guid.NewGuid().ToString());
                    vim.SheetText.StoreToFile(metaPath, glyph);
                    sheet.CreateMeta(metaPath);
                }
                else
                {
                    sheet.CreateMeta(null);
                }

                ++updateMetaTasksFinished;
                updateProgress();
            }
        }

        /// <summary>
        /// These numbers are stored as each entry's Category in the index and compared when the
        /// diffs are built, so changing them would misclassify existing entries.
        /// </summary>
        private enum DocumentCategory
        {
            Evvirel = 0,
            CdeBox = 1
        }

        /// <summary>
        /// Index record for a sheet: the uuid is the document UUID, the fingerprint is the meta
        /// location hash, and content is read from the meta file once, on demand.
        /// </summary>
        private class SheetFtsDocument : IFtsDocument
        {
            public IDocument Document { get; }

            public string Uuid { get; }

            public long Fingerprint { get; }

            private byte[] _content = null;

            public int Category => (int)DocumentCategory.Evvirel;

            /// <summary>
            /// When the document has no meta path, the pattern match fails and the result is true.
            /// </summary>
            public bool HasValidMeta => Document.Body.FullLocalPath(ContentSubtype.Meta) is string localPath ? File.Exists(localPath) : true;

            public string MetaFileName => Path.GetFileName(Document.Body.FullLocalPath(ContentSubtype.Meta));

            public SheetFtsDocument(IDocument sheet)
			{
                Document = sheet;
                Uuid = Document.UUID;
                Fingerprint = (long)Document.GetLocation(ContentSubtype.Meta).hash;
            }

            public void LoadContent()
            {
                // Content already read is kept; later calls do not read the file again.
                if (_content != null) return;

                _content = ReadMetaContent(Document);
            }

            /// <summary>
            /// Throws InvalidOperationException until LoadContent has run.
            /// </summary>
            public byte[] Content => _content ?? throw new InvalidOperationException();
        }

        private partial class CdeFtsDocument : IFtsDocument
        {
            private readonly amazon.lib.Box.File _file;

            public string Uuid => _file.id;

            public long Fingerprint { get; }

            public byte[] Content { get; private set; }

            public int Category => (int)DocumentCategory.CdeBox;

            public string CachedFilePath { get; }

            public CdeFtsDocument(Project project, amazon.lib.Box.File file)
            {
                _file = file;
                var cdeCache = project.cdesCache;
                // The cached path depends on both the file id and its version id.
                CachedFilePath = amazon.lib.Box.GetCachedFilePath(cdeCache, _file.id, _file.file_version.id);
                Fingerprint = HashFromSha1(_file.sha1);
            }

            public void SetContent(byte[] content)
            {
                Content = content;
            }

            private unsafe struct Sha1Bytes
            {
                /// <summary>
                /// 20 bytes is the length of a SHA-1 digest.
                /// </summary>
                public fixed byte value[20];
            }

            internal static byte HexDigitValue(char c)
            {
                // Characters below ':' ('0'-'9') subtract 48 and others subtract 87; '7' (55)
                // gives 7 and 'c' (99) gives 12.
                return (byte)(c - ((c < ':') ? 48 : 87));
            }
        }
    }
}
