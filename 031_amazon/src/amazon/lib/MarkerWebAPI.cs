/*
 * Turns marker, comment, tag, preset, search-set, appearance-set, favorite-attribute and
 * link-preset operation objects into Web.RequestTry calls, parses the JSON replies back into the
 * operation's out_ fields, and passes the operation to the caller's callback, with replies posted
 * through vim.MainThreadActions.Add. Each *OperationExec method first checks connectivity.
 * Read-style codes need only MarkerWebOperationEnabled. Write codes also need
 * MarkerOperationEnabled, which adds the local enable flag and a ready NetworkBaseClient. Those
 * connectivity refusals call the callback directly on the caller's thread. Paged reads request
 * page 0, take the page count from it, request the remaining pages at once, merge them under a
 * lock, and report partial batches until the last reply arrives. Marker edits that touch the
 * procore field go through procoreList so that only one runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using vim;
using ralveto;
using LitJson;
using amazon.lib.Notifier;

namespace amazon.lib {
    /// <summary>
    /// The class keeps only two pieces of its own state, the local enable flag and the procore
    /// queue. All other per-call state lives in closures built inside each method, so concurrent
    /// operations on different op objects share nothing here. The operation entry points check
    /// connectivity, then build an alternating name/value parameter list for Web.RequestTry or a
    /// download/upload helper, and pass a reply handler that fills the operation.
    /// </summary>
    public class MarkerWebAPI : vim.MarkerAPI.Web {
        /// <summary>
        /// Shape of one entry of the rfiManagersProcore reply as deserialized by JsonConvert in
        /// RequestProcoreManagers. Public fields are matched to JSON keys by name, and the nullable
        /// id stays null when the key is missing.
        /// </summary>
        public class RfiManager {
            public long? id;
            public string login;
            public string name;
        }
        /// <summary>
        /// Shape of one entry of the rfiListProcore reply, deserialized by JsonConvert in
        /// RequestProcoreRfiList. The nullable id and manager and the reference-typed lists and
        /// strings stay null when the reply omits their keys.
        /// </summary>
        public class Rfi {
            public long? id;
            public List<string> issueUuids;
            public List<string> attachmentUploadUuids;
            public string subject;
            public string question;
            public long? manager;
            public string number;
        }
        /// <summary>
        /// Deserialized from the getRfiPrmissionsProcore reply. The flags default to false, so any
        /// key the reply omits reads as not permitted.
        /// </summary>
        public class RfiPermissions {
            public bool add_response = false;
            public bool create_draft = false;
            public bool create_open = false;
        }

        /// <summary>
        /// Pairs a queued procore operation with the callback to run when it finishes. procoreList
        /// stores these in arrival order, and the pair is read back as a copy because this is a
        /// struct.
        /// </summary>
        struct ProcoreItem {
            public vim.SMarkerOperation op;
            public Action<vim.SMarkerOperation> answer;
        }

        /// <summary>
        /// Local switch set through MarkerOperationEnable. It only affects MarkerOperationEnabled,
        /// so reads and forced operations gated by MarkerWebOperationEnabled still go out while it
        /// is false.
        /// </summary>
        private bool markerOperationEnable = true;
        /// <summary>
        /// FIFO of procore operations. The head is the operation in flight, and it is removed only
        /// after that operation completes, so a count above one right after insertion means another
        /// item is already running. Every access to the list is made under lock (procoreList),
        /// because additions, reads of the head and removals happen in different callbacks.
        /// </summary>
        private LinkedList<ProcoreItem> procoreList = new LinkedList<ProcoreItem>();

        /// <summary>
        /// Only changes the flag. Requests already sent and queued procore items are not affected.
        /// </summary>
        public override void MarkerOperationEnable(bool enable) {
            markerOperationEnable = enable;
        }

        /// <summary>
        /// Full gate for write operations: the flag, the last known connection state of Web, and a
        /// NetworkBaseClient instance that exists and reports IsReady must all hold. The null check
        /// on Instance comes before IsReady, so a missing client yields false instead of throwing.
        /// </summary>
        public override bool MarkerOperationEnabled() {
            return markerOperationEnable && Web.LastConnected && NetworkBaseClient.Instance != null && NetworkBaseClient.Instance.IsReady;
        }

        /// <summary>
        /// Lighter gate used for reads, forced operations and the Request_* queries. Only
        /// Web.LastConnected is consulted, and both the local flag and NetworkBaseClient are
        /// ignored.
        /// </summary>
        public override bool MarkerWebOperationEnabled() {
            return Web.LastConnected;
        }

        /// <summary>
        /// Downloads marker changes since op.synchronized. Page 0 is requested first, and its reply
        /// gives the page count and the new sync stamp. Pages 1..n-1 are then requested all at
        /// once. Replies are merged into out_markers under a lock. Each reply that is not the last
        /// hands the markers gathered so far to the caller as a separate step operation, so answer
        /// can run several times with sync_complete false before one final call with sync_complete
        /// true.
        /// </summary>
        private void doGetChanges(CancellationToken cancellationToken, vim.SMarkerOperation op, Action<vim.SMarkerOperation> answer) {
            List<vim.SMarker> out_markers = null;
            // Kept exactly as received, possibly null or empty, so a failed sync can restore it
            // and the next attempt starts from the same point.
            string prev_synchronized = op.synchronized;
            string synchronized = op.synchronized;
            op.sync_complete = false;
            // An empty stamp falls back to the fixed baseline string, as does one that
            // DateTime.Parse rejects with the invariant culture. The baseline asks the server for
            // everything. A stamp that parses is sent exactly as the caller gave it, not
            // reformatted.
            if (String.IsNullOrEmpty(synchronized))
                synchronized = "2000-01-01 00:00:00";
            else
                try {
                    // The parsed value is discarded; the call only validates the text. Input that
                    // is not a date in the invariant format, e.g. "yesterday", throws and is
                    // replaced by the baseline below.
                    var dt = DateTime.Parse(synchronized, DateTimeFormatInfo.InvariantInfo);
                } catch {
                    synchronized = "2000-01-01 00:00:00";
                }
            // sync_full is true whenever the stamp to be sent equals the baseline. That happens
            // when the stamp was replaced and also when the caller passed exactly that value.
            // Example: a null stamp gives true, while any other valid stamp gives false.
            op.sync_full = String.Equals(synchronized, "2000-01-01 00:00:00");
            // Replaced by the "synchronized" value from page 0's reply. It is written back to op
            // only if the whole sync succeeds.
            string new_synchronized = synchronized;

            // all_pages is 0 until page 0 answers. complete_pages counts replies of any outcome,
            // and the two are compared to spot the last reply.
            int all_pages = 0;
            int complete_pages = 0;
            // First failure wins: once result is not Ok, later errors do not overwrite it, and it
            // decides whether the stamp advances.
            ResultInfo result = ResultInfo.Ok;

            // Lock object shared by all page replies of this call, because pages requested
            // together may have their replies processed concurrently.
            object access = new object();
            // complete=true sends the original op once: answer is set to null before posting, so
            // any later call reaching here finds ans null and delivers nothing. complete=false
            // copies the identifying fields into a fresh SMarkerOperation that carries only the
            // markers gathered since the previous delivery.
            Action<bool> doAnswer = (bool complete) =>
            {
                Action<vim.SMarkerOperation> ans = answer;
                if (complete)
                {
                    answer = null;
                    if (ans != null)
                    {
                        // The final op receives only the markers not already handed out in step
                        // operations; earlier ones went with the steps.
                        op.out_markers = out_markers;
                        op.sync_complete = true;
                        // On success the stamp advances to the server's value. On any failure it
                        // reverts to prev_synchronized, so changes are not skipped on the next
                        // attempt.
                        if (result.IsOk)
                            op.synchronized = new_synchronized;
                        else
                            op.synchronized = prev_synchronized;
                        op.result = new vim.SMarkerOperation.Result(result);
                        vim.MainThreadActions.Add(
                            () =>
                            {
                                ans(op);
                            }
                        );
                    }
                }
                else if (ans != null)
                {
                    // Step operations carry the old op.synchronized rather than new_synchronized;
                    // only the final op advances the stamp.
                    var step_op = new vim.SMarkerOperation
                    {
                        code = op.code,
                        src = op.src,
                        projectReference = op.projectReference,
                        sync_full = op.sync_full,
                        synchronized = op.synchronized,
                        out_markers = out_markers,
                        sync_complete = false
                    };
                    // Resetting here keeps each marker in exactly one delivery; the next page that
                    // has data starts a new list.
                    out_markers = null;
                    step_op.result = new vim.SMarkerOperation.Result(result);
                    vim.MainThreadActions.Add(
                        () =>
                        {
                            ans(step_op);
                        }
                    );
                }
            };

            // Declared as null first so the callback built in request can refer to response before
            // it is assigned below; the closure reads the variable when a reply arrives, by which
            // time it is set.
            Action<int, ResultInfo, JsonData, bool> response = null;
            // page is captured separately for each call, so each reply is routed back to response
            // with the page number it was requested for.
            Action<int> request = (int page) =>
            {
                Web.RequestTry(
                    Web.Methods.markerList,
                        (ResultInfo resInfo, JsonData jdata, bool CompletedSynchronously) =>
                        {
                            response(page, resInfo, jdata, CompletedSynchronously);
                        },
                    Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                    "synchronized", synchronized,
                    "page", page.ToString());
            };
            // Handles one page reply. Everything runs inside the access lock, so counters,
            // out_markers and result are updated by one reply at a time.
            response = (int page, ResultInfo resInfo, JsonData jdata, bool CompletedSynchronously) =>
            {
                lock (access)
                {
                    JsonData jds;
                    // Counted before any early return, so error replies also move toward the
                    // all_pages total.
                    complete_pages++;

                    // Cancellation is only noticed when a reply arrives. A successful reply after
                    // cancellation becomes CanceledOperation and is handled as a failure; requests
                    // already sent are not stopped.
                    if (resInfo.IsOk && cancellationToken.IsCancellationRequested)
                        resInfo = new ResultInfo(Result.CanceledOperation);

                    // Any failed page ends the whole sync at once. The first error becomes result,
                    // and the final answer goes out with whatever markers are still in
                    // out_markers.
                    if (resInfo.res != Result.Ok)
                    {
                        if (result.IsOk)
                            result = resInfo;
                        doAnswer(true);
                        return;
                    }

                    // A missing or empty "data" array adds nothing, but the reply still counts as
                    // a completed page.
                    if (jdata.TryGetValue("data", out jds))
                        if (jds.IsArray && jds.Count > 0)
                            try {
                                var ret = vim.SMarker.ListFromJson(jds);
                                // The first non-empty page supplies the list object, and later
                                // pages append to it until a step delivery resets it.
                                if (out_markers == null)
                                    out_markers = ret;
                                else
                                    foreach (var m in ret)
                                        out_markers.Add(m);
                            } catch(Exception e) {
                                // A parse failure records ParseError unless an earlier error
                                // exists. It ends the sync only when it is page 0 or the last
                                // expected reply; otherwise processing falls through to the
                                // page-count logic below.
                                Log.Write(e.ToString());
                                if (result.IsOk)
                                    result = new ResultInfo(Result.ParseError, null, e);
                                // On page 0 all_pages is still 0, so the page test is what lets
                                // page 0 end the sync here.
                                if (page == 0 || complete_pages == all_pages) {
                                    doAnswer(true);
                                    return;
                                }
                            }

                    // Page 0 carries the paging metadata. Example: with "pages" 3, this reply
                    // requests pages 1 and 2 and returns without delivering, so page 0's markers
                    // stay in out_markers. If page 2 answers next, complete_pages is 2 of 3, and a
                    // step goes out with the markers of pages 0 and 2. When page 1 arrives last,
                    // complete_pages reaches 3, and the final op goes out with page 1's markers.
                    if (page == 0) {
                        // A reply without "pages" is treated as a single page.
                        if (!jdata.TryGetValue("pages", out all_pages))
                            all_pages = 1;
                        String str;
                        // The new stamp comes only from page 0; a missing key keeps the stamp that
                        // was sent.
                        if (jdata.TryGetValue("synchronized", out str))
                            new_synchronized = str;
                        if (all_pages > 1) {
                            // The extra requests go out while the lock is held, so a reply handled
                            // on another thread waits until this handler returns.
                            for (int p = 1; p < all_pages; p++)
                                request(p);
                            return;
                        }
                    }

                    // With a single page, all_pages is set to 1 by this same reply, so
                    // complete_pages 1 meets it and the sync ends here.
                    if (complete_pages >= all_pages) {
                        doAnswer(true);
                        return;
                    }
                    // Not the last reply: hand over what has been gathered so far as a step.
                    doAnswer(false);
                }
            };
            // Starts the chain. Everything else happens in reply callbacks, so this method returns
            // before any data arrives.
            request(0);
        }

        /// <summary>
        /// Fetches comments of op.in_marker starting at op.from_last_order_comments. Pages are
        /// requested one after another, not concurrently: each successful reply requests the next
        /// page until the count read from page 0 is reached. Comments from all pages are appended
        /// to op.out_comments. answer is posted once: after the last page, on the first error, or
        /// on a parse failure.
        /// </summary>
        private void doGetComments(CancellationToken cancellationToken, vim.SMarkerOperation op, Action<vim.SMarkerOperation> answer) {
            // pages stays 0 if page 0 lacks "pages". In that case the first reply already
            // satisfies ++page >= pages, and the call ends after one page.
            int pages = 0;
            // Shared by request and response: response increments it before calling request, so
            // the next request sends the new page number.
            int page = 0;
            Action<ResultInfo, JsonData, bool> response = null;
            // Reads page and the offset through the closure at call time; the offset is the same
            // for every page, and only page changes.
            Action request = () => {
                Web.RequestTry(
                    Web.Methods.markerCommentList,
                        response,
                    Web.MARKER_ID_TAG, op.in_marker.guid,
                    "project_id", op.projectReference.BucketName,
                    "offset", op.from_last_order_comments.ToString(),
                    "page", page.ToString());
            };

            response = (ResultInfo resInfo, JsonData jdata, bool CompletedSynchronously) => {
                // As in doGetChanges, cancellation is checked only on successful replies, and it
                // turns the reply into a failure.
                if (resInfo.IsOk && cancellationToken.IsCancellationRequested)
                    resInfo = new ResultInfo(Result.CanceledOperation);

                // An error ends the chain without requesting further pages; comments already
                // appended stay in op.out_comments.
                if (resInfo.res != Result.Ok) {
                    if (answer != null) {
                        op.result = new vim.SMarkerOperation.Result(resInfo);
                        vim.MainThreadActions.Add(
                            () =>
                            {
                                answer(op);
                            }
                        );
                    }
                    return;
                }

                // The page count is read only from the first reply; later replies are trusted to
                // belong to the same listing.
                if (page == 0)
                    jdata.TryGetValue("pages", out pages);

                JsonData jds;
                if (jdata.TryGetValue("data", out jds))
                    if (jds.IsArray && jds.Count > 0)
                        try
                        {
                            var ret = vim.SMarker.CommentsFromJson(jds);
                            if (op.out_comments == null)
                                op.out_comments = ret;
                            else
                                foreach (var m in ret)
                                    op.out_comments.Add(m);
                        } catch (Exception e) {
                            // A parse failure is reported with the exception message and stops
                            // paging; comments from earlier pages remain on op.
                            Log.Write(e.ToString());
                            if (answer != null) {
                                op.result = new vim.SMarkerOperation.Result(new ResultInfo(Result.ParseError, e.Message));
                                vim.MainThreadActions.Add(
                                    () =>
                                    {
                                        answer(op);
                                    }
                                );
                            }
                            return;
                        }
                // Example: "pages" 3 on page 0 gives replies for pages 0, 1 and 2. After the
                // third, page becomes 3 and the final answer is posted.
                if (++page >= pages) {
                    if (answer != null)
                        vim.MainThreadActions.Add(
                            () =>
                            {
                                answer(op);
                            }
                        );
                } else
                    request();
            };
            request();
        }

        /// <summary>
        /// Called once the head procore operation has its outcome. The removal of the head and the
        /// start of the next item are scheduled through MainThreadActions.Add with 1.0 as the first
        /// argument. Until that action runs, the finished head stays in the list, so new items see
        /// a count above one and wait.
        /// </summary>
        private void procoreOpExecEned() {
            vim.MainThreadActions.Add(1.0, () => {
                lock (procoreList) {
                    // The finished item is always the head, because procoreOpExec() only ever runs
                    // the head.
                    procoreList.RemoveFirst();
                    // Returning inside the lock leaves the queue empty, so the next
                    // procoreOpExec(op, answer) finds a count of 1 and starts at once.
                    if (procoreList.Count == 0)
                        return;
                    //executing next procore operation in list
                }
                // Called outside the lock; procoreOpExec takes the lock again only to read the new
                // head.
                procoreOpExec();
            });
        }

        /// <summary>
        /// Runs the operation at the head of procoreList. If the marker's procore value is not
        /// null, a markerDetachProcore request is sent. Otherwise nothing is sent, and the callback
        /// gets op with the Ok result that MarkerOperationExec set before queuing. Both paths call
        /// procoreOpExecEned before answering, so the queue moves on whatever the outcome.
        /// </summary>
        private void procoreOpExec() {
            ProcoreItem item = new ProcoreItem();
            lock (procoreList) {
                // ProcoreItem is a struct, so this copies the pair out of the node; the node
                // itself stays in the list as the in-flight marker.
                item = procoreList.First.Value;
            }

            vim.SMarkerOperation op = item.op;
            var answer = item.answer;

            //Procore operation with procore?.UID not empty it is detach procore operation
            if (op.in_marker.procore != null)
                Web.RequestTry(
                    Web.Methods.markerDetachProcore,
                    (ResultInfo resInfo, JsonData data, bool unused) => { //CompletedSynchronously

                        // The queue advance is scheduled before the callback is posted and does
                        // not depend on resInfo, so a failed detach still lets the next item run.
                        procoreOpExecEned();

                        if (answer != null)
                        {
                            op.result = new vim.SMarkerOperation.Result(resInfo);
                            vim.MainThreadActions.Add(
                                () =>
                                {
                                    answer(op);
                                }
                            );
                        }
                    },
                    Web.PROJECT_ID_TAG, op.projectReference.BucketName, 
                    Web.MARKER_ID_TAG, op.in_marker.guid); 
            else {
                // No request is sent on this path; op.result still holds the Ok value assigned in
                // MarkerOperationExec.
                procoreOpExecEned();
                if (answer != null)
                    vim.MainThreadActions.Add(
                        () =>
                        {
                            answer(op);
                        }
                    );
            }
        }

        /// <summary>
        /// Entry from MarkerOperationExec for Change operations whose uploading_fields include the
        /// procore bit. The operation is appended to the queue. It runs now if it is the only item;
        /// otherwise it waits until the earlier items finish.
        /// </summary>
        private void procoreOpExec(vim.SMarkerOperation op, Action<vim.SMarkerOperation> answer) {
            //serializing procore operations (on server side)
            var item = new ProcoreItem {
                        op = op,
                        answer = answer
                        };
            lock (procoreList) {
                procoreList.AddLast(item);
                // Adding and checking the count happen inside one lock, so two callers cannot both
                // see themselves as first and start together.
                if (procoreList.Count > 1)
                    return;
            }
            // Only the caller that found the list empty starts execution; later items are started
            // one by one from procoreOpExecEned.
            procoreOpExec(); //executing first procore operation in list
        }

        /// <summary>
        /// Executes one marker operation according to op.code. Simple codes send one request whose
        /// reply goes through the shared doAnswer below. GetChanges and GetComments go to their
        /// paging helpers, procore changes go through the queue, and FileUpload sends a file to a
        /// presigned URL. Exceptions thrown while a request is being prepared are caught at the end
        /// and reported through answer on the main thread.
        /// </summary>
        public override void MarkerOperationExec(CancellationToken cancellationToken, vim.SMarkerOperation op, bool force, Action<vim.SMarkerOperation> answer)
        {
            // force, or one of the read codes GetComments, GetChanges and Get, needs only a
            // connection. Every other code also needs the local flag and a ready
            // NetworkBaseClient. Example: Add with the flag off is refused with BadNetwork unless
            // force is true.
            if ((force || op.code == vim.SMarkerOperation.Code.GetComments || op.code == vim.SMarkerOperation.Code.GetChanges || op.code == vim.SMarkerOperation.Code.Get) 
                ? !MarkerWebOperationEnabled() : !MarkerOperationEnabled()) {

                // This refusal calls answer directly on the caller's thread, unlike server
                // replies, which are posted to the main thread.
                if (answer != null) {
                    op.result = new vim.SMarkerOperation.Result(new ResultInfo(Result.BadNetwork));
                    answer(op);
                }
                return;
            }
            // Preset to Ok so that paths answering without a server reply report success, such as
            // the procore queue when there is nothing to detach.
            op.result = new vim.SMarkerOperation.Result(ResultInfo.Ok);
            // Shared reply handler for single-request codes. Data is parsed only when the result
            // is Ok and data is present. An exception while parsing replaces resInfo through
            // RevisionControl.ProcessAsyncExceptionInfo. op.result is then set from the final
            // resInfo, and answer is posted to the main thread.
            Action<ResultInfo, JsonData, bool> doAnswer = (ResultInfo resInfo, JsonData data, bool CompletedSynchronously) => {
                if (resInfo.res == Result.Ok && data != null)
                    try {
                        switch(op.code)
                        {
                            case vim.SMarkerOperation.Code.Add:
                                // The reply holds the stored marker, parsed into out_marker;
                                // in_marker is left as it was sent.
                                op.out_marker = SMarker.FromJson(data);
                            break;
                            
                            case vim.SMarkerOperation.Code.Change:
                                op.out_marker = SMarker.FromJson(data);
                                // The version parsed from the reply is overwritten with the local
                                // in_marker version, so after an edit the caller keeps its own
                                // version value.
                                if (op.in_marker != null)
                                    op.out_marker.version = op.in_marker.version;
                            break;

                            case vim.SMarkerOperation.Code.AddComments:
                                //now server answered array of result objects
                                //[{"result":…, "message":…, "data":{ <marker object> }}, … ]
                                if (data.IsArray && op.in_comments != null)
                                {
                                    // size follows the comments sent and leng the elements
                                    // received. They can differ, so slots are matched by GUID
                                    // rather than by position.
                                    int size = op.in_comments.Count;
                                    int leng = data.Count;
                                    op.out_comments = new List<SMarker.Comment>(size);
                                    op.results = new List<SMarkerOperation.Result>(size);
                                    // Each slot starts as ParseError. If no element fails, a
                                    // comment the reply never echoes is reported as ParseError.
                                    for (int i = 0; i < size; i++)
                                        op.results.Add(new SMarkerOperation.Result(new ResultInfo(Result.ParseError)));
                                    // Example: comments A, B and C are sent, and the reply is
                                    // [{result Ok, data B}, {result Http409, data C}]. Element 1
                                    // sets slot B to Ok and adds B to out_comments. Element 2
                                    // fails, so slots A and C, being not Ok, get its info. Its
                                    // data then matches C, which stays Http409 and goes to
                                    // out_empty_diffs. Final: A Http409, B Ok, C Http409.
                                    for (int i = 0; i < leng; i++)
                                    {
                                        var element = data[i];
                                        int res;
                                        // An element without a readable "result" is skipped
                                        // entirely, including any data it carries.
                                        if (element.TryGetValue("result", out res)) //must be value
                                        {
                                            // Web.convertResult maps the numeric server code to a
                                            // Result value, and the optional "message" travels
                                            // with it in the ResultInfo.
                                            var r = Web.convertResult(res);
                                            string str;
                                            element.TryGetValue("message", out str);
                                            var rinfo = new ResultInfo(r, str);
                                            // A failing element is taken as a failure of the whole
                                            // batch, and its result is copied to every slot not yet
                                            // confirmed saved. An element that does echo data
                                            // overrides only the matching slot below.
                                            if (r != Result.Ok)
                                                for (int j = 0; j < size; j++)
                                                    if (!op.results[j].ResInfo.IsOk)
                                                        op.results[j] = new SMarkerOperation.Result(rinfo);

                                            JsonData jmarker;
                                            if (element.TryGetValue("data", out jmarker))
                                            {
                                                // Only the first sent comment with a matching GUID
                                                // is updated. An echoed comment that matches none of
                                                // those sent is dropped.
                                                var m = SMarker.CommentFromJson(jmarker);
                                                for (int j = 0; j < size; j++)
                                                    if (op.in_comments[j].GUID == m.GUID) {
                                                        op.results[j] = new vim.SMarkerOperation.Result(rinfo);
                                                        // Saved comments go to out_comments, and Http409
                                                        // ones go to out_empty_diffs, which is created on
                                                        // first use. Other failures only mark the slot.
                                                        if (rinfo.IsOk)
                                                            op.out_comments.Add(m);
                                                        else if (rinfo.res == Result.Http409)
                                                        {
                                                            if (op.out_empty_diffs == null)
                                                                op.out_empty_diffs = new List<SMarker.Comment>();
                                                            op.out_empty_diffs.Add(m);
                                                        }
                                                        break;
                                                    }
                                            }
                                        }
                                    }
                                }
                            break;

                            case vim.SMarkerOperation.Code.Delete:
                                //пока без анализа ответа, просто смотрим Result
                            break;

                            case vim.SMarkerOperation.Code.Get:
                                //пока без анализа ответа, просто смотрим Result
                                break;

                            case vim.SMarkerOperation.Code.Readed:
                                //пока без анализа ответа, просто смотрим Result
                            break;

                            case vim.SMarkerOperation.Code.ReadedComments:
                                //пока без анализа ответа, просто смотрим Result
                                break;

                            case vim.SMarkerOperation.Code.GetChanges:
                                //out_markers обрабатывается в doGetChanges
                                break;

                            case vim.SMarkerOperation.Code.GetComments:
                                //out_comments обрабатывается в doGetComments
                                break;

                            case vim.SMarkerOperation.Code.AddTags:
                                //пока без анализа ответа, просто смотрим Result
                                break;

                            case vim.SMarkerOperation.Code.EditTags:
                                //пока без анализа ответа, просто смотрим Result
                                break;

                            case vim.SMarkerOperation.Code.DelTags:
                                //пока без анализа ответа, просто смотрим Result
                                break;
                        }
                    } catch (Exception e) {
                        // Converting the exception into a ResultInfo means answer still runs once,
                        // with out fields possibly partly filled.
                        resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                    }
                if (answer != null)
                {
                    op.result = new vim.SMarkerOperation.Result(resInfo);
                    vim.MainThreadActions.Add(
                        () =>
                        {
                            answer(op);
                        }
                    );
                }
            };

            // Builds and sends the request for op.code. Exceptions thrown while building
            // parameters are caught at the bottom, for example a null in_marker or an empty tags
            // list for EditTags.
            try {
                List<Web.MultipartFormDataItem> mpfds = null;
                switch(op.code) {
                    // The snapshot is attached as a multipart "preview" part only when it has an
                    // original data path. Otherwise mpfds stays null, and the request carries no
                    // files.
                    case vim.SMarkerOperation.Code.Add: //.Add issue
                        if (op.in_marker.snapshot != null && !String.IsNullOrEmpty(op.in_marker.snapshot.data_path_original))
                        {
                            mpfds = new List<Web.MultipartFormDataItem>();
                            var mfd = new Web.MultipartFormDataItem {
                                name = "preview",
                                filename = op.in_marker.snapshot.filename,
                                content_type = op.in_marker.snapshot.data_mime_type,
                                content_file_path = op.in_marker.snapshot.data_path_original
                            };
                            mpfds.Add(mfd);
                        }
                        // Parameters form an alternating name/value list. Example: a marker with
                        // id 0 and no rclash gives project_id, bucket, uuid, guid, id, "0",
                        // version, its version, fields, JSON. oldIssueAuthor is added only for a
                        // nonzero id with a non-empty author, and clashTestUuid only when rclash
                        // is set.
                        var req_add_params = new List<string>();
                        req_add_params.Add("project_id");
                        req_add_params.Add(op.projectReference.BucketName);
                        req_add_params.Add("uuid");
                        req_add_params.Add(op.in_marker.guid);
                        req_add_params.Add("id");
                        req_add_params.Add(op.in_marker.id.ToString());
                        if (op.in_marker.id != 0 && !String.IsNullOrEmpty(op.in_marker.author)) {
                            req_add_params.Add("oldIssueAuthor");
                            req_add_params.Add(op.in_marker.author);
                        }
                        if (op.in_marker.rclash != null) {
                            req_add_params.Add("clashTestUuid");
                            req_add_params.Add(op.in_marker.rclash.testGUID.ToString());
                        }
                        req_add_params.Add("version");
                        req_add_params.Add(op.in_marker.version.ToString());
                        req_add_params.Add("fields");
                        // The second flag to SMarker.ToJson is true here and false in the Change
                        // case; the remaining arguments match.
                        req_add_params.Add(SMarker.ToJson(op.in_marker, true, op.isOnline, false, false));
                        Web.RequestTry(
                                Web.Methods.markerAdd,
                                mpfds,
                                doAnswer,
                                req_add_params.ToArray()
                            );
                    break;

                    case vim.SMarkerOperation.Code.Change: //.Edit
                        
                        // A change that includes the procore field is routed to the serialized
                        // queue and sends nothing else in this call, snapshot and other fields
                        // included.
                        if ((op.uploading_fields & (ulong)vim.Marker.Field.Procore) != 0) {
                            procoreOpExec(op, answer);
                            break;
                        }

                        if (op.in_marker.snapshot != null && !String.IsNullOrEmpty(op.in_marker.snapshot.data_path_original))
                        {
                            mpfds = new List<Web.MultipartFormDataItem>();
                            var mfd = new Web.MultipartFormDataItem {
                                name = "preview",
                                filename = op.in_marker.snapshot.filename,
                                content_type = op.in_marker.snapshot.data_mime_type,
                                content_file_path = op.in_marker.snapshot.data_path_original
                            };
                            mpfds.Add(mfd);
                        }
                        // markerSync sends the marker JSON plus two flags; any value of clash_sync
                        // or rclash_sync other than false is sent as "1".
                        Web.RequestTry(
                                Web.Methods.markerSync,
                                mpfds,
                                doAnswer,
                                Web.MARKER_ID_TAG, op.in_marker.guid,
                                "project_id", op.projectReference.BucketName,
                                "fields", SMarker.ToJson(op.in_marker, false, op.isOnline, false, false),
                                "clashSync", op.clash_sync != false ? "1" : "0",
                                "rClashSync", op.rclash_sync != false? "1" : "0"
                            );
                    break;

                    case vim.SMarkerOperation.Code.Get:
                        Web.RequestTry(
                                Web.Methods.markerGet,
                                doAnswer,
                                Web.MARKER_ID_TAG, op.in_marker.guid,
                                "project_id", op.projectReference.BucketName
                            );
                    break;

                    case vim.SMarkerOperation.Code.Delete:
                        Web.RequestTry(
                                Web.Methods.markerDelete,
                                doAnswer,
                                Web.MARKER_ID_TAG, op.in_marker.guid,
                                "project_id", op.projectReference.BucketName
                            );
                    break;

                    case vim.SMarkerOperation.Code.AddComments:
                        {
                            // Scans first so that mpfds stays null when no comment carries a file,
                            // letting the request go without multipart parts.
                            bool hasfile = false;
                            foreach (var c in op.in_comments)
                                if (c.type == vim.SMarker.Comment.CommentType.Markups ||
                                    c.type == vim.SMarker.Comment.CommentType.Attachment)
                                {
                                    hasfile = true;
                                    break;
                                }
                            if (hasfile)
                            {
                                mpfds = new List<Web.MultipartFormDataItem>();
                                foreach (var c in op.in_comments)
                                    if (c.type == vim.SMarker.Comment.CommentType.Markups ||
                                        c.type == vim.SMarker.Comment.CommentType.Attachment) {
                                        // Only Markups and Attachment comments get a file part,
                                        // named "file_" plus that comment's guid, so each part is
                                        // distinguishable within one batch.
                                        var mfd = new Web.MultipartFormDataItem {
                                            name = "file_" + c.guid,
                                            filename = c.filename,
                                            content_type = c.mime_type,
                                            content_file_path = c.data_path_original
                                        };
                                        mpfds.Add(mfd);
                                    }
                            }
                            // All comments go in one request as a JSON array; per-comment outcomes
                            // come back through the AddComments branch of doAnswer.
                            Web.RequestTry(
                                Web.Methods.markerCommentAdd,
                                mpfds,
                                doAnswer,
                                "project_id", op.projectReference.BucketName,
                                "issue_uuid", op.in_marker.guid,
                                "comments", SMarker.ToJson(op.in_comments, op.isOnline, false, false)
                            );
                        }
                    break;

                    case vim.SMarkerOperation.Code.Readed:
                        Web.RequestTry(
                                Web.Methods.markerRead,
                                doAnswer,
                                Web.MARKER_ID_TAG, op.in_marker.guid,
                                "project_id", op.projectReference.BucketName
                            );
                    break;

                    case vim.SMarkerOperation.Code.ReadedComments:
                        // comments_readed is sent as a plain decimal string under "count".
                        Web.RequestTry(
                                Web.Methods.markerReadComments,
                                doAnswer,
                                Web.MARKER_ID_TAG, op.in_marker.guid,
                                "project_id", op.projectReference.BucketName,
                                "count", op.comments_readed.ToString()
                            );
                    break;

                    case vim.SMarkerOperation.Code.GetChanges:
                        // The paging helpers own reply handling and the callback; doAnswer is not
                        // used for these codes.
                        doGetChanges(cancellationToken, op, answer);
                        break;

                    case vim.SMarkerOperation.Code.GetComments:
                        doGetComments(cancellationToken, op, answer);
                        break;

                    case vim.SMarkerOperation.Code.AddTags:
                        Web.RequestTry(
                                Web.Methods.projectAddMarkerTags,
                                doAnswer,
                                Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                                "tags", JsonMapper.ToJson(op.tags)
                            );
                    break;

                    case vim.SMarkerOperation.Code.EditTags:
                        // Only the first entry of tags is renamed. An empty list throws here, and
                        // the catch below reports it.
                        Web.RequestTry(
                                Web.Methods.projectEditMarkerTags,
                                doAnswer,
                                Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                                "old", op.tags[0],
                                "new", op.new_tag
                            );
                    break;

                    case vim.SMarkerOperation.Code.DelTags:
                        {
                            // Example: tags ["a","b"] with new_tag "c" gives PROJECT_ID_TAG,
                            // bucket, "old[]", "a", "old[]", "b", "new", "c". The repeated "old[]"
                            // name sends a list, and "new" is omitted when new_tag is null or
                            // empty.
                            List<String> req_params = new List<String>();
                            req_params.Add(Web.PROJECT_ID_TAG);
                            req_params.Add(op.projectReference.BucketName);
                            foreach (var tag in op.tags) {
                                req_params.Add("old[]");
                                req_params.Add(tag);
                            }
                            if (!String.IsNullOrEmpty(op.new_tag))
                            {
                                req_params.Add("new");
                                req_params.Add(op.new_tag);
                            }
                            Web.RequestTry(
                                    Web.Methods.projectDelMarkerTags,
                                    doAnswer,
                                    req_params.ToArray()
                                );
                        }
                    break;

                    case vim.SMarkerOperation.Code.FileUpload: {
                        // Only a ClouderProject can produce a presigned URL, so any other project
                        // type ends with ParseError "Project is local" posted to the main thread.
                        var project = op.project as ClouderProject;
                        if (project == null) {
                            op.result = new SMarkerOperation.Result(new ResultInfo(Result.ParseError, "Project is local"));
                            if (answer != null) {
                                vim.MainThreadActions.Add(
                                    () => {
                                        answer(op);
                                    }
                                );
                            }
                            return;
                        }
                        var file_path = op.full_file_path;
                        // Example: local_file_path "a/b.png" is uploaded to "markers/a/b.png".
                        var cloud_path = "markers/" + op.local_file_path;
                        // The URL's lifetime comes from ClouderProjectInfo.lifeTimeMinutes. An
                        // empty result ends the operation with ParseError before anything is read
                        // from disk.
                        var url = project.getS3PresignedUploadUrl(cloud_path, ClouderProjectInfo.lifeTimeMinutes);
                        if (String.IsNullOrEmpty(url)) {
                            op.result = new SMarkerOperation.Result(new ResultInfo(Result.ParseError, "Error get presigned url"));
                            if (answer != null) {
                                vim.MainThreadActions.Add(
                                    () =>
                                    {
                                        answer(op);
                                    }
                                );
                            }
                            return;
                        }
                        // The upload result becomes op.result as is; no reply body is parsed for
                        // this code.
                        Web.UploadFileTry(url, file_path, -1,
                            (ResultInfo resUpload, NameValueCollection metadata, bool CompletedSynchronously) => {
                                if (answer != null) {
                                    op.result = new SMarkerOperation.Result(resUpload);
                                    vim.MainThreadActions.Add(
                                        () => {
                                            answer(op);
                                        }
                                    );
                                }
                            }
                        );
                        break;
                    }
                }
            } catch (Exception e) {
                // Reached only for exceptions thrown synchronously while a request is prepared;
                // failures inside reply handlers are handled there.
                op.result = new SMarkerOperation.Result(RevisionControl.ProcessAsyncExceptionInfo(e));
                if (answer != null)
                    vim.MainThreadActions.Add(
                        () => {
                            answer(op);
                        }
                    );
            }
        }

        /// <summary>
        /// Filter preset operations. GetAll needs only a connection, and the other codes need the
        /// full gate. Add, Edit, Visibility and Delete all send the whole in_presets list as
        /// "entities" and read the returned "entities" into out_presets. GetAll and Reorder
        /// exchange the preset order as a Base64 string handled by MarkerFilterPresetsOrder.
        /// </summary>
        public override void FilterPresetsOperationExec(vim.MarkerFilterPresetOperation op, Action<ResultInfo, vim.MarkerFilterPresetOperation> answer) {
            if (op.code == vim.MarkerFilterPresetOperation.Code.GetAll
                ? !MarkerWebOperationEnabled() : !MarkerOperationEnabled()) {
                // Answered directly on the caller's thread; only replies are posted through
                // MainThreadActions.
                if (answer != null)
                    answer(new ResultInfo(Result.BadNetwork), op);
                return;
            }

            Action<ResultInfo, JsonData, bool> doAnswer = (ResultInfo resInfo, JsonData data, bool CompletedSynchronously) => {
                if (resInfo.res == Result.Ok && data != null)
                    try {
                        switch(op.code)
                        {
                            case MarkerFilterPresetOperation.Code.GetAll:
                                JsonData je;
                                if (data.TryGetValue("entities", out je))
                                    op.out_presets = MarkerFilterPreset.ListFromJson(je);
                                String new_orders;
                                if (data.TryGetValue("order", out new_orders)) {
                                    // If FromBase64String yields null, out_orders is left
                                    // unchanged, and the operation still reports the server
                                    // result.
                                    var presetsOrder = MarkerFilterPresetsOrder.FromBase64String(new_orders);
                                    if (presetsOrder != null)
                                        op.out_orders = presetsOrder.Items;
                                }
                                break;
                            
                            case MarkerFilterPresetOperation.Code.Add:
                            case MarkerFilterPresetOperation.Code.Edit:
                            case MarkerFilterPresetOperation.Code.Visibility:
                            case MarkerFilterPresetOperation.Code.Delete:
                                JsonData jel;
                                if (data.TryGetValue("entities", out jel))
                                    op.out_presets = MarkerFilterPreset.ListFromJson(jel);
                                break;

                            case MarkerFilterPresetOperation.Code.Reorder:
                                String out_orders;
                                if (data.TryGetValue("order", out out_orders)) {
                                    var presetsOrder = MarkerFilterPresetsOrder.FromBase64String(out_orders);
                                    if (presetsOrder != null)
                                        op.out_orders = presetsOrder.Items;
                                }
                                break;
                        }
                    } catch (Exception e) {
                        resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                    }
                if (answer != null)
                    vim.MainThreadActions.Add(
                        () => {
                            answer(resInfo, op);
                        }
                    );
            };

            try {
                switch(op.code) {
                    case vim.MarkerFilterPresetOperation.Code.GetAll:
                        Web.RequestTry(
                                Web.Methods.markerFilterPresetGetAll,
                                doAnswer,
                                Web.PROJECT_ID_TAG, op.projectReference.BucketName
                            );
                    break;

                    case vim.MarkerFilterPresetOperation.Code.Add:
                        Web.RequestTry(
                                Web.Methods.markerFilterPresetAdd,
                                doAnswer,
                                Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                                "entities", MarkerFilterPreset.ListToJson(op.in_presets)
                            );
                    break;

                    case vim.MarkerFilterPresetOperation.Code.Edit:
                        Web.RequestTry(
                                Web.Methods.markerFilterPresetEdit,
                                doAnswer,
                                Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                                "entities", MarkerFilterPreset.ListToJson(op.in_presets)
                            );
                    break;

                    case vim.MarkerFilterPresetOperation.Code.Visibility:
                        Web.RequestTry(
                                Web.Methods.markerFilterPresetVisibility,
                                doAnswer,
                                Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                                "entities", MarkerFilterPreset.ListToJson(op.in_presets)
                            );
                    break;

                    case vim.MarkerFilterPresetOperation.Code.Delete:
                        Web.RequestTry(
                                Web.Methods.markerFilterPresetDelete,
                                doAnswer,
                                Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                                "entities", MarkerFilterPreset.ListToJson(op.in_presets)
                            );
                    break;

                    case vim.MarkerFilterPresetOperation.Code.Reorder: {
                        // in_orders is wrapped in a MarkerFilterPresetsOrder and encoded to Base64
                        // for the "order" field, the same form GetAll decodes.
                        var presetsOrder = new MarkerFilterPresetsOrder();
                        presetsOrder.Items = op.in_orders;
                        Web.RequestTry(
                                Web.Methods.markerFilterPresetReorder,
                                doAnswer,
                                Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                                "order", presetsOrder.ToBase64String()
                            );
                    break; }
                }
            } catch (Exception e) {
                // Exceptions from building the request are reported through the same main-thread
                // callback as server replies.
                var resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                if (answer != null)
                    vim.MainThreadActions.Add(
                        () => {
                            answer(resInfo, op);
                        }
                    );
            }
        }

        /// <summary>
        /// Paged download of all marker presets, with the same concurrent fan-out and step delivery
        /// as doGetChanges but locking on op itself. The page count is derived from the total
        /// "count" and the size of page 0 rather than a "pages" key. There is no cancellation token
        /// and no sync stamp here.
        /// </summary>
        private void doPresetsGetAll(vim.MarkerPresetOperation op, Action<ResultInfo, vim.MarkerPresetOperation> answer) {
            op.sync_complete = false;

            int all_pages = 0;
            int complete_pages = 0;
            ResultInfo result = ResultInfo.Ok;

            // Same delivery rule as doGetChanges: complete sends op once and clears answer, while
            // a step hands over a new MarkerPresetOperation holding the presets gathered since the
            // last delivery.
            Action<bool> doAnswer = (bool complete) =>
            {
                Action<ResultInfo, vim.MarkerPresetOperation> ans = answer;
                if (complete) {
                    answer = null;
                    if (ans != null)
                    {
                        op.sync_complete = true;
                        vim.MainThreadActions.Add(
                            () =>
                            {
                                ans(result, op);
                            }
                        );
                    }
                } else if (ans != null) {
                    var step_op = new vim.MarkerPresetOperation
                    {
                        code = op.code,
                        projectReference = op.projectReference,
                        out_presets = op.out_presets,
                        sync_complete = false
                    };
                    // Clears op's list so the next page starts a fresh one, and each preset is
                    // delivered only once.
                    op.out_presets = null;
                    vim.MainThreadActions.Add(
                        () =>
                        {
                            ans(result, step_op);
                        }
                    );
                }
            };

            Action<int, ResultInfo, JsonData, bool> response = null;
            Action<int> request = (int page) =>
            {
                Web.RequestTry(
                    Web.Methods.markerPresetGetAll,
                        (ResultInfo resInfo, JsonData jdata, bool CompletedSynchronously) =>
                        {
                            response(page, resInfo, jdata, CompletedSynchronously);
                        },
                    Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                    "page", page.ToString());
            };
            response = (int page, ResultInfo resInfo, JsonData jdata, bool CompletedSynchronously) =>
            {
                // Locking on op serializes the page replies of this call, so counters and
                // out_presets change one reply at a time.
                lock (op) {
                    complete_pages++;
                    
                    // An error ends the call only on page 0 or on the last expected reply. On
                    // other pages the first error is kept in result, and the handler goes on to
                    // read this reply's data and to count toward completion.
                    if (resInfo.res != Result.Ok) {
                        if (result.IsOk)
                            result = resInfo;
                        if (page == 0 || complete_pages == all_pages) {
                            doAnswer(true);
                            return;
                        }
                    }

                    JsonData jds;
                    List<MarkerPreset> presets = null;
                    if (jdata.TryGetValue("entities", out jds))
                        if (jds.IsArray && jds.Count > 0)
                            try {
                                bool exist_errors;
                                presets = MarkerPreset.ListFromJson(jds, out exist_errors);
                                if (op.out_presets == null)
                                    op.out_presets = presets;
                                else
                                    foreach (var m in presets)
                                        op.out_presets.Add(m);
                            } catch(Exception e) {
                                Log.Write(e.ToString());
                                if (result.IsOk)
                                    result = new ResultInfo(Result.ParseError, null, e);
                                if (page == 0 || complete_pages == all_pages) {
                                    doAnswer(true);
                                    return;
                                }
                            }

                    // Example: "count" 45 with 20 presets on page 0 gives 45/20 = 2, plus one for
                    // the remainder 5, so 3 pages and requests for pages 1 and 2. If page 0 had no
                    // entities or failed to parse, size is 0 and one page is assumed.
                    if (page == 0) {
                        int count = 0;
                        all_pages = 1;
                        if (jdata.TryGetValue("count", out count)) {
                            int size = (presets?.Count ?? 0);
                            if (size > 0) {
                                all_pages = count / size;
                                if (count % size > 0)
                                    all_pages++;
                            }
                        }
                        if (all_pages > 1) {
                            for (int p = 1; p < all_pages; p++)
                                request(p);
                            return;
                        }
                    }

                    // Reached for single-page results and for every later page; only the reply
                    // that brings complete_pages up to all_pages ends the call.
                    if (complete_pages >= all_pages) {
                        doAnswer(true);
                        return;
                    }
                    doAnswer(false);
                }
            };
            request(0);
        }

        /// <summary>
        /// getAll goes through the paging helper. add, edit and delete send in_presets as
        /// "entities" and parse the reply array into out_presets, storing exist_errors on op. Only
        /// delete passes true as the second argument of ListToJson.
        /// </summary>
        public override void PresetsOperationExec(vim.MarkerPresetOperation op, Action<ResultInfo, vim.MarkerPresetOperation> answer) {
            if (op.code == vim.MarkerPresetOperation.Code.getAll
                ? !MarkerWebOperationEnabled() : !MarkerOperationEnabled()) {
                if (answer != null)
                    answer(new ResultInfo(Result.BadNetwork), op);
                return;
            }

            Action<ResultInfo, JsonData, bool> doAnswer = (ResultInfo resInfo, JsonData data, bool CompletedSynchronously) => {
                if (resInfo.res == Result.Ok && data != null)
                    try {
                        switch(op.code)
                        {
                            case MarkerPresetOperation.Code.add:
                            case MarkerPresetOperation.Code.edit:
                            case MarkerPresetOperation.Code.delete:
                                bool exist_errors;
                                // The whole reply is parsed as the preset list, not a field inside
                                // it as in the filter preset handler.
                                op.out_presets = MarkerPreset.ListFromJson(data, out exist_errors);
                                op.exist_errors = exist_errors;
                                break;
                        }
                    } catch (Exception e) {
                        resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                    }
                if (answer != null)
                    vim.MainThreadActions.Add(
                        () => {
                            answer(resInfo, op);
                        }
                    );
            };

            try {
                switch(op.code) {
                    case vim.MarkerPresetOperation.Code.getAll:
                        doPresetsGetAll(op, answer);
                    break;

                    case vim.MarkerPresetOperation.Code.add:
                        Web.RequestTry(
                                Web.Methods.markerPresetAdd,
                                doAnswer,
                                Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                                "entities", MarkerPreset.ListToJson(op.in_presets, false)
                            );
                    break;

                    case vim.MarkerPresetOperation.Code.edit:
                        Web.RequestTry(
                                Web.Methods.markerPresetEdit,
                                doAnswer,
                                Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                                "entities", MarkerPreset.ListToJson(op.in_presets, false)
                            );
                    break;

                    case vim.MarkerPresetOperation.Code.delete:
                        Web.RequestTry(
                                Web.Methods.markerPresetDelete,
                                doAnswer,
                                Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                                "entities", MarkerPreset.ListToJson(op.in_presets, true)
                            );
                    break;
                }
            } catch (Exception e) {
                var resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                if (answer != null)
                    vim.MainThreadActions.Add(
                        () => {
                            answer(resInfo, op);
                        }
                    );
            }
        }

        /// <summary>
        /// Same paging scheme as doPresetsGetAll, but addressed by projectUUID and with the page
        /// count computed from "limit" and "total" on page 0.
        /// </summary>
        private void doSearchSetsGetAll(vim.MarkerSearchSetOperation op, Action<ResultInfo, vim.MarkerSearchSetOperation> answer) {
            op.sync_complete = false;

            int all_pages = 0;
            int complete_pages = 0;
            ResultInfo result = ResultInfo.Ok;

            Action<bool> doAnswer = (bool complete) =>
            {
                Action<ResultInfo, vim.MarkerSearchSetOperation> ans = answer;
                if (complete) {
                    answer = null;
                    if (ans != null)
                    {
                        op.sync_complete = true;
                        vim.MainThreadActions.Add(
                            () =>
                            {
                                ans(result, op);
                            }
                        );
                    }
                } else if (ans != null) {
                    var step_op = new vim.MarkerSearchSetOperation
                    {
                        code = op.code,
                        projectReference = op.projectReference,
                        projectUUID = op.projectUUID,
                        out_sets = op.out_sets,
                        sync_complete = false
                    };
                    // Clears op's list after a step so the sets in that step are not repeated in
                    // the final delivery.
                    op.out_sets = null;
                    vim.MainThreadActions.Add(
                        () =>
                        {
                            ans(result, step_op);
                        }
                    );
                }
            };

            Action<int, ResultInfo, JsonData, bool> response = null;
            Action<int> request = (int page) =>
            {
                Web.RequestTry(
                    Web.Methods.markerSearchSetGetAll,
                        (ResultInfo resInfo, JsonData jdata, bool CompletedSynchronously) =>
                        {
                            response(page, resInfo, jdata, CompletedSynchronously);
                        },
                    Web.PROJECT_UUID_TAG, op.projectUUID,
                    "page", page.ToString());
            };
            response = (int page, ResultInfo resInfo, JsonData jdata, bool CompletedSynchronously) =>
            {
                lock (op) {
                    complete_pages++;
                    
                    if (resInfo.res != Result.Ok) {
                        if (result.IsOk)
                            result = resInfo;
                        if (page == 0 || complete_pages == all_pages) {
                            doAnswer(true);
                            return;
                        }
                    }

                    JsonData jds;
                    if (jdata.TryGetValue("entities", out jds))
                        if (jds.IsArray && jds.Count > 0)
                            try {
                                bool exist_errors;
                                var sets = vim.MarkerSearchSet.ListFromJson(jds, out exist_errors);
                                if (op.out_sets == null)
                                    op.out_sets = sets;
                                else
                                    foreach (var m in sets)
                                        op.out_sets.Add(m);
                            } catch(Exception e) {
                                Log.Write(e.ToString());
                                if (result.IsOk)
                                    result = new ResultInfo(Result.ParseError, null, e);
                                if (page == 0 || complete_pages == all_pages) {
                                    doAnswer(true);
                                    return;
                                }
                            }

                    // Example: total 101 and limit 50 give 101/50 = 2, with remainder 1, so 3
                    // pages. Both keys must be present and positive; otherwise one page is
                    // assumed.
                    if (page == 0) {
                        all_pages = 1;
                        int limit = 0, total = 0;
                        if (jdata.TryGetValue("limit", out limit) && 
                            jdata.TryGetValue("total", out total)) {
                            if (limit > 0 && total > 0) {
                                all_pages = total / limit;
                                if (total % limit != 0)
                                    all_pages++;
                            }
                        }
                        if (all_pages > 1) {
                            for (int p = 1; p < all_pages; p++)
                                request(p);
                            return;
                        }
                    }

                    if (complete_pages >= all_pages) {
                        doAnswer(true);
                        return;
                    }
                    doAnswer(false);
                }
            };
            request(0);
        }

        /// <summary>
        /// Search set operations keyed by projectUUID. edit addresses the set through MARKER_ID_TAG
        /// with the guid of in_sets[0] while still sending the whole list. delete sends only the
        /// guids as a JSON array under "uuids".
        /// </summary>
        public override void SearchSetsOperationExec(vim.MarkerSearchSetOperation op, Action<ResultInfo, vim.MarkerSearchSetOperation> answer) {
            if (op.code == vim.MarkerSearchSetOperation.Code.getAll
                ? !MarkerWebOperationEnabled() : !MarkerOperationEnabled()) {
                if (answer != null)
                    answer(new ResultInfo(Result.BadNetwork), op);
                return;
            }

            Action<ResultInfo, JsonData, bool> doAnswer = (ResultInfo resInfo, JsonData data, bool CompletedSynchronously) => {
                if (resInfo.res == Result.Ok && data != null)
                    try {
                        switch(op.code)
                        {
                            case MarkerSearchSetOperation.Code.add:
                            case MarkerSearchSetOperation.Code.edit:
                            case MarkerSearchSetOperation.Code.delete:
                                bool exist_errors;
                                // The reply itself is the set list; exist_errors from the parser
                                // is copied to op for the caller.
                                op.out_sets = MarkerSearchSet.ListFromJson(data, out exist_errors);
                                op.exist_errors = exist_errors;
                                break;
                        }
                    } catch (Exception e) {
                        resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                    }
                if (answer != null)
                    vim.MainThreadActions.Add(
                        () => {
                            answer(resInfo, op);
                        }
                    );
            };

            try {
                switch(op.code) {
                    case vim.MarkerSearchSetOperation.Code.getAll:
                        doSearchSetsGetAll(op, answer);
                    break;

                    case vim.MarkerSearchSetOperation.Code.add:
                        Web.RequestTry(
                                Web.Methods.markerSearchSetAdd,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID,
                                "entities", MarkerSearchSet.ListToJson(op.in_sets, false)
                            );
                    break;

                    case vim.MarkerSearchSetOperation.Code.edit:
                        Web.RequestTry(
                                Web.Methods.markerSearchSetEdit,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID,
                                Web.MARKER_ID_TAG, op.in_sets[0].guid,
                                "entities", MarkerSearchSet.ListToJson(op.in_sets, false)
                            );
                    break;

                    case vim.MarkerSearchSetOperation.Code.delete:
                        {
                        List<string> guids = new List<string>();
                        foreach(var s in op.in_sets)
                            guids.Add(s.guid);
                        Web.RequestTry(
                                Web.Methods.markerSearchSetDelete,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID,
                                "uuids", JsonMapper.ToJson(guids)
                            );
                        }
                    break;
                }
            } catch (Exception e) {
                var resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                if (answer != null)
                    vim.MainThreadActions.Add(
                        () => {
                            answer(resInfo, op);
                        }
                    );
            }
        }

        /// <summary>
        /// The work runs inside Task.Run. The byte array is written to a temporary file,
        /// Web.UploadProjectStorageAsync sends it to cloud_path, and the file is deleted in finally
        /// whatever happened. IOException maps to IOError, and any other exception to ParseError;
        /// both are logged.
        /// </summary>
        public override async Task<ResultInfo> UploadProjectStorageAsync(ralveto.Project _project, string cloud_path, byte[] storage) {
            return await Task.Run(async () => {
            ResultInfo resRet = ResultInfo.Ok;
                string file_name = null;
                try
                {
                    file_name = ZipConstants.GetTempFileName();
                    File.WriteAllBytes(file_name, storage);
                    // withoutBackground: true is passed through to Web.UploadProjectStorageAsync,
                    // and no cancellation token is used, so the upload runs to its own end.
                    var res = await Web.UploadProjectStorageAsync(CancellationToken.None, _project, file_name, cloud_path, withoutBackground: true);
                        resRet = res;
                }
                 catch (IOException e)
                {
                    resRet = new ResultInfo(Result.IOError, e.Message, e);
                    Log.Write(e.ToString());
                }
                catch (Exception e)
                {
                    resRet = new ResultInfo(Result.ParseError, e.Message, e);
                    Log.Write(e.ToString());
                } finally {
                    // Deletion errors are swallowed, so cleanup never replaces the upload result
                    // already in resRet.
                    if (!String.IsNullOrEmpty(file_name))
                        try {
                            File.Delete(file_name);
                        } catch {}
                }
                return resRet;
            }
            );
        }

        /// <summary>
        /// Mirror of the upload. The project file is downloaded into a temporary file, and storage
        /// is read only when the download result is Ok, so storage stays unset on failure. An
        /// IOException while reading replaces an Ok result with IOError.
        /// </summary>
        public async override Task<DownloadProjectStorageResult> DownloadProjectStorageAsync(ralveto.Project _project, string cloud_path, CancellationToken cancellationToken) {
            return await Task.Run(async () => {
                var resRet = new DownloadProjectStorageResult();
                string file_name = null;
                try
                {
                    file_name = ZipConstants.GetTempFileName();
                    // The caller's cancellationToken reaches only this download call.
                    var res = await Web.DownloadProjectStorageAsync(cancellationToken, _project, cloud_path, file_name, withoutBackground: true);
                    resRet.result = res;
                    if (resRet.result.IsOk)
                        resRet.storage = File.ReadAllBytes(file_name);
                }
                catch (IOException e)
                {
                    resRet.result = new ResultInfo(Result.IOError, e.Message, e);
                    Log.Write(e.ToString());
                }
                catch (Exception e)
                {
                    resRet.result = new ResultInfo(Result.ParseError, e.Message, e);
                    Log.Write(e.ToString());
                }
                finally
                {
                    if (!String.IsNullOrEmpty(file_name))
                        try
                        {
                            File.Delete(file_name);
                        }
                        catch { }
                }
                return resRet;
            }
            );
        }

        /// <summary>
        /// Favorite attribute operations keyed by projectUUID, with the same structure as the
        /// filter preset handler. GetAll also decodes the Base64 "order" into out_orders, and
        /// Delete sends only the guids under "uuids" instead of full entities.
        /// </summary>
        public override void FavoriteAttribsOperationExec(vim.FavoriteAttribOperation op, Action<ResultInfo, vim.FavoriteAttribOperation> answer) {
            if (op.code == vim.FavoriteAttribOperation.Code.GetAll
                ? !MarkerWebOperationEnabled() : !MarkerOperationEnabled()) {
                if (answer != null)
                    answer(new ResultInfo(Result.BadNetwork), op);
                return;
            }

            Action<ResultInfo, JsonData, bool> doAnswer = (ResultInfo resInfo, JsonData data, bool CompletedSynchronously) => {
                if (resInfo.res == Result.Ok && data != null)
                    try {
                        switch(op.code)
                        {
                            case FavoriteAttribOperation.Code.GetAll:
                                JsonData je;
                                if (data.TryGetValue("entities", out je))
                                    op.out_favorites = FavoriteAttrib.ListFromJson(je);
                                String new_orders;
                                if (data.TryGetValue("order", out new_orders)) {
                                    var favoritesOrder = FavoriteAttribOrder.FromBase64String(new_orders);
                                    if (favoritesOrder != null)
                                        op.out_orders = favoritesOrder.Items;
                                }
                                break;
                            
                            case FavoriteAttribOperation.Code.Add:
                            case FavoriteAttribOperation.Code.Edit:
                            case FavoriteAttribOperation.Code.Visibility:
                            case FavoriteAttribOperation.Code.Delete:
                                JsonData jel;
                                if (data.TryGetValue("entities", out jel))
                                    op.out_favorites = FavoriteAttrib.ListFromJson(jel);
                                break;

                            case FavoriteAttribOperation.Code.Reorder:
                                String out_orders;
                                if (data.TryGetValue("order", out out_orders)) {
                                    var favoritesOrder = FavoriteAttribOrder.FromBase64String(out_orders);
                                    if (favoritesOrder != null)
                                        op.out_orders = favoritesOrder.Items;
                                }
                                break;
                        }
                    } catch (Exception e) {
                        resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                    }
                if (answer != null)
                    vim.MainThreadActions.Add(
                        () => {
                            answer(resInfo, op);
                        }
                    );
            };

            try {
                switch(op.code) {
                    case vim.FavoriteAttribOperation.Code.GetAll:
                        Web.RequestTry(
                                Web.Methods.favoriteAttribsGetAll,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID
                            );
                    break;

                    case vim.FavoriteAttribOperation.Code.Add:
                        Web.RequestTry(
                                Web.Methods.favoriteAttribsAdd,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID,
                                "entities", FavoriteAttrib.ListToJson(op.in_favorites)
                            );
                    break;

                    case vim.FavoriteAttribOperation.Code.Edit:
                        Web.RequestTry(
                                Web.Methods.favoriteAttribsEdit,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID,
                                "entities", FavoriteAttrib.ListToJson(op.in_favorites)
                            );
                    break;

                    case vim.FavoriteAttribOperation.Code.Visibility:
                        Web.RequestTry(
                                Web.Methods.favoriteAttribsVisibility,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID,
                                "entities", FavoriteAttrib.ListToJson(op.in_favorites)
                            );
                    break;

                    case vim.FavoriteAttribOperation.Code.Delete:
                        {
                        // Only the guids are serialized, as a JSON array of strings.
                        List<string> guids = new List<string>();
                        foreach(var s in op.in_favorites)
                            guids.Add(s.guid);
                        Web.RequestTry(
                                Web.Methods.favoriteAttribsDelete,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID,
                                "uuids", JsonMapper.ToJson(guids)
                            );
                        }
                    break;

                    case vim.FavoriteAttribOperation.Code.Reorder: {
                        var favoritesOrder = new FavoriteAttribOrder();
                        favoritesOrder.Items = op.in_orders;
                        Web.RequestTry(
                                Web.Methods.favoriteAttribsReorder,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID,
                                "order", favoritesOrder.ToBase64String()
                            );
                    break; }
                }
            } catch (Exception e) {
                var resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                if (answer != null)
                    vim.MainThreadActions.Add(
                        () => {
                            answer(resInfo, op);
                        }
                    );
            }
        }

        /// <summary>
        /// Link preset operations keyed by projectUUID, structured like the favorite attribute
        /// handler but with no Visibility code. Add and Edit send full entities, and Delete sends
        /// guids only.
        /// </summary>
        public override void LinkPresetsOperationExec(vim.LinkPresetOperation op, Action<ResultInfo, vim.LinkPresetOperation> answer) {
            if (op.code == vim.LinkPresetOperation.Code.GetAll
                ? !MarkerWebOperationEnabled() : !MarkerOperationEnabled()) {
                if (answer != null)
                    answer(new ResultInfo(Result.BadNetwork), op);
                return;
            }

            Action<ResultInfo, JsonData, bool> doAnswer = (ResultInfo resInfo, JsonData data, bool CompletedSynchronously) => {
                if (resInfo.res == Result.Ok && data != null)
                    try {
                        switch(op.code)
                        {
                            case LinkPresetOperation.Code.GetAll:
                                JsonData je;
                                if (data.TryGetValue("entities", out je))
                                    op.out_presets = LinkPreset.ListFromJson(je);
                                String new_orders;
                                if (data.TryGetValue("order", out new_orders)) {
                                    var presetsOrder = LinkPresetOrder.FromBase64String(new_orders);
                                    if (presetsOrder != null)
                                        op.out_orders = presetsOrder.Items;
                                }
                                break;
                            
                            case LinkPresetOperation.Code.Add:
                            case LinkPresetOperation.Code.Edit:
                            case LinkPresetOperation.Code.Delete:
                                JsonData jel;
                                if (data.TryGetValue("entities", out jel))
                                    op.out_presets = LinkPreset.ListFromJson(jel);
                                break;

                            case LinkPresetOperation.Code.Reorder:
                                String out_orders;
                                if (data.TryGetValue("order", out out_orders)) {
                                    var presetsOrder = LinkPresetOrder.FromBase64String(out_orders);
                                    if (presetsOrder != null)
                                        op.out_orders = presetsOrder.Items;
                                }
                                break;
                        }
                    } catch (Exception e) {
                        resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                    }
                if (answer != null)
                    vim.MainThreadActions.Add(
                        () => {
                            answer(resInfo, op);
                        }
                    );
            };

            try {
                switch(op.code) {
                    case vim.LinkPresetOperation.Code.GetAll:
                        Web.RequestTry(
                                Web.Methods.linkPresetsGetAll,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID
                            );
                    break;

                    case vim.LinkPresetOperation.Code.Add:
                        Web.RequestTry(
                                Web.Methods.linkPresetsAdd,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID,
                                "entities", LinkPreset.ListToJson(op.in_presets)
                            );
                    break;

                    case vim.LinkPresetOperation.Code.Edit:
                        Web.RequestTry(
                                Web.Methods.linkPresetsEdit,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID,
                                "entities", LinkPreset.ListToJson(op.in_presets)
                            );
                    break;

                    case vim.LinkPresetOperation.Code.Delete:
                        {
                        var guids = new List<string>();
                        foreach(var s in op.in_presets)
                            guids.Add(s.guid);
                        Web.RequestTry(
                                Web.Methods.linkPresetsDelete,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID,
                                "uuids", JsonMapper.ToJson(guids)
                            );
                        }
                    break;

                    case vim.LinkPresetOperation.Code.Reorder: {
                        var presetsOrder = new LinkPresetOrder();
                        presetsOrder.Items = op.in_orders;
                        Web.RequestTry(
                                Web.Methods.linkPresetsReorder,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID,
                                "order", presetsOrder.ToBase64String()
                            );
                    break; }
                }
            } catch (Exception e) {
                var resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                if (answer != null)
                    vim.MainThreadActions.Add(
                        () => {
                            answer(resInfo, op);
                        }
                    );
            }
        }

        /// <summary>
        /// Paged download of appearance sets, using the "pages" key like doGetChanges. Page 0 also
        /// supplies the set order and the home set guid. exist_out_home_guid records that "home"
        /// was present, so a missing key can be told apart from an empty value.
        /// </summary>
        private void doAppearSetsGetAll(vim.AppearSetOperation op, Action<ResultInfo, vim.AppearSetOperation> answer) {
            op.sync_complete = false;

            int all_pages = 0;
            int complete_pages = 0;
            ResultInfo result = ResultInfo.Ok;

            Action<bool> doAnswer = (bool complete) =>
            {
                Action<ResultInfo, vim.AppearSetOperation> ans = answer;
                if (complete) {
                    answer = null;
                    if (ans != null)
                    {
                        op.sync_complete = true;
                        vim.MainThreadActions.Add(
                            () =>
                            {
                                ans(result, op);
                            }
                        );
                    }
                } else if (ans != null) {
                    var step_op = new vim.AppearSetOperation
                    {
                        code = op.code,
                        projectReference = op.projectReference,
                        projectUUID = op.projectUUID,
                        out_sets = op.out_sets,
                        sync_complete = false
                    };
                    op.out_sets = null;
                    vim.MainThreadActions.Add(
                        () =>
                        {
                            ans(result, step_op);
                        }
                    );
                }
            };

            Action<int, ResultInfo, JsonData, bool> response = null;
            Action<int> request = (int page) =>
            {
                Web.RequestTry(
                    Web.Methods.appearSetGetAll,
                        (ResultInfo resInfo, JsonData jdata, bool CompletedSynchronously) =>
                        {
                            response(page, resInfo, jdata, CompletedSynchronously);
                        },
                    Web.PROJECT_UUID_TAG, op.projectUUID,
                    "page", page.ToString());
            };
            response = (int page, ResultInfo resInfo, JsonData jdata, bool CompletedSynchronously) =>
            {
                lock (op) {
                    complete_pages++;
                    
                    if (resInfo.res != Result.Ok) {
                        if (result.IsOk)
                            result = resInfo;
                        if (page == 0 || complete_pages == all_pages) {
                            doAnswer(true);
                            return;
                        }
                    }

                    JsonData jds;
                    if (jdata.TryGetValue("entities", out jds))
                        if (jds.IsArray && jds.Count > 0)
                            try {
                                bool exist_errors;
                                var sets = vim.AppearSet.ListFromJson(jds, out exist_errors);
                                if (op.out_sets == null)
                                    op.out_sets = sets;
                                else
                                    foreach (var m in sets)
                                        op.out_sets.Add(m);
                            } catch(Exception e) {
                                Log.Write(e.ToString());
                                if (result.IsOk)
                                    result = new ResultInfo(Result.ParseError, null, e);
                                if (page == 0 || complete_pages == all_pages) {
                                    doAnswer(true);
                                    return;
                                }
                            }

                    if (page == 0) {
                        String new_orders;
                        if (jdata.TryGetValue("order", out new_orders)) {
                            var appearSetsOrder = AppearSetOrder.FromBase64String(new_orders);
                            if (appearSetsOrder != null)
                                op.out_orders = appearSetsOrder.Items;
                        }
                        // new_orders is reused here to hold the home guid string.
                        if (jdata.TryGetValue("home", out new_orders)) {
                            op.out_home_guid = new_orders;
                            op.exist_out_home_guid = true;
                        }
                        // Read after order and home, so those are set even when this reply turns
                        // into a fan-out and returns without delivering.
                        if (!jdata.TryGetValue("pages", out all_pages))
                            all_pages = 1;
                        if (all_pages > 1) {
                            for (int p = 1; p < all_pages; p++)
                                request(p);
                            return;
                        }
                    }

                    if (complete_pages >= all_pages) {
                        doAnswer(true);
                        return;
                    }
                    doAnswer(false);
                }
            };
            request(0);
        }

        /// <summary>
        /// Appearance set operations keyed by projectUUID, including Home, which sets or clears the
        /// home set. For Add, Edit, Visibility and Delete, exist_errors in the reply causes the
        /// request payload and the raw response to be logged. Any non-Ok final result is logged
        /// too.
        /// </summary>
        public override void AppearSetsOperationExec(vim.AppearSetOperation op, Action<ResultInfo, vim.AppearSetOperation> answer) {
            if (op.code == vim.AppearSetOperation.Code.GetAll
                ? !MarkerWebOperationEnabled() : !MarkerOperationEnabled()) {
                if (answer != null)
                    answer(new ResultInfo(Result.BadNetwork), op);
                return;
            }

            Action<ResultInfo, JsonData, bool> doAnswer = (ResultInfo resInfo, JsonData data, bool CompletedSynchronously) => {
                if (resInfo.res == Result.Ok && data != null)
                    try {
                        switch(op.code)
                        {
                            case AppearSetOperation.Code.Add:
                            case AppearSetOperation.Code.Edit:
                            case AppearSetOperation.Code.Visibility:
                            case AppearSetOperation.Code.Delete:
                                bool exist_errors;
                                op.out_sets = AppearSet.ListFromJson(data, out exist_errors);
                                op.exist_errors = exist_errors;
                                if (exist_errors) {
                                    Log.Write(String.Format("AppearSetsOperationExec {0} exist errors", op.code));
                                    // Delete sent guids rather than entities, so the log repeats
                                    // the same form that was sent.
                                    if (op.code == AppearSetOperation.Code.Delete) {
                                        List<string> guids = new List<string>();
                                        foreach(var s in op.in_sets)
                                            guids.Add(s.guid);
                                        Log.Write("    uuids: " + JsonMapper.ToJson(guids));
                                    } else
                                        Log.Write("    entities: " + AppearSet.ListToJson(op.in_sets));
                                    Log.Write("    response: " + data.ToJson());
                                }
                                break;

                            case AppearSetOperation.Code.Reorder:
                                String out_orders;
                                if (data.TryGetValue("order", out out_orders)) {
                                    var appearSetsOrder = AppearSetOrder.FromBase64String(out_orders);
                                    if (appearSetsOrder != null)
                                        op.out_orders = appearSetsOrder.Items;
                                }
                                break;
                            
                            case AppearSetOperation.Code.Home:
                                String out_home_guid;
                                // The Home reply uses the key "homeUuid", while the GetAll listing
                                // uses "home".
                                if (data.TryGetValue("homeUuid", out out_home_guid)) {
                                    op.out_home_guid = out_home_guid;
                                    op.exist_out_home_guid = true;
                                }
                                break;
                        }
                    } catch (Exception e) {
                        resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                    }
                if (!resInfo.IsOk)
                    Log.Write("AppearSetsOperationExec result: " + resInfo.ToString());
                if (answer != null)
                    vim.MainThreadActions.Add(
                        () => {
                            answer(resInfo, op);
                        }
                    );
            };

            try {
                switch(op.code) {
                    case vim.AppearSetOperation.Code.GetAll:
                        doAppearSetsGetAll(op, answer);
                    break;

                    case vim.AppearSetOperation.Code.Add:
                        Web.RequestTry(
                                Web.Methods.appearSetAdd,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID,
                                "entities", AppearSet.ListToJson(op.in_sets)
                            );
                    break;

                    case vim.AppearSetOperation.Code.Edit:
                        // Edit and Visibility address the set through MARKER_ID_TAG with the guid
                        // of in_sets[0], while the full list still goes as "entities".
                        Web.RequestTry(
                                Web.Methods.appearSetEdit,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID,
                                Web.MARKER_ID_TAG, op.in_sets[0].guid,
                                "entities", AppearSet.ListToJson(op.in_sets)
                            );
                    break;

                    case vim.AppearSetOperation.Code.Visibility:
                        Web.RequestTry(
                                Web.Methods.appearSetVisibility,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID,
                                Web.MARKER_ID_TAG, op.in_sets[0].guid,
                                "entities", AppearSet.ListToJson(op.in_sets)
                            );
                    break;

                    case vim.AppearSetOperation.Code.Delete:
                        {
                        List<string> guids = new List<string>();
                        foreach(var s in op.in_sets)
                            guids.Add(s.guid);
                        Web.RequestTry(
                                Web.Methods.appearSetDelete,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID,
                                "uuids", JsonMapper.ToJson(guids)
                            );
                        }
                    break;

                    case vim.AppearSetOperation.Code.Reorder: {
                        var appearSetsOrder = new AppearSetOrder();
                        appearSetsOrder.Items = op.in_orders;
                        Web.RequestTry(
                                Web.Methods.appearSetReorder,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID,
                                "order", appearSetsOrder.ToBase64String()
                            );
                    break; }

                    case vim.AppearSetOperation.Code.Home:{
                        Web.RequestTry(
                                Web.Methods.appearSetHome,
                                doAnswer,
                                Web.PROJECT_UUID_TAG, op.projectUUID,
                                "homeUuid", op.in_home_guid == null? string.Empty: op.in_home_guid
                            );
                    break; }
                }
            } catch (Exception e) {
                var resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                if (answer != null)
                    vim.MainThreadActions.Add(
                        () => {
                            answer(resInfo, op);
                        }
                    );
            }
        }

        /// <summary>
        /// Fetches the project team. The callback always receives a list: it is empty on refusal,
        /// on failure or when "entities" is missing. Only users for which TeamUser.IsValid returns
        /// true are kept.
        /// </summary>
        public override void Request_ProjectTeam(ProjectReference projectReference, Action<ResultInfo, ProjectReference, List<Project.TeamUser>> answer)
        {
            if (!MarkerWebOperationEnabled()) {
                if (answer != null)
                    answer(new ResultInfo(Result.BadNetwork), projectReference, new List<Project.TeamUser>());
                return;
            }
            Web.RequestTry(
                Web.Methods.projectTeam,
                (ResultInfo resInfo, JsonData data, bool CompletedSynchronously) =>
                {
                    var team = new List<Project.TeamUser>();
                    if (resInfo.res == Result.Ok && data != null)
                        try
                        {
                            JsonData jd;
                            // A non-array "entities" is ignored, giving an empty team with an Ok
                            // result.
                            if (data.TryGetValue("entities", out jd) && jd.IsArray)
                                for (int i = 0, c = jd.Count; i < c; i++) {
                                    var user = new Project.TeamUser(jd[i]);
                                    if (user.IsValid())
                                        team.Add(user);
                                }
                        }
                        catch (Exception e)
                        {
                            resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                        }
                    if (answer != null)
                        vim.MainThreadActions.Add(
                            () =>
                            {
                                answer(resInfo, projectReference, team);
                            }
                        );
                },
                Web.PROJECT_ID_TAG, projectReference.BucketName
            );
        }

        /// <summary>
        /// The default list of 78 entries, each with author and assigned true and user false, is
        /// built before the request. A failed request or parse still delivers it, and
        /// PermissionsFromJson fills this same object on success. email comes from the current
        /// user.
        /// </summary>
        public override void Request_ProjectPermissions(ProjectReference projectReference, Action<ResultInfo, ProjectReference, SPermissions> answer) {
            if (!MarkerWebOperationEnabled()) {
                if (answer != null)
                    answer(new ResultInfo(Result.BadNetwork), projectReference, null);
                return;
            }
            var permissions = new SPermissions();
            permissions.ops = new List<SPermission>(78);
            for (int i = 0; i < 78; i++)
                permissions.ops.Add(new SPermission {author = true, assigned = true, user = false});

            permissions.email = UserInfo.CurrentUserEMail;
            Web.RequestTry(
                Web.Methods.projectPermissions,
                (ResultInfo resInfo, JsonData data, bool CompletedSynchronously) =>
                {
                    if (resInfo.res == Result.Ok && data != null)
                        try
                        {
                            SMarker.PermissionsFromJson(data, permissions);
                        }
                        catch (Exception e)
                        {
                            resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                        }
                    if (answer != null)
                        vim.MainThreadActions.Add(
                            () =>
                            {
                                answer(resInfo, projectReference, permissions);
                            }
                        );
                },
                Web.PROJECT_ID_TAG, projectReference.BucketName
            );
        }

        /// <summary>
        /// The reply is turned back into JSON text and mapped to List&lt;string&gt;. On an error
        /// reply or an exception, the callback gets the empty list created beforehand.
        /// </summary>
        public override void Request_ProjectTags(ProjectReference projectReference, Action<ResultInfo, ProjectReference, List<string>> answer) {
            if (!MarkerWebOperationEnabled()) {
                if (answer != null)
                    answer(new ResultInfo(Result.BadNetwork), projectReference, null);
                return;
            }
            Web.RequestTry(
                Web.Methods.projectListMarkerTags,
                (ResultInfo resInfo, JsonData data, bool CompletedSynchronously) =>
                {
                    var tags = new List<string>();
                    if (resInfo.res == Result.Ok && data != null)
                        try
                        {
                            tags = (List<string>)JsonMapper.TryToObject<List<string>>(JsonMapper.ToJson(data));
                        }
                        catch (Exception e)
                        {
                            resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                        }
                    if (answer != null)
                        vim.MainThreadActions.Add(
                            () =>
                            {
                                answer(resInfo, projectReference, tags);
                            }
                        );
                },
                Web.PROJECT_ID_TAG, projectReference.BucketName
            );
        }

        /// <summary>
        /// Checks run in order, connection first and then the URL, and each answers synchronously.
        /// The download result is posted to the main thread unchanged.
        /// </summary>
        public override void Request_DownloadFile(string url, string outputFileName, Action<ResultInfo> answer, ProgressAsyncInterface progress = null) {
            if (!MarkerWebOperationEnabled()) {
                if (answer != null)
                    answer(new ResultInfo(Result.BadNetwork));
                return;
            }

            if (string.IsNullOrEmpty(url)) {
                if (answer != null)
                    answer(new ResultInfo(Result.BadParameters));
                return;
            }

            Web.DownloadFileTry(
                url,
                outputFileName,
                (ResultInfo resInfo, NameValueCollection metadata, bool CompletedSynchronously) =>
                {
                    if (answer != null)
                        vim.MainThreadActions.Add(
                            () =>
                            {
                                answer(resInfo);
                            }
                        );
                },
                progress
            );
        }

        /// <summary>
        /// Downloads a project file through a presigned URL. Both paths must be non-empty and the
        /// project must be a ClouderProject. The connection and parameter checks answer
        /// synchronously, while the local-project and URL errors are posted to the main thread.
        /// </summary>
        public override void Request_DownloadProjectFile(ralveto.Project _project, string cloudFilePath, string outputFilePath, Action<ResultInfo> answer, ProgressAsyncInterface progress = null) {
            if (!MarkerWebOperationEnabled()) {
                if (answer != null)
                    answer(new ResultInfo(Result.BadNetwork));
                return;
            }

            if (String.IsNullOrEmpty(cloudFilePath) || String.IsNullOrEmpty(outputFilePath)) {
                if (answer != null)
                    answer(new ResultInfo(Result.BadParameters));
                return;
            }

            ClouderProject project = _project as ClouderProject;
            if (project == null) {
                if (answer != null)
                    vim.MainThreadActions.Add(
                        () =>
                        {
                            answer(new ResultInfo(Result.ParseError, "Project is local"));
                        }
                    );
                return;
            }
            string url = project.getS3PresignedUrl(cloudFilePath, ClouderProjectInfo.lifeTimeMinutes);
            if (String.IsNullOrEmpty(url)) {
                if (answer != null)
                    vim.MainThreadActions.Add(
                        () =>
                        {
                            answer(new ResultInfo(Result.ParseError, "Error get presigned url"));
                        }
                    );
                return;
            }
            
            Web.DownloadFileTry(
                url,
                outputFilePath,
                -1,
                (ResultInfo resDownload, NameValueCollection metadata, bool CompletedSynchronously) =>
                {
                    if (answer != null)
                        vim.MainThreadActions.Add(
                            () =>
                            {
                                answer(resDownload);
                            }
                        );
                });
        }

        /// <summary>
        /// Requires the full gate. The two requests differ only in whether "manager" is sent; a
        /// null or empty manager omits it. On success the callback gets the "procoreLink" string
        /// from the reply, and otherwise null.
        /// </summary>
        public override void Request_ProcoreCreate(ProjectReference projectReference, string subject, string question, string manager, List<string> marker_guids, Action<ResultInfo, ProjectReference, string> answer) {
            bool op_enabled = MarkerOperationEnabled();
            if (!op_enabled) {
                if (answer != null)
                    answer(new ResultInfo(Result.BadNetwork), projectReference, null);
                return;
            }

            Action<ResultInfo, JsonData> doAnswer = (ResultInfo resInfo, JsonData data) => {
                if (answer != null)
                        vim.MainThreadActions.Add(
                            () =>
                            {   
                                // procoreLink is read inside the posted action, so the reply data
                                // is examined on the main thread.
                                String url = null;
                                if (resInfo.IsOk && data != null)
                                    data.TryGetValue("procoreLink", out url);         
                                answer(resInfo, projectReference, url); 
                            }
                        );
            };

            if (String.IsNullOrEmpty(manager))
                Web.RequestTry(
                    Web.Methods.markerCreateProcore,
                    (ResultInfo resInfo, JsonData data, bool unused) => { //CompletedSynchronously
                        doAnswer(resInfo, data);
                    },
                    Web.PROJECT_ID_TAG, projectReference.BucketName, 
                    "subject", subject,
                    "question", question,
                    "issues", JsonMapper.ToJson(marker_guids));
            else 
                Web.RequestTry(
                    Web.Methods.markerCreateProcore,
                    (ResultInfo resInfo, JsonData data, bool unused) => { //CompletedSynchronously
                        doAnswer(resInfo, data);
                    },
                    Web.PROJECT_ID_TAG, projectReference.BucketName, 
                    "subject", subject,
                    "question", question,
                    "manager", manager,
                    "issues", JsonMapper.ToJson(marker_guids));
        }

        /// <summary>
        /// Sends rfi_id with the marker guids as a JSON array. Reply handling matches
        /// Request_ProcoreCreate, returning "procoreLink" on success.
        /// </summary>
        public override void Request_ProcoreAttach(ProjectReference projectReference, string rfi_id, List<string> marker_guids, Action<ResultInfo, ProjectReference, string> answer) {
            bool op_enabled = MarkerOperationEnabled();
            if (!op_enabled) {
                if (answer != null)
                    answer(new ResultInfo(Result.BadNetwork), projectReference, null);
                return;
            }

            Web.RequestTry(
                Web.Methods.markerAttachProcore,
                (ResultInfo resInfo, JsonData data, bool unused) => { //CompletedSynchronously
                    if (answer != null)
                        vim.MainThreadActions.Add(
                            () =>
                            {   
                                String url = null;
                                if (resInfo.IsOk && data != null)
                                    data.TryGetValue("procoreLink", out url);         
                                answer(resInfo, projectReference, url); 
                            }
                        );
                },
                Web.PROJECT_ID_TAG, projectReference.BucketName, 
                "rfi", rfi_id, 
                "issues", JsonMapper.ToJson(marker_guids)
            );
        }
        
        /// <summary>
        /// Static helper that needs no instance. A null projectReference yields ProjectDeleted, and
        /// a lost connection yields BadNetwork; both are answered synchronously. A reply is
        /// re-serialized by LitJson and deserialized by JsonConvert on the main thread.
        /// </summary>
        public static void RequestProcoreManagers(ProjectReference projectReference, 
            Action<ProjectReference, ResultInfo, List<RfiManager>> answer) {

            // Wraps answer so an exception thrown by the caller's callback is logged rather than
            // passed to the caller or to MainThreadActions.
            Action<ProjectReference, ResultInfo, List<RfiManager>> doAnswer = (ProjectReference prjRef, ResultInfo resInfo, List<RfiManager> list) =>
            {
                if (answer != null)
                    try {
                        answer(prjRef, resInfo, list);
                    } catch (Exception e) {
                        Log.Write(e.ToString());
                    }
            };

            if (projectReference == null) {
                doAnswer(projectReference, new ResultInfo(Result.ProjectDeleted), null);
                return;
            }

            if (!Web.LastConnected) {
                doAnswer(projectReference, new ResultInfo(Result.BadNetwork), null);
                return;
            }

            Web.RequestTry(
                Web.Methods.rfiManagersProcore,
                (ResultInfo resInfo, JsonData data, bool unused) => { //CompletedSynchronously
                    vim.MainThreadActions.Add(
                        () =>
                        {
                            try {
                                if (resInfo.IsOk) {
                                    // A reply whose shape does not map to a list of RfiManager
                                    // throws inside JsonConvert and is reported as ParseError with
                                    // a null list.
                                    var ret = JsonConvert.DeserializeObject<List<RfiManager>>(JsonMapper.ToJson(data));
                                    doAnswer(projectReference, resInfo, ret);
                                } else
                                    doAnswer(projectReference, resInfo, null);
                            } catch (Exception e) {
                                Log.Write(e.ToString());
                                doAnswer(projectReference, new ResultInfo(Result.ParseError, e.Message, e), null);
                            }
                        }
                    );
                },
                Web.PROJECT_ID_TAG, projectReference.BucketName
                );
        }

        /// <summary>
        /// Same structure as RequestProcoreManagers for the RFI list. filter is passed to the
        /// server unchanged as the "filter" parameter.
        /// </summary>
        public static void RequestProcoreRfiList(ProjectReference projectReference, string filter, 
            Action<ProjectReference, ResultInfo, List<Rfi>> answer) {

            Action<ProjectReference, ResultInfo, List<Rfi>> doAnswer = (ProjectReference prjRef, ResultInfo resInfo, List<Rfi> list) =>
            {
                if (answer != null)
                    try {
                        answer(prjRef, resInfo, list);
                    } catch (Exception e) {
                        Log.Write(e.ToString());
                    }
            };

            if (projectReference == null) {
                doAnswer(projectReference, new ResultInfo(Result.ProjectDeleted), null);
                return;
            }

            if (!Web.LastConnected) {
                doAnswer(projectReference, new ResultInfo(Result.BadNetwork), null);
                return;
            }

            Web.RequestTry(
                Web.Methods.rfiListProcore,
                (ResultInfo resInfo, JsonData data, bool unused) => { //CompletedSynchronously
                    vim.MainThreadActions.Add(
                        () =>
                        {
                            try {
                                if (resInfo.IsOk) {
                                    var ret = JsonConvert.DeserializeObject<List<Rfi>>(JsonMapper.ToJson(data));
                                    doAnswer(projectReference, resInfo, ret);
                                } else
                                    doAnswer(projectReference, resInfo, null);
                            } catch (Exception e) {
                                Log.Write(e.ToString());
                                doAnswer(projectReference, new ResultInfo(Result.ParseError, e.Message, e), null);
                            }
                        }
                    );
                },
                Web.PROJECT_ID_TAG, projectReference.BucketName
                , "filter", filter
                );
        }

        /// <summary>
        /// Same structure as RequestProcoreManagers, but the reply is a single object mapped to
        /// RfiPermissions, whose flags stay false for missing keys.
        /// </summary>
        public static void RequestProcoreRfiPermissions(ProjectReference projectReference, 
            Action<ProjectReference, ResultInfo, RfiPermissions> answer) {

            Action<ProjectReference, ResultInfo, RfiPermissions> doAnswer = (ProjectReference prjRef, ResultInfo resInfo, RfiPermissions permisisons) =>
            {
                if (answer != null)
                    try {
                        answer(prjRef, resInfo, permisisons);
                    } catch (Exception e) {
                        Log.Write(e.ToString());
                    }
            };

            if (projectReference == null) {
                doAnswer(projectReference, new ResultInfo(Result.ProjectDeleted), null);
                return;
            }

            if (!Web.LastConnected) {
                doAnswer(projectReference, new ResultInfo(Result.BadNetwork), null);
                return;
            }

            Web.RequestTry(
                Web.Methods.getRfiPrmissionsProcore,
                (ResultInfo resInfo, JsonData data, bool unused) => { //CompletedSynchronously
                    vim.MainThreadActions.Add(
                        () =>
                        {
                            try {
                                if (resInfo.IsOk) {
                                    var ret = JsonConvert.DeserializeObject<RfiPermissions>(JsonMapper.ToJson(data));
                                    doAnswer(projectReference, resInfo, ret);
                                } else
                                    doAnswer(projectReference, resInfo, null);
                            } catch (Exception e) {
                                Log.Write(e.ToString());
                                doAnswer(projectReference, new ResultInfo(Result.ParseError, e.Message, e), null);
                            }
                        }
                    );
                },
                Web.PROJECT_ID_TAG, projectReference.BucketName
                );
        }

        /// <summary>
        /// Forwards the listener to Web unchanged; this class keeps no copy.
        /// </summary>
        public override void AddWebBackgroundListener(Func<bool> listener) {
            Web.AddBackgroundListener(listener);
        }

        /// <summary>
        /// Exposes Web's upload limit unchanged.
        /// </summary>
        public override int MAX_UPLOAD_SIZE() => Web.MAX_UPLOAD_SIZE;
    }
}
