/*
 * Reads, writes and patches zipped BCF issue archives. BCFFile.Load scans entry names to find
 * top-level folders, and each Folder then pulls its markup.bcf plus the viewpoint XML and snapshot
 * images it references into memory. Save builds a new archive from those objects, and Update
 * rewrites the same entries inside an existing archive through ZipManager. XML parts are
 * serialized with XmlSerializer into in-memory streams through NoCloseStreamWriter, so the streams
 * stay open for the zip code to read. A 16 KB buffer held by BCFFile is lent to every copy during
 * one Load or Save and dropped afterwards.
 */
using Amazon.Util;
using amazon.lib;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using MindTouch.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using ralveto;

namespace bcf
{
    /// <summary>
    /// One image entry copied fully into memory, so it stays readable after the zip file is closed.
    /// </summary>
    public class SnapShot
    {
        public ChunkedMemoryStream stream;
        public void Load(ZipFile zipFile, ZipEntry zipEntry, byte[] tmpBuf)
        {
            this.stream = new ChunkedMemoryStream();
            using (var str = zipFile.GetInputStream(zipEntry))
            {
                // tmpBuf is only scratch space for the copy, and the caller shares one buffer
                // across all entries.
                StreamUtils.Copy(str, this.stream, tmpBuf);
                // Rewinds so that Save and Update, which pass this stream on without seeking, read
                // the image from its first byte.
                this.stream.Position = 0;
            }
        }
    }

    /// <summary>
    /// StreamWriter that leaves its target stream open when disposed. XML can then be written into
    /// a memory stream that is rewound and handed to the zip code.
    /// </summary>
    public class NoCloseStreamWriter : StreamWriter
    {
        public NoCloseStreamWriter(Stream stream, Encoding encoding)
            : base(stream, encoding)
        {
        }
        protected override void Dispose(bool disposing)
        {
            // Passing false skips the stream close that StreamWriter performs on a disposing call.
            // It also skips the final flush, so every caller flushes explicitly before its using
            // block ends.
            base.Dispose(false);
        }
    }

    /// <summary>
    /// One topic folder of the archive, and Name is the path prefix of all its entries. After Load,
    /// either viewpoints and snapshots are filled (the markup lists viewpoints) or the single
    /// viewpoint and snapshot are, never both.
    /// </summary>
    public class Folder
    {
        public string Name;
        public Markup markup;
        public VisualizationInfo viewpoint;
        public SnapShot snapshot;

        /// <summary>
        /// Keyed by the file name the markup gives, relative to the folder, and Save and Update
        /// reuse each key as the entry name.
        /// </summary>
        public Dictionary<string, VisualizationInfo> viewpoints;
        public Dictionary<string, SnapShot> snapshots;

        //================================================================================
        // Load
        //--------------------------------------------------------------------------------
        public void Load(ZipFile zipFile, byte[] tmpBuf)
        {
            // Without a markup.bcf entry, markup stays null and the method returns below with no
            // viewpoints or snapshots loaded. BCFFile.Load still keeps such a folder.
            ZipEntry zipEntry = zipFile.GetEntry(this.Name + "/markup.bcf");
            if (zipEntry != null)
            {
                XmlSerializer sz = new XmlSerializer(typeof(Markup));
                using (Stream str = zipFile.GetInputStream(zipEntry))
                    this.markup = (Markup)sz.Deserialize(str);
            }

            if (this.markup == null)
                return;

            // When the markup lists viewpoints, only the files it names are read. Otherwise the
            // fixed names viewpoint.bcfv and snapshot.png are tried.
            if (this.markup.Viewpoints != null && 0 < this.markup.Viewpoints.Length)
            {
                // Capacity is only a hint, because entries with empty or repeated file names leave
                // the maps smaller.
                this.viewpoints = new Dictionary<string, VisualizationInfo>(this.markup.Viewpoints.Length);
                this.snapshots = new Dictionary<string, SnapShot>(this.markup.Viewpoints.Length);

                for (int i = 0; i < this.markup.Viewpoints.Length; i++)
                {
                    var viewpoint = this.markup.Viewpoints[i];
                    if (!string.IsNullOrEmpty(viewpoint.Viewpoint))
                    {
                        // A file named by several markup viewpoints is read once. For example, two
                        // viewpoints both naming "v1.bcfv" yield one map entry.
                        if (!this.viewpoints.ContainsKey(viewpoint.Viewpoint))
                        {
                            ZipEntry viewpointEntry = zipFile.GetEntry(this.Name + "/" + viewpoint.Viewpoint);
                            // A named file missing from the archive is skipped silently, so the
                            // map can hold fewer entries than the markup lists.
                            if (viewpointEntry != null)
                            {
                                XmlSerializer sz = new XmlSerializer(typeof(VisualizationInfo));
                                VisualizationInfo visualizationInfo = null;
                                using (Stream str = zipFile.GetInputStream(viewpointEntry))
                                    visualizationInfo = (VisualizationInfo)sz.Deserialize(str);

                                this.viewpoints.Add(viewpoint.Viewpoint, visualizationInfo);
                            }
                        }
                    }

                    // Snapshot names are handled separately from the viewpoint file of the same
                    // item, so an item can add a snapshot without a viewpoint, or the reverse.
                    if (!string.IsNullOrEmpty(viewpoint.Snapshot))
                    {
                        if (!this.snapshots.ContainsKey(viewpoint.Snapshot))
                        {
                            ZipEntry snapshotEntry = zipFile.GetEntry(this.Name + "/" + viewpoint.Snapshot);
                            if (snapshotEntry != null)
                            {
                                SnapShot snapshot = new SnapShot();
                                snapshot.Load(zipFile, snapshotEntry, tmpBuf);
                                this.snapshots.Add(viewpoint.Snapshot, snapshot);
                            }
                        }
                    }
                }
            }
            else
            {
                // Either fixed entry may be missing, and its field then stays null.
                zipEntry = zipFile.GetEntry(this.Name + "/viewpoint.bcfv");
                if (zipEntry != null)
                {
                    XmlSerializer sz = new XmlSerializer(typeof(VisualizationInfo));
                    using (Stream str = zipFile.GetInputStream(zipEntry))
                        this.viewpoint = (VisualizationInfo)sz.Deserialize(str);
                }

                zipEntry = zipFile.GetEntry(this.Name + "/snapshot.png");
                if (zipEntry != null)
                {
                    this.snapshot = new SnapShot();
                    this.snapshot.Load(zipFile, zipEntry, tmpBuf);
                }
            }
        }

        //================================================================================
        // Save
        //--------------------------------------------------------------------------------
        public void Save(ZipFile zipFile, byte[] tmpBuf)
        {
            // Each non-null part becomes one Deflated entry under the folder name. Parts left null
            // by Load are not written.
            if (this.markup != null)
            {
                // A null Header becomes an empty array before serializing, and this change stays
                // on the in-memory markup object.
                if (this.markup.Header == null)
                    this.markup.Header = new HeaderFile[0];

                // The serializer writes into dataSource.stream through the non-closing writer. The
                // stream is then rewound so the zip reads the XML from its start.
                StreamDataSource dataSource = new StreamDataSource(null, tmpBuf);
                XmlSerializer sz = new XmlSerializer(typeof(Markup));
                using (NoCloseStreamWriter sw = new NoCloseStreamWriter(dataSource.stream, Encoding.UTF8))
                {
                    sz.Serialize(sw, this.markup);
                    sw.Flush();
                }
                dataSource.stream.Position = 0;
                // The entry path is the folder name plus the part name. For example, folder "abc"
                // gives "abc/markup.bcf", which is the path Load looks for.
                zipFile.Add(dataSource, this.Name + "/" + "markup.bcf", CompressionMethod.Deflated);
            }

            if (this.viewpoint != null)
            {
                StreamDataSource dataSource = new StreamDataSource(null, tmpBuf);
                XmlSerializer sz = new XmlSerializer(typeof(VisualizationInfo));
                using (NoCloseStreamWriter sw = new NoCloseStreamWriter(dataSource.stream, Encoding.UTF8))
                {
                    sz.Serialize(sw, this.viewpoint);
                    sw.Flush();
                }
                dataSource.stream.Position = 0;
                zipFile.Add(dataSource, this.Name + "/" + "viewpoint.bcfv", CompressionMethod.Deflated);
            }

            if (this.snapshot != null)
            {
                // The loaded image stream is passed on as it is, without rewinding. It relies on
                // being at position 0, where SnapShot.Load leaves it.
                StreamDataSource dataSource = new StreamDataSource(this.snapshot.stream, tmpBuf);
                zipFile.Add(dataSource, this.Name + "/" + "snapshot.png", CompressionMethod.Deflated);
            }

            if (this.viewpoints != null)
            {
                // Each map key becomes the entry name under the folder, so the files keep the
                // names the markup references.
                foreach (var viewpoint in this.viewpoints)
                {
                    string name = viewpoint.Key;
                    VisualizationInfo viewInfo = viewpoint.Value;

                    StreamDataSource dataSource = new StreamDataSource(null, tmpBuf);
                    XmlSerializer sz = new XmlSerializer(typeof(VisualizationInfo));
                    using (NoCloseStreamWriter sw = new NoCloseStreamWriter(dataSource.stream, Encoding.UTF8))
                    {
                        sz.Serialize(sw, viewInfo);
                        sw.Flush();
                    }
                    dataSource.stream.Position = 0;
                    zipFile.Add(dataSource, this.Name + "/" + name, CompressionMethod.Deflated);

                }
            }

            if (this.snapshots != null)
            {
                // Same as the single snapshot: each stream is added from its current position.
                foreach (var snapshot in this.snapshots)
                {
                    string name = snapshot.Key;
                    SnapShot shotShot = snapshot.Value;
                    StreamDataSource dataSource = new StreamDataSource(shotShot.stream, tmpBuf);
                    zipFile.Add(dataSource, this.Name + "/" + name, CompressionMethod.Deflated);
                }
            }
        }

        /// <summary>
        /// Writes the same parts as Save, but as replacements through the manager in an archive
        /// that is already open. BCFFile.Update commits them after all folders have run.
        /// </summary>
        public void Update(ZipManager manager)
        {
            if (this.markup != null)
            {
                // As in Save, a null Header is replaced on the markup object itself.
                if (this.markup.Header == null)
                    this.markup.Header = new HeaderFile[0];

                // Serialized into a fresh memory stream, which is rewound before it is handed to
                // the manager.
                ChunkedMemoryStream stream = new ChunkedMemoryStream();
                XmlSerializer sz = new XmlSerializer(typeof(Markup));
                using (NoCloseStreamWriter sw = new NoCloseStreamWriter(stream, Encoding.UTF8))
                {
                    sz.Serialize(sw, this.markup);
                    sw.Flush();
                }
                stream.Position = 0;
                manager.ReplaceFileInZIP(this.Name + "/" + "markup.bcf", stream, null);
            }

            if (this.viewpoint != null)
            {
                ChunkedMemoryStream stream = new ChunkedMemoryStream();
                XmlSerializer sz = new XmlSerializer(typeof(VisualizationInfo));
                using (NoCloseStreamWriter sw = new NoCloseStreamWriter(stream, Encoding.UTF8))
                {
                    sz.Serialize(sw, this.viewpoint);
                    sw.Flush();
                }
                stream.Position = 0;
                manager.ReplaceFileInZIP(this.Name + "/" + "viewpoint.bcfv", stream, null);
            }

            if (this.snapshot != null)
            {
                // The image stream is handed over without rewinding, so it must still be at its
                // start.
                manager.ReplaceFileInZIP(this.Name + "/" + "snapshot.png", this.snapshot.stream, null);
            }

            if (this.viewpoints != null)
            {
                foreach (var viewpoint in this.viewpoints)
                {
                    string name = viewpoint.Key;
                    VisualizationInfo viewInfo = viewpoint.Value;

                    ChunkedMemoryStream stream = new ChunkedMemoryStream();
                    XmlSerializer sz = new XmlSerializer(typeof(VisualizationInfo));
                    using (NoCloseStreamWriter sw = new NoCloseStreamWriter(stream, Encoding.UTF8))
                    {
                        sz.Serialize(sw, viewInfo);
                        sw.Flush();
                    }
                    stream.Position = 0;
                    // Each viewpoint is replaced under the key it was loaded with.
                    manager.ReplaceFileInZIP(this.Name + "/" + name, stream, null);

                }
            }

            if (this.snapshots != null)
            {
                foreach (var snapshot in this.snapshots)
                {
                    string name = snapshot.Key;
                    SnapShot shotShot = snapshot.Value;
                    manager.ReplaceFileInZIP(this.Name + "/" + name, shotShot.stream, null);
                }
            }
        }
    }

    /// <summary>
    /// Top-level archive model holding the folders in archive order. tmpBuf exists only for the
    /// duration of one Load or Save call.
    /// </summary>
    public class BCFFile
    {
        public Project project;
        public List<Folder> folders;
        private byte[] tmpBuf;

        /// <summary>
        /// Fixed version document that Save writes as the root bcf.version entry.
        /// </summary>
        private const string Version = @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>
<Version xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" VersionId=""2.1"" xsi:noNamespaceSchemaLocation=""version.xsd"">
    <DetailedVersion>2.1</DetailedVersion>
</Version>";

        //================================================================================
        // Load
        //--------------------------------------------------------------------------------
        public bool Load(string path_bcfzip, out int rejected)
        {
            // Returns false for a missing file or for any error while opening or scanning the
            // archive. rejected counts folders whose own load threw and that were left out of
            // folders.
            rejected = 0;
            try
            {
                if (!File.Exists(path_bcfzip))
                    return false;

                using (ZipFile zipFile = new ZipFile(path_bcfzip))
                {
                    tmpBuf = new byte[16384];
                    this.folders = new List<Folder>();

                    // fl keeps folders in the order their first entry appears in the archive;
                    // flDict only prevents duplicates.
                    List<Folder> fl = new List<Folder>();
                    Dictionary<string, Folder> flDict = new Dictionary<string, Folder>();
                    // The folder name is the text before the first '/' of each entry name.
                    // Root-level entries such as bcf.version, and names starting with '/', add no
                    // folder. For example, "abc/markup.bcf" and "abc/v1.bcfv" both map to folder
                    // "abc".
                    foreach (ZipEntry zipEntry in zipFile)
                    {
                        int i = zipEntry.Name.IndexOf('/');
                        if (0 < i)
                        {
                            string fn = zipEntry.Name.Substring(0, i);
                            if (!flDict.ContainsKey(fn))
                            {
                                Folder folder = new Folder();
                                folder.Name = fn;
                                fl.Add(folder);
                                flDict.Add(fn, folder);
                            }
                        }
                    }
                    foreach (Folder folder in fl)
                    {
                        // A failing folder is logged and skipped, so one damaged topic does not
                        // stop the others from loading.
                        try
                        {
                            folder.Load(zipFile, tmpBuf);
                            this.folders.Add(folder);
                        }
                        catch (Exception ex)
                        {
                            rejected++;
                            Log.Write("{0}", ex.ToString());
                            Log.Write("BCFFile.Load skip folder: {0}", folder.Name);
                        }
                    }
                }
                // Returns true even when some or all folders were rejected; callers see partial
                // failure only through rejected.
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("BCFFile.Load error: {0}", ex.ToString());
                return false;
            }
            finally
            {
                // The shared buffer is released on every exit path, including the early false
                // return.
                tmpBuf = null;
            }
        }

        //================================================================================
        // Save
        //--------------------------------------------------------------------------------
        public bool Save(string path_bcfzip)
        {
            try
            {
                // ZipFile.Create writes a new archive at the path. Additions are staged between
                // BeginUpdate and CommitUpdate, and an exception before the commit skips
                // CommitUpdate and returns false.
                using (ZipFile zipFile = ZipFile.Create(path_bcfzip))
                {
                    tmpBuf = new byte[16384];
                    zipFile.BeginUpdate();

                    StreamDataSource dataSource = new StreamDataSource(
                        new MemoryStream(Encoding.UTF8.GetBytes(Version)), tmpBuf);
                    // The version entry is added before any folder entries.
                    zipFile.Add(dataSource, "bcf.version", CompressionMethod.Deflated);

                    // folders must be non-null, as Load leaves it. Otherwise the resulting
                    // exception is logged and false is returned.
                    foreach (Folder folder in folders)
                    {
                        folder.Save(zipFile, tmpBuf);
                    }

                    zipFile.CommitUpdate();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("BCFFile.Save error: {0}", ex.ToString());
                return false;
            }
            finally
            {
                tmpBuf = null;
            }
        }

        //================================================================================
        // Update
        //--------------------------------------------------------------------------------
        public bool Update(string path_bcfzip)
        {
            try
            {
                // Opens the existing archive for read-write. When OpenZip returns false, the
                // method returns false and the using block still disposes the manager.
                using (ZipManager manager = new ZipManager(null))
                {
                    manager.compressionMethod = CompressionMethod.Deflated;
                    if (!manager.OpenZip(path_bcfzip, FileAccess.ReadWrite, false))
                        return false;

                    foreach (Folder folder in this.folders)
                    {
                        folder.Update(manager);
                    }
                    // All folder replacements are committed together after the loop. An exception
                    // in any folder.Update skips the commit and returns false.
                    manager.CommitUpdates();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("BCFFile.Update error: {0}", ex.ToString());
                return false;
            }
            finally
            {
                tmpBuf = null;
            }
        }
    }
}
