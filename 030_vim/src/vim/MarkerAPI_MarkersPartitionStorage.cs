/*
 * Reads and writes markers kept in a ZIP archive under the ".markers3/" prefix, with one folder
 * per marker named by its GUID. The marker record sits at "<guid>/marker", and snapshots, comment
 * attachments and visual-operation files sit beside it. Create or Open builds an instance that
 * holds a ralveto.ZipManager until Dispose. Markers are read either all at once with Load or
 * lazily through the enumerator, and both take the folder names from entry paths. Writes go
 * through replaceEntry, and Flush commits the queued updates to the archive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;

namespace vim
{
    public partial class MarkerAPI 
    {
        private class vimmrk : IEnumerable<SMarker>, IDisposable
        {
            ralveto.ZipManager zipManager = null;
            private vimmrk() { }

            // - access

            private bool existEntry(string path)
            {
                // Every path passed to these helpers is relative to markers_folder.
                return zipManager.IsEntryExist(markers_folder + path);
            }

            private System.IO.Stream extractStream(string path)
            {
                DateTime lastModified;
                long size;
                // The last-modified time and size reported by the archive are discarded.
                return zipManager.ExtractFileToChunkedStream(markers_folder + path, out lastModified, out size, false);
            }

            private void replaceEntry(string path, System.IO.Stream stream, bool disposeStream = false, Action<System.IO.Stream> writeFunc = null)
            {
                zipManager.ReplaceFileInZIP(markers_folder + path, stream, null, disposeStream, writeFunc);
            }

            private void commitUpdates()
            {
                zipManager.CommitUpdates();
            }

            /// <summary>
            /// The folder name is the path segment between the prefix and the next '/'. Example:
            /// ".markers3/abc/marker" gives "abc", while ".markers3/readme" has no further slash
            /// and is ignored. The dictionary only serves as a set, and the result keeps first-seen
            /// order.
            /// </summary>
            private List<String> getMarkerDirs()
            {
                var res = new List<String>();
                var check_duplicate = new Dictionary<String, String>(0);

                foreach(ICSharpCode.SharpZipLib.Zip.ZipEntry item in zipManager.zipFile)
                {
                    var name = item.Name;
                    if (name.StartsWith(markers_folder))
                    {
                        int pos = name.IndexOf('/', markers_folder.Length);
                        if (pos > 0)
                        {
                            var folder = name.Substring(markers_folder.Length, pos - markers_folder.Length);
                            if (!check_duplicate.ContainsKey(folder))
                            {
                                res.Add(folder);
                                check_duplicate.Add(folder, folder);
                            }
                        }
                    }
                }
                return res;
            }




            private static readonly string markers_folder = ".markers3/";


            // - load

            public List<SMarker> Load()
            {
                List<SMarker> result = new List<SMarker>();

                var folders = getMarkerDirs();
                if (folders != null)
                {
                    foreach (var folder in folders)
                    {
                        try
                        {
                            // Parsing the folder name as a GUID only validates it; a folder whose
                            // name is not a GUID throws, is logged and is skipped.
                            Guid guid = new Guid(folder);

                            using (var stream = extractStream(folder + "/marker"))
                            {
                                if (stream != null)
                                {
                                    var s = SMarker.Deserialize(stream);
                                    // fromStorage turns the deserialized record into its in-memory
                                    // form; Save wraps serialization in the matching toStorage and
                                    // fromStorage calls.
                                    s.fromStorage();

                                    result.Add(s);
                                }
                                else Log.Write("Failed OpenEntry '{0}' : stream is null", folder + "/marker");
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Write("Failed open marker '{1}' [{0}]", e.Message, folder);
                            continue;
                        }
                    }
                }

                return result;
            }

            public IEnumerator<SMarker> GetEnumerator()
            {
                return new MyEnumerator(this);
            }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
            

            /// <summary>
            /// Lazily yields the same markers as Load. The processed set makes sure each folder is
            /// read once even though many entries share it, and a folder that fails to read is
            /// skipped while the search continues.
            /// </summary>
            private class MyEnumerator : IEnumerator<SMarker>
            {
                private vimmrk THIS;
                public MyEnumerator (vimmrk _THIS)
                {
                    THIS = _THIS;
                    enumerator = THIS.zipManager.GetEnumerator();

                }

                System.Collections.Generic.IEnumerator<ICSharpCode.SharpZipLib.Zip.ZipEntry> enumerator;
                /// <summary>
                /// Stays null until MoveNext finds a readable marker.
                /// </summary>
                SMarker cur = null;
                HashSet<string> processed = new HashSet<string>();

                public bool MoveNext()
                {
                    while (enumerator.MoveNext())
                    {
                        var item = enumerator.Current;
                        var name = item.Name;

                        if (name.StartsWith(markers_folder))
                        {
                            int pos = name.IndexOf('/', markers_folder.Length);
                            if (pos > 0)
                            {
                                var folder = name.Substring(markers_folder.Length, pos - markers_folder.Length);
                                if (!processed.Contains(folder))
                                {
                                    processed.Add(folder);

                                    cur = null;
                                    try
                                    {
                                        Guid guid = new Guid(folder);

                                        using (var stream = THIS.extractStream(folder + "/marker"))
                                        {
                                            if (stream != null)
                                            {
                                                var s = SMarker.Deserialize(stream);
                                                s.fromStorage();

                                                cur = s;
                                            }
                                            else Log.Write("Failed OpenEntry '{0}' : stream is null", folder + "/marker");
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Write("Failed open marker '{1}' [{0}]", e.Message, folder);
                                        continue;
                                    }

                                    if (cur != null) return true;
                                }
                            }
                        }

                    }
                    return false;
                }

                public void Reset()
                {
                    // Clearing processed lets every marker be yielded again after Reset.
                    enumerator.Reset();
                    cur = null;
                    processed.Clear();
                }

                public SMarker Current
                {
                    get
                    {
                        return cur;
                    }
                }

                void IDisposable.Dispose()
                {
                    enumerator.Dispose();
                }

                object System.Collections.IEnumerator.Current
                {
                    get
                    {
                        return Current;
                    }
                }
            }


            // - save

            public void AddAttachment(SMarker s, SMarker.Comment sc, bool disposeStream = false)
            {
                // Attachments go to "<marker guid>/<comment guid>/<filename>", and the small
                // version gets a "small_" prefix on the file name. Each data field is set to null
                // after it is handed to replaceEntry.
                if (s == null || sc == null || string.IsNullOrEmpty(sc.filename)) return;

                string entry_path = s.guid + "/" + sc.guid + "/";

                if (sc.data_original != null)
                {
                    replaceEntry(entry_path + sc.filename, sc.data_original, disposeStream);
                    sc.data_original = null;
                }
                if (sc.data_small != null)
                {
                    replaceEntry(entry_path + "small_" + sc.filename, sc.data_small, disposeStream);
                    sc.data_small = null;
                }
            }

            public System.IO.Stream ExtractAttachment(SMarker s, SMarker.Comment sc, bool small)
            {
                if (s == null || sc == null || string.IsNullOrEmpty(sc.filename)) return null;
                // A small version is read only when the comment reports that one exists.
                if (small && !sc.ExistSmall()) return null;

                // The path built from the full file name is tried first; if no such entry exists,
                // the name from attachmentShortName is used instead.
                string entry_path = s.guid + "/" + sc.guid + "/" + (small ? "small_" : "") + sc.filename;

                // приоритет устаревшему варианту
                if (!existEntry(entry_path))
                    entry_path = s.guid + "/" + sc.guid + "/" + sc.attachmentShortName(small);

                return extractStream(entry_path);
            }

            public void AddSnapshot(SMarker s, bool disposeStream = false)
            {
                AddSnapshot(s, s.snapshot, disposeStream);
            }

            public void AddSnapshot(SMarker s, SMarker.Snapshot snapshot, bool disposeStream = false)
            {
                // Snapshots sit directly in the marker folder as "<guid>/<filename>" and
                // "<guid>/small_<filename>", and each data field is cleared once it has been
                // queued.
                if (snapshot == null) return;

                if (snapshot.data_original != null)
                {
                    replaceEntry(s.guid + "/" + snapshot.filename, snapshot.data_original, disposeStream);
                    snapshot.data_original = null;
                }
                if (snapshot.data_small != null)
                {
                    replaceEntry(s.guid + "/small_" + snapshot.filename, snapshot.data_small, disposeStream);
                    snapshot.data_small = null;
                }
            }

            public System.IO.Stream ExtractSnapshot(SMarker s, bool small)
            {
                return ExtractSnapshot(s, (s != null ? s.snapshot : null), small);
            }

            public System.IO.Stream ExtractSnapshot(SMarker s, SMarker.Snapshot snapshot, bool small)
            {
                if (s == null || snapshot == null) return null;

                return extractStream(s.guid + "/" + (small ? "small_" : "") + snapshot.filename);
            }

            private void add(SMarker s, string local_file_name, System.IO.Stream stream, bool disposeStream = false)
            {

                // Does nothing when the marker is null, the name is empty or the stream is null.
                if (s == null || string.IsNullOrEmpty(local_file_name) || stream == null) return;

                replaceEntry(s.guid + "/" + local_file_name, stream, disposeStream);
            }

            private System.IO.Stream extract(SMarker s, string local_file_path)
            {
                if (s == null || string.IsNullOrEmpty(local_file_path)) return null;

                return extractStream(s.guid + "/" + local_file_path);
            }

            public void AddVO(SMarker s, SMarker.VisualOperations vo, System.IO.Stream stream, bool disposeStream = false)
            {
                // A null vo becomes a null file name, so add writes nothing.
                add(s, (vo != null ? vo.file_name : null), stream, disposeStream);
            }

            public System.IO.Stream ExtractVO(SMarker s, SMarker.VisualOperations vo)
            {
                return extract(s, (vo != null ? vo.file_name : null));
            }
            
            public void Save(List<SMarker> markersList)
            {
                // Each marker replaces its "<guid>/marker" entry; the stream argument is null
                // because the callback writes the content.
                foreach (var marker in markersList)
                {
                    // The entry is written through a callback that serializes straight into the
                    // archive stream. toStorage and fromStorage bracket the write so the marker
                    // returns to its in-memory form even if serialization fails; failures are
                    // logged and passed on to the caller.
                    replaceEntry(marker.guid + "/marker", null, true, (System.IO.Stream stream) =>
                    {
                        try
                        {
                            marker.toStorage();

                            SMarker.Serialize(stream, marker);
                        }
                        catch (Exception e)
                        {
                            Log.Write("{0}", e.ToString());
                            throw;
                        }
                        finally
                        {
                            marker.fromStorage();
                        }
                    });
                }
            }

            

            public void Flush()
            {
                // Commits the updates queued by replaceEntry.
                commitUpdates();
            }


            // - create

            public static vimmrk Create(string filePath)
            {
                var pp = new vimmrk();
                pp.zipManager = new ralveto.ZipManager(null);
                // Creates a new archive stamped with the current local time.
                pp.zipManager.CreateNewZIP(filePath, DateTime.Now, true);
                return pp;
            }

            public static vimmrk Open(string filePath)
            {
                var pp = new vimmrk();
                pp.zipManager = new ralveto.ZipManager(null);
                // Opens an existing archive with read access.
                pp.zipManager.OpenZip(filePath, System.IO.FileAccess.Read, true);
                return pp;
            }

            // == IDisposable Support ========================================================================

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // zipManager is set to null after disposal, so a second Dispose does nothing.
                    if (zipManager != null)
                    {
                        zipManager.Dispose();
                        zipManager = null;
                    }
                }                               
            }
        }
    }
}
