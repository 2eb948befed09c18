/*
 * Exports issue markers into a BCF archive and loads one back for import. ExportToBCFAsync can
 * load an existing archive first. It then has bcf_exportAsync turn each marker into a BCF folder
 * holding a topic, comments, viewpoints and snapshots, and finally saves a new file or updates the
 * loaded one. bcf_exportViewpointAsync supplies each viewpoint's camera, lines, section cuts and
 * components, remapping axes and converting feet to metres with Foot2M. bcf_loadSnapshotAsPng
 * supplies the image streams. ImportFromBCF loads a file and passes it to bcf_import, and bcf_tags
 * builds a tag list from a file name and a topic's labels.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using amazon.lib;
using ralveto;
using MindTouch.IO;
using ICSharpCode.SharpZipLib.Core;


namespace vim
{

    public partial class MarkerAPI
    {
            /// <summary>
            /// Converts feet to metres with the exact factor 0.3048, so 10 ft gives 3.048 m; it is
            /// used for every exported length: camera positions, line ends, clipping locations and
            /// the orthogonal view scale.
            /// </summary>
            private float Foot2M(float foot)
            {
                return foot*0.3048f;
            }
            /// <summary>
            /// Double overload of the same conversion; the factor is a float literal that is
            /// widened to double before the multiply.
            /// </summary>
            private double Foot2M(double foot)
            {
                return foot*0.3048f;
            }
        
            /// <summary>
            /// Inverse of Foot2M, dividing by 0.3048 to turn metres back into feet, so 3.048 m
            /// gives 10 ft.
            /// </summary>
            private float M2Foot(float m)
            {
                return m/0.3048f;
            }
            /// <summary>
            /// Double overload of M2Foot, again with the float literal factor widened to double.
            /// </summary>
            private double M2Foot(double m)
            {
                return m/0.3048f;
            }
            /// <summary>
            /// Export specified markers/All API objects into BCF file by Name.
            /// </summary>
            /// <param name="markers">Markers to export</param>
            /// <param name="file_name">Desired file name</param>
            /// <param name="update">If true and file already exists will be updated</param>
            protected internal async Task<ResultInfo> ExportToBCFAsync(IEnvBCF env, List<Marker> markers, string file_name, bool update, ProgressAsyncInterface progress)
            {
                // In update mode the existing archive is loaded first, so matching viewpoint and
                // snapshot files can be dropped and header data carried over; if that load fails
                // the method stops with IOError before any export work. Any non-Ok result from
                // bcf_exportAsync, such as a cancel or a failed viewpoint, is returned before
                // anything is written.
                Log.Write("ExportToBCF as {0} : {1}",update?"update":"save",file_name);
                
                // prev_bcf stays null in save mode, and that null is what later selects Save over
                // Update.
                bcf.BCFFile prev_bcf = null;
                if(update)
                {
                    prev_bcf = new bcf.BCFFile();
                    int rejected;
                    if(!prev_bcf.Load(file_name,out rejected))
                        return new ResultInfo(Result.IOError);
                }

                bcf.BCFFile bcf = new bcf.BCFFile();
                
                // The new archive is built from scratch in memory; prev_bcf is only read, to
                // decide which files to drop and which attributes to copy.
                var res = await bcf_exportAsync(env, markers, bcf,prev_bcf, progress);
                if(!res.IsOk)
                    return res;

                 
                // A write failure replaces an otherwise successful result with IOError.
                if(prev_bcf==null)
                {
                    if(!bcf.Save(file_name))
                        res = new ResultInfo(Result.IOError);
                }
                else
                {
                    if(!bcf.Update(file_name))
                        res = new ResultInfo(Result.IOError);
                }

                return res;
            }

            /// <summary>
            /// Derives a second GUID from a given one; it is used for a marker's first viewpoint
            /// when no view GUID is stored. The 16 input bytes are hashed into a 64-bit state
            /// seeded with 0 to give the first half. The same bytes are then fed again into the
            /// same state, so the second half covers the input twice and differs from the first.
            /// BitConverter lays out both 8-byte values in the machine's byte order, and they are
            /// joined into the new Guid.
            /// </summary>
            Guid bcf_nextGuid(Guid initGuid)
            {
                byte[] bytes = initGuid.ToByteArray();

                Hash.State64 hash64 = Hash.Reset<ulong>(0);
                hash64.Update<byte>(bytes);
                ulong v1 = hash64.Get();

                hash64.Update<byte>(bytes);
                ulong v2 = hash64.Get();
                
                byte[] data = new byte[16];
                byte[] v1_bytes = BitConverter.GetBytes(v1);
                Array.Copy(v1_bytes,data,8);

                byte[] v2_bytes = BitConverter.GetBytes(v2);
                Array.Copy(v2_bytes,0,data,8,8);
                
                return new Guid(data);
            }
            /// <summary>
            /// Fills bcfFile.folders with one folder per exported marker. It returns Ok,
            /// UserCancel, the failing viewpoint result, or UnexpectedError for any thrown
            /// exception, which is logged. Each marker's cached state supplies the topic, author
            /// and dates, and its history entries are walked in order to collect text comments and
            /// viewpoints. Then the last viewpoint gets the default file names and comment
            /// references are resolved. If prev_bcfFile holds a folder of the same name, its
            /// matching files are dropped and its header, type and index are kept.
            /// </summary>
            async Task<ResultInfo> bcf_exportAsync(IEnvBCF env, List<Marker> markers, bcf.BCFFile bcfFile, bcf.BCFFile prev_bcfFile, ProgressAsyncInterface progress)
            {
                try
                {
                    // A null marker list means every marker in this.markersList is exported.
                    var export_list = markers;
                    if(export_list==null)
                        export_list = this.markersList;

                    if(bcfFile.folders==null)
                        bcfFile.folders = new System.Collections.Generic.List<bcf.Folder>();

                    // Previous folders are keyed by name, which is the topic GUID; if the old
                    // archive holds a name twice, only the first folder is kept.
                    Dictionary<string,bcf.Folder> prev_folders = new Dictionary<string, bcf.Folder>();
                    if(prev_bcfFile!=null)
                    {
                        if(prev_bcfFile.folders!=null)
                        {
                            foreach(var folder in prev_bcfFile.folders)
                                if(!prev_folders.ContainsKey(folder.Name))
                                    prev_folders.Add(folder.Name,folder);
                        }
                    }

                    // While this is false, a state followed by a non-empty markup comment is not
                    // exported as its own viewpoint; the markup comment exports that view with its
                    // annotated image instead.
                    bool export_sub_markups = false;
                    

                    int count = export_list.Count;
                    int iCur = 0;

                    foreach(var m in export_list)
                    {
                        // Progress is set before the counter moves on, so with 4 markers it
                        // reports 0, 0.25, 0.5 and 0.75, and reports 1 only after the loop; an
                        // empty list never divides by zero because the loop body does not run.
                        progress.set((float)iCur/(float)count);
                        // Cancelling returns at once with only the folders added so far, and the
                        // caller then skips writing the file.
                        if(progress.isCancelRequest())
                            return new ResultInfo(Result.UserCancel);
                        iCur++;
                            
                        var s = this.cache.Get(m.GUID, m.db_id);
                        // Markers whose cached state carries an rclash entry are exported only
                        // when an environment is given and it allows it; otherwise they are
                        // skipped and leave no folder.
                        if(s.rclash!=null)
                        {
                            if( env == null || !env.AllowRClashExport )
                            {
                                continue;
                            }
                        }

                        bcf.Folder folder = new bcf.Folder();

                        // The folder name doubles as the topic GUID; when the marker stores a
                        // BcfGuid property, that value takes precedence, so re-exporting keeps the
                        // same topic GUID.
                        folder.Name = m.GUID.ToString();
                        

                        Guid _bcfGuid;
                        if(m.InternalPropertyTryGet("BcfGuid", out _bcfGuid))
                        {
                            folder.Name = _bcfGuid.ToString();
                        }


                        folder.markup = new bcf.Markup();
                        // Creation date ticks are relabelled as UTC without any conversion, so the
                        // stored clock value is written as is.
                        folder.markup.Topic = new bcf.Topic()
                        {
                            Title=m.Title,
                            CreationDate = (new DateTime(m.Created.Ticks, DateTimeKind.Utc)),
                            AssignedTo = m.Assigned,
                            Guid = folder.Name,
                            TopicStatus = m.Status.ToString(),
                            Priority = m.Priority.ToString()
                            };

                        // Splits a title of the form "title: description" when the marker's desc
                        // property matches the tail. Example: title "Pipe clash: duct hits beam"
                        // with desc "duct hits beam" gives title "Pipe clash" and Description
                        // "duct hits beam". If the tail does not match, the title is kept whole
                        // and no description is written.
                        if(folder.markup.Topic.Title!=null)
                        {
                            string description;
                            if(m.InternalPropertyTryGet("desc",out description))
                            {
                                string _description = ": "+description;
                                if(folder.markup.Topic.Title.EndsWith(_description))
                                {
                                    folder.markup.Topic.Title = folder.markup.Topic.Title.Substring(0,folder.markup.Topic.Title.Length-_description.Length);
                                    folder.markup.Topic.Description = description;
                                }
                            }
                        }

                        {
                            // Maps the four known statuses to BCF status words; any other status
                            // keeps the enum name set in the initializer.
                            switch(m.Status)
                            {
                            case Marker.StatusEnum.Open:
                                folder.markup.Topic.TopicStatus = "Open";
                                break;
                            case Marker.StatusEnum.InProgress:
                                folder.markup.Topic.TopicStatus = "Assigned";
                                break;
                            case Marker.StatusEnum.Solved:
                                folder.markup.Topic.TopicStatus = "Resolved";
                                break;
                            case Marker.StatusEnum.Closed:
                                folder.markup.Topic.TopicStatus = "Closed";
                                break;
                            }

                        }


                        {
                            // The modified date is the marker's Updated time; when that is unset,
                            // the latest of the cached per-field change times is used, and if all
                            // of those are unset too, no ModifiedDate is written.
                            DateTime t = m.Updated;
                            if(t == DateTime.MinValue)
                            {
                                if ( t < s.t_assigned )
                                    t = s.t_assigned;
                                if ( t < s.t_deadline )
                                    t = s.t_deadline;
                                if ( t < s.t_lines )
                                    t = s.t_lines;
                                if ( t < s.t_status )
                                    t = s.t_status;
                                if ( t < s.t_tags )
                                    t = s.t_tags;
                                if ( t < s.t_title )
                                    t = s.t_title;
                                if ( t < s.t_visibility )
                                    t = s.t_visibility;
                                if ( t < s.t_watchers )
                                    t = s.t_watchers;
                            }

                            if(t!=DateTime.MinValue)
                            {
                                folder.markup.Topic.ModifiedDate = new DateTime(t.Ticks,DateTimeKind.Utc);
                                folder.markup.Topic.ModifiedDateSpecified = true;
                            }
                        }
                        
                        // A deadline is written as the due date only when set, with its Specified
                        // flag raised alongside it, as for ModifiedDate.
                        if(m.Deadline != DateTime.MinValue)
                        {
                            folder.markup.Topic.DueDate = new DateTime(m.Deadline.Ticks, DateTimeKind.Utc);
                            folder.markup.Topic.DueDateSpecified = true;
                        }


                        // The creation author comes from the first Differences entry that changed
                        // the reporter field, preferring its previous value and falling back to
                        // its new value; without such an entry it is the current reporter.
                        // Example: a reporter changed from X to Y gives CreationAuthor X and
                        // ModifiedAuthor Y; with no change, only CreationAuthor is set, to the
                        // current reporter.
                        string author = null;
                        {
                            string last_author = m.Reporter;
                            if(s.comments != null && s.comments.Count > 0)
                            {
                                foreach( var sc in s.comments )
                                {
                                    if( sc.type == SMarker.Comment.CommentType.Differences)
                                    {
                                        if(sc.differences.HasFlag(Marker.Field.Reporter))
                                        {
                                            author = sc.prev_marker.reporter;
                                            if(string.IsNullOrEmpty(author))
                                                author = sc.new_marker.reporter;
                                            if(!string.IsNullOrEmpty(author))
                                                break;
                                        }
                                    }
                                }
                            }
                            if(author == null)
                                author = last_author;
                            if(!string.IsNullOrEmpty(author))
                            {
                                folder.markup.Topic.CreationAuthor = author;
                                if(!string.Equals(author,last_author))
                                    folder.markup.Topic.ModifiedAuthor = last_author;
                            }
                        }

                        // Both maps are keyed by the file name inside the topic folder, the view
                        // GUID plus .bcfv or .png; Dictionary.Add throws on a repeated name.
                        folder.viewpoints = new Dictionary<string, bcf.VisualizationInfo>();
                        folder.snapshots = new Dictionary<string, bcf.SnapShot>();

                        // viewpoints is the ordered list written to the markup; a viewpoint's
                        // Index is its position here, and text comments refer to it by that
                        // position until the references are resolved after the loop.
                        List<bcf.ViewPoint> viewpoints = new List<bcf.ViewPoint>();
                        List<bcf.Comment> comments = new List<bcf.Comment>();
                        // The base state becomes the first viewpoint unless the very first history
                        // entry is a non-empty markup comment, which then supplies its own
                        // viewpoint.
                        if(export_sub_markups || 
                            s.comments==null ||
                            s.comments.Count==0 ||
                            s.comments[0].type!=SMarker.Comment.CommentType.Markups || 
                            s.comments[0].markups==null || 
                            s.comments[0].markups.Count==0)
                        {
                            // GetState is called with -1 here and with a history index i below; a
                            // viewpoint is written only when the returned state has a camera.
                            var viewpointState = s.GetState(-1);
                            if(viewpointState.camera!=null)
                            {
                                // The view GUID is derived from the topic GUID with bcf_nextGuid,
                                // unless the state stores a BcfViewGuid, which overrides it.
                                string guid = bcf_nextGuid(new Guid(folder.Name)).ToString();
                                if(viewpointState.InternalPropertyTryGet("BcfViewGuid", out _bcfGuid))
                                {
                                    guid = _bcfGuid.ToString();
                                }

                                var viewpoint = new bcf.ViewPoint();
                                // A snapshot that cannot be located or read is left out, with the
                                // error logged; the viewpoint is still exported, just without a
                                // Snapshot reference.
                                if(viewpointState.snapshot!=null)
                                {
                                    bcf.SnapShot snapshot = null;
                                    string full_path=null;
                                    this.cache.GetSnapshotFile(s,viewpointState.snapshot,false,out full_path);
                                    if(!string.IsNullOrEmpty(full_path))
                                    {
                                        snapshot = new bcf.SnapShot();
                                        snapshot.stream = new ChunkedMemoryStream();
                                        try
                                        {
                                            this.bcf_loadSnapshotAsPng(full_path,snapshot.stream);

                                            string name = guid+".png";
                                            folder.snapshots.Add(name, snapshot);
                                            viewpoint.Snapshot = name;
                                        }
                                        catch(Exception e)
                                        {
                                            snapshot = null;
                                            Log.Write("{0}", e.ToString());
                                        }
                                    }
                                }

                                // viewpoint.bcfv
                                var res = await bcf_exportViewpointAsync(env, guid, viewpointState);
                                // A failed viewpoint export, for example from the environment's
                                // component export, aborts the whole export with that result.
                                if(!res.Result.IsOk)
                                    return res.Result;

                                bcf.VisualizationInfo info = res.VisualizationInfo;

                                {
                                    string name = guid+".bcfv";
                                    folder.viewpoints.Add(name,info);
                                    viewpoint.Viewpoint = name;
                                }

                                viewpoint.Guid = guid;
                                // Index records the viewpoint's position in the list, and
                                // IndexSpecified makes it part of the output.
                                viewpoint.Index = viewpoints.Count;
                                viewpoint.IndexSpecified = true;
                                viewpoints.Add(viewpoint);
                            }
                        }
                        // Walks the marker history in order; viewpoints are appended as they are
                        // found, so their order follows the history.
                        if( s.comments != null && s.comments.Count > 0 )
                        {
                            for( int n = s.comments.Count, i = 0; i < n; i++ )
                            {
                                SMarker.Comment sc = s.comments[i];
                                
                                if( sc.type == SMarker.Comment.CommentType.Text )
                                {
                                    // The viewpoint reference starts as the index of the last
                                    // viewpoint collected so far, written as a string, or "-1"
                                    // when none exists yet; it is turned into a real GUID after
                                    // the loop. A stored BcfViewGuid replaces it with an actual
                                    // GUID, which the later integer parse leaves alone.
                                    var comment = new bcf.Comment
                                    {
                                        Date = new DateTime(sc.created.Ticks, DateTimeKind.Utc),
                                        Author = sc.reporter,
                                        Comment1 = sc.text,
                                        Guid = sc.guid,
                                        Viewpoint = new bcf.CommentViewpoint(){ Guid = (viewpoints.Count-1).ToString() }
                                    };
                                    {
                                        if(sc.InternalPropertyTryGet("BcfGuid", out _bcfGuid))
                                        {
                                            comment.Guid = _bcfGuid.ToString();
                                        }
                                        if(sc.InternalPropertyTryGet("BcfViewGuid", out _bcfGuid))
                                        {
                                            comment.Viewpoint.Guid = _bcfGuid.ToString();
                                        }
                                    }
                                    comments.Add(comment);
                                }
                                else if( sc.type == SMarker.Comment.CommentType.Differences )
                                {
                                    // A Differences entry yields a viewpoint only when it changed
                                    // the camera or snapshot, and only if the next entry is not a
                                    // non-empty markup comment that will export the same view with
                                    // its annotated image.
                                    if(sc.new_marker.camera!=null || sc.new_marker.snapshot!=null)
                                    {
                                        if(export_sub_markups || i == s.comments.Count-1 ||
                                            s.comments[i+1].type!=SMarker.Comment.CommentType.Markups || 
                                            s.comments[i+1].markups==null  || 
                                            s.comments[i+1].markups.Count==0)
                                        {
                                            // The view GUID is the history entry's own GUID unless
                                            // the state stores a BcfViewGuid.
                                            var viewpointState = s.GetState(i);
                                            if(viewpointState.camera!=null)
                                            {
                                                string guid = sc.guid;
                                                if(viewpointState.InternalPropertyTryGet("BcfViewGuid", out _bcfGuid))
                                                {
                                                    guid = _bcfGuid.ToString();
                                                }

                                                // Skips a view whose .bcfv or .png name is already
                                                // in the folder, where Dictionary.Add would
                                                // otherwise throw for the repeated GUID.
                                                if(!folder.viewpoints.ContainsKey(guid+".bcfv")&&
                                                    !folder.snapshots.ContainsKey(guid+".png"))
                                                {

                                                    var viewpoint = new bcf.ViewPoint();
                                                    if(viewpointState.snapshot!=null)
                                                    {
                                                        bcf.SnapShot snapshot = null;
                                                        string full_path=null;
                                                        this.cache.GetSnapshotFile(s,viewpointState.snapshot,false,out full_path);
                                                        if(!string.IsNullOrEmpty(full_path))
                                                        {
                                                            snapshot = new bcf.SnapShot();
                                                            snapshot.stream = new ChunkedMemoryStream();
                                                            try
                                                            {
                                                                this.bcf_loadSnapshotAsPng(full_path,snapshot.stream);
                                                                string name = guid+".png";
                                                                folder.snapshots.Add(name, snapshot);
                                                                viewpoint.Snapshot = name;
                                                            }
                                                            catch(Exception e)
                                                            {
                                                                snapshot = null;
                                                                Log.Write("{0}", e.ToString());
                                                            }
                                                        }
                                                    }

                                                    // viewpoint.bcfv
                                                    var res = await bcf_exportViewpointAsync(env, guid, viewpointState);
                                                    // As for the base viewpoint, a failed viewpoint
                                                    // export ends the whole export with that result.
                                                    if(!res.Result.IsOk)
                                                        return res.Result;

                                                    bcf.VisualizationInfo info = res.VisualizationInfo;

                                                    {
                                                        string name = guid+".bcfv";
                                                        folder.viewpoints.Add(name,info);
                                                        viewpoint.Viewpoint = name;
                                                    }

                                                    viewpoint.Guid = guid;
                                                    viewpoint.Index = viewpoints.Count;
                                                    viewpoint.IndexSpecified = true;
                                                    viewpoints.Add(viewpoint);
                                                }
                                            }
                                        }
                                    }
                                }
                                else if( sc.type == SMarker.Comment.CommentType.Markups ) // markup
                                {
                                    // A markup comment's image comes from its attachment file
                                    // rather than from the state snapshot, while the state at that
                                    // entry provides the camera.
                                    if( sc.markups!=null && sc.markups.Count>0 )
                                    {
                                        var viewpointState = s.GetState(i);
                                        if(viewpointState.camera!=null)
                                        {
                                            string guid = sc.guid;

                                            string full_path = null;
                                            this.cache.GetAttachmentFile(s,sc,false,out full_path);
                                            if(!string.IsNullOrEmpty(full_path))
                                            {
                                                var viewpoint = new bcf.ViewPoint();

                                                bcf.SnapShot snapshot = new bcf.SnapShot();
                                                snapshot.stream = new ChunkedMemoryStream();
                                                // A load error or a repeated snapshot name is caught
                                                // here and logged, and the whole viewpoint is
                                                // skipped, not just its image; a non-Ok viewpoint
                                                // export still returns from the method.
                                                try
                                                {
                                                    this.bcf_loadSnapshotAsPng(full_path,snapshot.stream);
                                                    {
                                                        string name = guid+".png";
                                                        folder.snapshots.Add(name, snapshot);
                                                        viewpoint.Snapshot = name;
                                                    }


                                                    // viewpoint.bcfv
                                                    var res = await bcf_exportViewpointAsync(env, guid, viewpointState);
                                                    if(!res.Result.IsOk)
                                                        return res.Result;

                                                    bcf.VisualizationInfo info = res.VisualizationInfo;

                                                    {
                                                        string name = guid+".bcfv";
                                                        folder.viewpoints.Add(name,info);
                                                        viewpoint.Viewpoint = name;
                                                    }

                                                    viewpoint.Guid = guid;
                                                    viewpoint.Index = viewpoints.Count;
                                                    viewpoint.IndexSpecified = true;
                                                    viewpoints.Add(viewpoint);
                                                }
                                                catch(Exception e)
                                                {
                                                    Log.Write("{0}", e.ToString());
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The newest viewpoint becomes the topic's default view: its data moves
                        // under the fixed names viewpoint.bcfv and snapshot.png and the list entry
                        // is renamed. Its Guid is kept, so comment references still match. A
                        // viewpoint without a snapshot gets no snapshot name.
                        if(viewpoints.Count>0)
                        {
                            var lastViewpoint = viewpoints[viewpoints.Count-1];
                            if(lastViewpoint.Viewpoint != "viewpoint.bcfv")
                            {
                                folder.viewpoints["viewpoint.bcfv"] = folder.viewpoints[lastViewpoint.Viewpoint]; // copy current viewpoint info
                                folder.viewpoints.Remove(lastViewpoint.Viewpoint); // remove obsolete viewpoint info
                                lastViewpoint.Viewpoint = "viewpoint.bcfv";

                                if(!string.IsNullOrEmpty(lastViewpoint.Snapshot))
                                {
                                    folder.snapshots["snapshot.png"] = folder.snapshots[lastViewpoint.Snapshot]; // copy current snapshot
                                    folder.snapshots.Remove(lastViewpoint.Snapshot); // remove obsolete snapshot
                                    lastViewpoint.Snapshot = "snapshot.png";
                                }
                            }
                            folder.markup.Viewpoints = viewpoints.ToArray();
                        }
                        // Resolves the provisional indexes: "2" becomes the GUID of the third
                        // viewpoint, while "-1" or any out-of-range index drops the reference; a
                        // GUID string fails the parse and stays as it is.
                        if( comments.Count > 0 )
                        {
                            foreach(var comment in comments)
                            {
                                int indx;
                                if( int.TryParse(comment.Viewpoint.Guid, out indx) )
                                {
                                    if( 0 <= indx && indx < viewpoints.Count )
                                        comment.Viewpoint.Guid = viewpoints[indx].Guid;
                                    else
                                        comment.Viewpoint = null;
                                }
                            }
                            folder.markup.Comment = comments.ToArray();
                        }


                        bcf.Folder prev_folder;
                        // When updating, each new viewpoint is matched by GUID against the old
                        // folder's list, and only the first match is used.
                        if(prev_folders.TryGetValue(folder.Name, out prev_folder))
                        {
                            // remove unnecessary viewpoints
                            foreach(var viewpoint in viewpoints)
                            {
                                for(int i=0;prev_folder.markup.Viewpoints!=null && i<prev_folder.markup.Viewpoints.Length;i++)
                                {
                                    var prev_viewpoint = prev_folder.markup.Viewpoints[i];
                                    if(viewpoint.Guid==prev_viewpoint.Guid)
                                    {
                                        // The same GUID and file name means the old markup already
                                        // references a file of that name, so the new visualization
                                        // data is dropped from the folder while the markup keeps
                                        // referring to the name.
                                        if(viewpoint.Viewpoint == prev_viewpoint.Viewpoint)
                                            folder.viewpoints.Remove(viewpoint.Viewpoint);
                                        else if(prev_viewpoint.Viewpoint == "viewpoint.bcfv")
                                        {
                                            // When the old default view is now stored under a GUID
                                            // name, the old file's data is reused under the new
                                            // name in place of the freshly exported data.
                                            folder.viewpoints[viewpoint.Viewpoint] = prev_folder.viewpoints[prev_viewpoint.Viewpoint];
                                        }


                                        // The new snapshot is kept when it has no name or its name
                                        // differs from the old one; only a matching name removes
                                        // it, mirroring the viewpoint rule.
                                        if(string.IsNullOrEmpty(viewpoint.Snapshot)?true:viewpoint.Snapshot != prev_viewpoint.Snapshot)
                                            break;

                                        folder.snapshots.Remove(viewpoint.Snapshot);
                                        break;
                                    }
                                }
                            }

                            // copy aux attributes
                            folder.markup.Header = prev_folder.markup.Header;
                            // Topic type and index are taken over from the old folder, since this
                            // export does not produce them; the index is copied only if it was set
                            // there.
                            folder.markup.Topic.TopicType = prev_folder.markup.Topic.TopicType;
                            if(prev_folder.markup.Topic.IndexSpecified)
                            {
                                folder.markup.Topic.Index = prev_folder.markup.Topic.Index;
                                folder.markup.Topic.IndexSpecified = true;
                            }
                        }
                        
                        // Folders are appended in export order, and a skipped marker adds nothing.
                        bcfFile.folders.Add(folder);
                    }
                    
                    // Reached only when every marker was processed without a cancel or failure.
                    progress.set(1);
                }
                catch(Exception e)
                {
                    Log.Write(e.ToString());
                    return new ResultInfo(Result.UnexpectedError, e.Message, e);
                }

                return ResultInfo.Ok;
            }

            /// <summary>
            /// Writes the image at full_path into stream as PNG and rewinds the stream to 0 for the
            /// reader. A file longer than 4 bytes whose first four bytes are 0x89 'P' 'N' 'G', the
            /// start of the PNG signature, is copied byte for byte. Anything else, including files
            /// of 4 bytes or fewer, is treated as raw data and converted by Utils.ConvertToPng. The
            /// source file is closed on return, and also on error.
            /// </summary>
            void bcf_loadSnapshotAsPng(string full_path, Stream stream)
            {
                using(FileStream file_v = new FileStream(full_path, FileMode.Open, FileAccess.Read))
                {
                    bool raw = true;
                    if(file_v.Length>4)
                    {
                        //check PNG signature
                        for(;;)
                        {
                            if(file_v.ReadByte()!=0x89)
                                break;

                            if(file_v.ReadByte()!='P')
                                break;

                            if(file_v.ReadByte()!='N')
                                break;

                            if(file_v.ReadByte()!='G')
                                break;
                            raw = false;
                            break;
                        }
                        // Rewinds so that both the copy and the conversion see the whole file,
                        // signature included.
                        file_v.Position=0;
                    }
                        
                    if(raw)
                    {
                        // convert dat to png
                        Utils.ConvertToPng(file_v, stream);
                    }
                    else
                    {
                        // copy png
                        StreamUtils.Copy(file_v,stream,new byte[0xDD3C]);
                    }
                    stream.Position=0;
                }
            }
            
            /// <summary>
            /// Pairs the outcome of a viewpoint export with its data; VisualizationInfo is left
            /// null when Result is not Ok.
            /// </summary>
            struct bcf_exportViewpointResult
            {
                public ResultInfo Result;
                public bcf.VisualizationInfo VisualizationInfo;
            };


            /// <summary>
            /// Builds the .bcfv content for one marker state. Camera and section cuts first go
            /// through the bind transform when a valid one exists. They are then mapped to BCF axes
            /// as (-x, -z, y) and scaled from feet to metres, while directions are normalised and
            /// not scaled. Components come from env when it is given, otherwise from a neutral
            /// default; a failed environment export is returned as the result with no data.
            /// </summary>
            async Task<bcf_exportViewpointResult> bcf_exportViewpointAsync(IEnvBCF env, string guid, SMarker state_s)
            {
                Marker state_m = new Marker(state_s, false, true);
                BindTransform bind;
                // isValidBind tells createWorldBind and getSectioncutsWorldBind whether bind can
                // be applied.
                bool isValidBind = Marker.api.GetBindTransform(state_m.bind3d, out bind);
                SMarker.CameraTransform camera = state_m.Camera.createWorldBind(isValidBind, bind);
                List<SMarker.Plane> sectioncuts = Marker.getSectioncutsWorldBind(state_m.Sectioncuts, isValidBind, bind);
                
                var viewpoint = new bcf.VisualizationInfo();
                viewpoint.Guid = guid;
                
                // With no camera, the visualization gets neither camera element.
                if( camera != null )
                {
                    if(camera.type==SMarker.CameraTransform.CameraType.Perspective)
                    {
                        viewpoint.PerspectiveCamera = new bcf.PerspectiveCamera();
                        // Axis remap example: a bind position of (10, 5, 20) ft becomes (-10, -20,
                        // 5) ft and then (-3.048, -6.096, 1.524) m.
                        Vector3d position = new Vector3d{x= -camera.position_bind.x ,y= -camera.position_bind.z,z=camera.position_bind.y};
                        Vector3 forward = new Vector3{x= -camera.forward_bind.x,y= -camera.forward_bind.z,z=camera.forward_bind.y};
                        Vector3 up = new Vector3{x= -camera.up_bind.x,y= -camera.up_bind.z,z=camera.up_bind.y};

                        var bcfCamera = viewpoint.PerspectiveCamera;
                        bcfCamera.CameraViewPoint = new bcf.Point{X=Foot2M(position.x),Y=Foot2M(position.y),Z=Foot2M(position.z)};
                        
                        bcfCamera.CameraDirection = new bcf.Direction{X=forward.x, Y=forward.y, Z=forward.z}.Normalise();
                        bcfCamera.CameraUpVector = new bcf.Direction{X=up.x, Y=up.y, Z=up.z}.Normalise();
                        // The field of view is copied unchanged, with no unit conversion.
                        bcfCamera.FieldOfView = camera.fov;
                    }
                    else
                    {
                        viewpoint.OrthogonalCamera = new bcf.OrthogonalCamera();
                        Vector3d position = new Vector3d{x= -camera.position_bind.x ,y= -camera.position_bind.z,z=camera.position_bind.y};
                        Vector3 forward = new Vector3{x= -camera.forward_bind.x,y= -camera.forward_bind.z,z=camera.forward_bind.y};
                        Vector3 up = new Vector3{x= -camera.up_bind.x,y= -camera.up_bind.z,z=camera.up_bind.y};

                        var bcfCamera = viewpoint.OrthogonalCamera;
                        bcfCamera.CameraViewPoint = new bcf.Point{X=Foot2M(position.x),Y=Foot2M(position.y),Z=Foot2M(position.z)};
                        
                        bcfCamera.CameraDirection = new bcf.Direction{X=forward.x, Y=forward.y, Z=forward.z}.Normalise();
                        bcfCamera.CameraUpVector = new bcf.Direction{X=up.x, Y=up.y, Z=up.z}.Normalise();
                        // The orthogonal view-to-world scale is a length, so it is converted to
                        // metres like the position.
                        bcfCamera.ViewToWorldScale = Foot2M(camera.viewToWorldScale);
                    }
                }

                // Lines are read from the raw state, not through the bind transform, and each end
                // point gets the same (-x, -z, y) remap and metre conversion.
                var lines = state_s.lines;
                if( lines!=null && lines.Count>0 )
                {
                    viewpoint.Lines = new bcf.Line[lines.Count];
                    for(int i=0;i<lines.Count;i++)
                        viewpoint.Lines[i] = new bcf.Line { StartPoint = new bcf.Point{ X = -Foot2M(lines[i].start.x), Y = -Foot2M(lines[i].start.z), Z = Foot2M(lines[i].start.y) }, EndPoint = new bcf.Point { X = -Foot2M(lines[i].end.x), Y = -Foot2M(lines[i].end.z), Z = Foot2M(lines[i].end.y) } };
                }
                // With an environment, components come from its visual export, and a failure there
                // is passed back without a visualization.
                if(env!=null)
                {
                    var res = await env.ExportVisualAsync(state_m);
                    if(!res.Result.IsOk)
                    {
                        return new bcf_exportViewpointResult{Result=res.Result};
                    }

                    viewpoint.Components = res.Components;
                }
                else
                {
                    // Without an environment, a default component set is written: spaces shown,
                    // space boundaries and openings hidden, nothing selected, every component
                    // visible with no exceptions, and no colouring; each value has its Specified
                    // flag set to true.
                    viewpoint.Components = new bcf.Components();
                    viewpoint.Components.ViewSetupHints = new bcf.ViewSetupHints{
                        SpacesVisible = true,
                        SpacesVisibleSpecified = true,
                        SpaceBoundariesVisible = false,
                        SpaceBoundariesVisibleSpecified = true,
                        OpeningsVisible = false,
                        OpeningsVisibleSpecified = true
                    };
                    viewpoint.Components.Selection = new bcf.Component[0];
                    viewpoint.Components.Visibility = new bcf.ComponentVisibility {DefaultVisibility = true
                        , DefaultVisibilitySpecified = true
                        , Exceptions = new bcf.Component[0]
                    };
                    viewpoint.Components.Coloring = new bcf.ComponentColoringColor[0];
                }
                

                // Each section cut is negated first. The direction is then the (-x, -z, y) remap
                // of the negated normal, and the location is the remap of the negated normal times
                // minus the negated distance. Example: normal (0, 1, 0) with dist 10 gives
                // direction (0, 0, -1) and location (0, 0, -10) ft, written as (0, 0, -3.048) m.
                if(sectioncuts!=null && sectioncuts.Count>0)
                {
                    viewpoint.ClippingPlanes = new bcf.ClippingPlane[ sectioncuts.Count ];
                    for(int i =0;i<sectioncuts.Count;i++)
                    {
                        var p = sectioncuts[i];
                        var plane = new SMarker.Plane{ 
                            normal_bind = new Vector3{
                                x = -p.normal_bind.x, 
                                y = -p.normal_bind.y,
                                z = -p.normal_bind.z
                            },
                            dist_bind = -p.dist_bind
                        };
                        
                        Vector3 normal = new Vector3
                        { 
                            x = -plane.normal_bind.x, 
                            y = -plane.normal_bind.z,
                            z = plane.normal_bind.y
                        }.Normalise();
                        Vector3d loc = new Vector3d
                        {
                            x = -(plane.normal_bind.x * -plane.dist_bind),
                            y = -(plane.normal_bind.z * -plane.dist_bind),
                            z = (plane.normal_bind.y * -plane.dist_bind)
                        };

                        viewpoint.ClippingPlanes[i] = new bcf.ClippingPlane
                        { 
                            Direction = new bcf.Direction
                            {
                                X = normal.x,
                                Y = normal.y,
                                Z = normal.z
                            }.Normalise(),
                            Location = new bcf.Point{ X = Foot2M(loc.x), Y = Foot2M(loc.y), Z = Foot2M(loc.z)}
                        };
                        
                    }
                }
                


                // An Ok result carrying the finished visualization.
                return new bcf_exportViewpointResult{Result=ResultInfo.Ok,VisualizationInfo=viewpoint};
            }

        /// <summary>
        /// Loads the archive, hands it to bcf_import, and adds the entries rejected while loading
        /// to the import's own rejected count before logging the totals; a load failure returns
        /// IOError and no import takes place.
        /// </summary>
        public ImportFromBCFResult ImportFromBCF(IEnvBCF env, string file_name, ProgressAsyncInterface progress)
        {
            Log.Write("ImportFromBCF {0}",file_name);
            
            bcf.BCFFile bcf = new bcf.BCFFile();
            int rejected;
            if(!bcf.Load(file_name,out rejected))
                return new ImportFromBCFResult{ Result = new ResultInfo(Result.IOError) };

                
            // Path.GetFileName strips the directories, so only the bare file name is passed on.
            var res = bcf_import(env, Path.GetFileName(file_name), bcf, progress);
            res.Stats.Rejected += rejected;
            Log.Write("ImportFromBCF {0}: created {1}, updated {2}, rejected {3}",file_name,res.Stats.Created,res.Stats.Updated,res.Stats.Rejected);

            return res;
        }


        /// <summary>
        /// Builds the tag list for an imported topic: "BCF" first, then the file name, then each
        /// topic label in order. Labels are added without any check, so a label equal to "BCF" or
        /// to the file name appears twice; a topic without labels gets just the two fixed tags.
        /// </summary>
        List<string> bcf_tags(string file_name, bcf.Topic topic)
        {
            List<string> tags = new List<string>();
            tags.Add("BCF");
            tags.Add(file_name);
            if(topic.Labels!=null)
            {
                foreach(var s in topic.Labels)
                    tags.Add(s);
            }
            return tags;
        }

    }
}
