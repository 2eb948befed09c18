/*
 * Wraps a SharpZipLib ZipFile backed by a file on disk or by a stream, giving lookups and
 * extraction of entries plus staged edits. Lookups, extraction, the replace methods and the
 * enumerator take zFile.UpdateMonitor. Edit methods call TryBeginUpdate before adding or deleting
 * entries, and CommitUpdates raises OnWriteToProject and then calls TryCommitUpdate. Data to add
 * is wrapped in MyStream, which copies a caller's stream unless ownership is handed over. Dispose
 * closes the archive, releases the held stream and, for file storage with a date set through
 * SetDate, stamps that date as the file's last write time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace ralveto
{
    public class ZipManager : IEnumerable<ZipEntry>, IDisposable
    {
        public string ZIPFilename { get; private set; }
        private MemoryStream zipStream;
        protected ZipFile zFile;
        /// <summary>
        /// Stored in ZIPFilename in place of a path to mark an archive opened from a stream;
        /// MemoryStorage tests for it.
        /// </summary>
        const string MemoryStorageid = "$memory";

        public ZipFile zipFile { get { return zFile; } }


        protected string baseDir = null;
        /// <summary>
        /// Applied to every entry added later, except when CreateNewZIPWithFile is called with
        /// compress false. The default Stored writes entries uncompressed.
        /// </summary>
        public CompressionMethod compressionMethod = CompressionMethod.Stored;

        public long ZipSize { get; private set; }

        public ZipManager(string baseDir)
        {
            this.baseDir = baseDir;
        }


        /// <summary>
        /// With throwEx false a missing file is not an error: nothing is opened, zFile stays null,
        /// ZIPFilename is still set and true is returned. With throwEx true the open is attempted
        /// anyway. Only ZipException and MethodAccessException are caught, so I/O errors such as a
        /// missing file reach the caller. A failed open leaves ZIPFilename null.
        /// </summary>
        internal bool OpenZip(string fileZip, FileAccess access = FileAccess.ReadWrite, bool throwEx = false)
        {
            ZIPFilename = null;
            zFile = null;
            if (throwEx || File.Exists(fileZip))
            {
                try
                {
                    // Read-write access lets others only read, and read-only access also lets
                    // others write. Any other access keeps the read-only share.
                    FileShare share = FileShare.Read;
                    if (access == FileAccess.ReadWrite)
                        share = FileShare.Read;
                    else if (access == FileAccess.Read) share = FileShare.ReadWrite;
                    FileStream file = File.Open(fileZip, FileMode.Open, access, share);
                    zFile = new ZipFile(file);
                    // ZipSize records the file length at open time.
                    ZipSize = file.Length;
                }
                catch (ZipException ex)
                {
                    Log.Write("Error at OpenZip : {0} [{1}]", ex, fileZip);
                    return false;
                }
                catch (MethodAccessException ex)
                {
                    Log.Write("Error at OpenZip : {0} [{1}]", ex, fileZip);
                    return false;
                }
            }
            ZIPFilename = fileZip;
            return true;
        }

        /// <summary>
        /// IOException and ZipException leave the manager closed, with ZIPFilename null. A
        /// NotSupportedException, such as from stream.Length on a stream that cannot report it, is
        /// ignored. The instance is then still marked as memory storage, and ZipSize keeps its
        /// previous value.
        /// </summary>
        protected void OpenZip(Stream stream)
        {
            ZIPFilename = null;
            zFile = null;
            try
            {
                zFile = new ZipFile(stream);
                ZipSize = stream.Length;
            }
            catch (IOException)
            {
                return;
            }
            catch (ZipException)
            {
                return;
            }
            catch (NotSupportedException)
            {
            }
            ZIPFilename = MemoryStorageid;
        }

        public bool MemoryStorage
        {
            get { return ZIPFilename == MemoryStorageid; }
        }

        protected long getZipSize()
        {
            // Starts from the held stream's length, or 0. For memory storage a zero result falls
            // back to the length of the stream under zFile. File storage reads the length from
            // disk instead, keeping that starting value if the file is missing or cannot be read.
            ZipSize = zipStream?.Length ?? 0;
            if (MemoryStorage)
            {
                if (ZipSize == 0 && zFile != null) ZipSize = zFile.BasedStreamLength;
                return ZipSize;
            }
            System.Console.WriteLine("before getZipSizeImpl, MemoryStorage: {0}", ZIPFilename);
            return getZipSizeImpl();
        }

        private long getZipSizeImpl()
        {
            try
            {
                if (File.Exists(ZIPFilename))
                    ZipSize = new FileInfo(ZIPFilename).Length;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("{0}", ex);
            }
            return ZipSize;
        }

        public bool IsOpened
        {
            // An archive with no entries counts as opened only while an update is in progress.
            get { return zFile != null && (zFile.Count > 0 || zFile.IsUpdating); }
        }

        public IEnumerator<ZipEntry> GetEnumerator()
        {
            // The enumerator holds zFile's update monitor from creation until it is disposed, so
            // enumerate with foreach or dispose it explicitly. With no archive it yields nothing.
            return new MyEnumerator(zFile);
        }

        public MemoryStream ExtractFileToStream(string fileName, out DateTime date, bool bOnlyDate = false)
        {
            long crc;
            return ExtractFileToStream(fileName, out date, out crc, bOnlyDate);
        }
        /// <param name="entryName">forward slash as path separator</param>
        public bool IsEntryExist(string entryName)
        {
            if (zFile == null) return false;
            lock (zFile.UpdateMonitor)
            {
                return zFile.GetEntry(entryName) != null;
            }
        }

        /// <returns>0 if entry not exist</returns>
        public long GetEntrySize(string entryName)
        {
            if (zFile == null) return 0;
            lock (zFile.UpdateMonitor)
            {
                ZipEntry entry = zFile.GetEntry(entryName);
                return entry != null ? entry.Size : 0;
            }
        }
        /// <summary>
        /// Like GetEntryDate, returns false with crc 0 when there is no archive or no such entry.
        /// </summary>
        public bool GetEntryCrc(string entryName, out long crc)
        {
            crc = 0;
            if (zFile == null) return false;
            lock (zFile.UpdateMonitor)
            {
                ZipEntry entry = zFile.GetEntry(entryName);
                if (entry == null) return false;
                crc = entry.Crc;
                return true;
            }
        }

        public bool GetEntryDate(string entryName, out DateTime date)
        {
            date = default(DateTime);
            if (zFile == null) return false;
            lock (zFile.UpdateMonitor)
            {
                ZipEntry entry = zFile.GetEntry(entryName);
                if (entry == null) return false;
                date = entry.DateTime;
                return true;
            }
        }

        /// <returns>null if bOnlyDate is true</returns>
        public MemoryStream ExtractFileToStream(string fileName, out DateTime date, out long zcrc, bool bOnlyDate = false)
        {
            // date is set to the current time before any check, so callers see DateTime.Now when
            // there is no archive or no such entry; in those cases null is returned. bOnlyDate
            // returns after reading the date and CRC without extracting.
            date = DateTime.Now;
            zcrc = 0;
            if (zFile == null) return null;
            lock (zFile.UpdateMonitor)
            {
                ZipEntry entry = zFile.GetEntry(fileName);
                if (entry == null) return null;
                zcrc = entry.Crc;
                date = entry.DateTime;
                if (bOnlyDate)
                    return null;
                MemoryStream fileData = new MemoryStream();
                // The shared 64 KiB buffer is guarded by tmpBufLock, taken inside the update
                // monitor. The whole entry is decompressed into memory, and the result is rewound
                // to 0.
                lock (tmpBufLock)
                using (Stream inStream = zFile.GetInputStream(entry))
                {
                    StreamUtils.Copy(inStream, fileData, tmpReadBuf);
                }
                fileData.Position = 0;
                return fileData;
            }
        }
        public Stream ExtractFileToChunkedStream(string fileName, out DateTime date, out long zcrc, bool bOnlyDate = false)
        {
            date = DateTime.Now;
            zcrc = 0;
            if (zFile == null) return null;
            lock (zFile.UpdateMonitor)
            {
                ZipEntry entry = zFile.GetEntry(fileName);
                if (entry == null) return null;
                zcrc = entry.Crc;
                date = entry.DateTime;
                if (bOnlyDate)
                    return null;
                // Same lookup and copy as ExtractFileToStream, but the data goes into a
                // ChunkedMemoryStream.
                var fileData = new MindTouch.IO.ChunkedMemoryStream();
                lock (tmpBufLock)
                using (Stream inStream = zFile.GetInputStream(entry))
                {
                    StreamUtils.Copy(inStream, fileData, tmpReadBuf);
                }
                fileData.Position = 0;
                return fileData;
            }
        }


        /// <summary>
        /// Unlike the extract methods, returns the archive's own input stream without copying. It
        /// is handed back once the lock is left, and nothing here disposes it.
        /// </summary>
        public Stream GetFileStream(string fileName, out DateTime date, bool bOnlyDate = false, long? zcrc = null)
        {
            date = DateTime.Now;
            if (zFile == null) return null;
            lock (zFile.UpdateMonitor)
            {
                var entry = zFile.GetEntry(fileName);
                if (entry == null)
                    return null;
                if (zcrc.HasValue) zcrc = entry.Crc;
                date = entry.DateTime;
                if (bOnlyDate)
                    return null;

                var s = zFile.GetInputStream(entry);
                // Rewinds only seekable, non-empty streams; others are returned at their current
                // position.
                if (s.CanSeek && s.Length > 0 )
                    s.Position = 0;
                
                return s;
            }
        }

        private string EntryName(ZipFile zfile, string sourceFile)
        {
            // If baseDir transforms to proj/ and the file to proj/a/b.txt, the entry name becomes
            // a/b.txt. Without baseDir or a matching prefix, the transformed path is used whole.
            string entryName = zfile.NameTransform.TransformFile(sourceFile);
            if (!string.IsNullOrEmpty(baseDir))
            {
                string bd = zfile.NameTransform.TransformDirectory(baseDir);
                if (entryName.StartsWith(bd))
                    entryName = entryName.Substring(bd.Length);
            }
            return entryName;
        }


        private void DeleteExistingFile(string destinationZIP)
        {
            // An in-memory archive has no file to delete, and delete failures are ignored.
            if (MemoryStorage)
                return;
            try
            {
                if (File.Exists(destinationZIP))
                    File.Delete(destinationZIP);
            }
            catch
            {
            }
        }

        /// <summary>
        /// For file storage, any existing file at destinationZIP is deleted and a new archive is
        /// created there; for memory storage the current zFile is kept. A date fixes the timestamp
        /// the entry factory gives to all later entries. Only IOException is caught and turned into
        /// false.
        /// </summary>
        public bool CreateNewZIP(string destinationZIP, DateTime? date, bool compress = true)
        {
            try
            {
                if (!MemoryStorage)
                {
                    DeleteExistingFile(destinationZIP);
                    zFile = ZipFile.Create(destinationZIP);
                    ZIPFilename = destinationZIP;
                }
                if (date.HasValue)
                {
                    var ef = zFile.EntryFactory as ZipEntryFactory;
                    if (ef != null)
                    {
                        ef.Setting = ZipEntryFactory.TimeSetting.Fixed;
                        ef.FixedDateTime = date.Value;
                    }
                }
            }
            catch (IOException ex)
            {
                Log.Write("ERROR at CreateNewZIP : {0}", ex);
                return false;
            }
            return true;
        }

        public bool CreateNewZIPWithFile(string entryName, string destinationZIP, Stream stream, bool disposeStream, DateTime? date, bool compress = true)
        {
            try
            {
                // The result of CreateNewZIP is not checked. BeginUpdate starts the update and the
                // entry is staged; nothing is committed here, because CommitUpdates ends the
                // update.
                CreateNewZIP(destinationZIP, date, compress);
                zFile.BeginUpdate();
                zFile.Add(new MyStream(stream, disposeStream), entryName, compress ? compressionMethod : CompressionMethod.Stored);
            }
            catch (IOException ex)
            {
                Console.WriteLine("Ex: {0}", ex);
                return false;
            }
            return true;
        }

        public void AddFileToZIP(string[] sourceFiles, string[] entryNames = null)
        {
            // entryNames, when given, is matched to sourceFiles by index and must be at least as
            // long. A null or empty name at a position falls back to EntryName.
            zFile.TryBeginUpdate();
            int ei = 0;
            foreach (string file in sourceFiles)
            {
                string entryName = entryNames != null && !string.IsNullOrEmpty(entryNames[ei]) ? entryNames[ei] : EntryName(zFile, file);
                ei++;
                zFile.Add(file, entryName, compressionMethod);
            }
        }

        public bool DeleteFileFromZIP(string del_file)
        {
            // A missing entry returns false before any update is started. A ZipException from
            // Delete also yields false.
            if (!IsEntryExist(del_file))
                return false;
            zFile.TryBeginUpdate();
            try
            {
                zFile.Delete(del_file);
            }
            catch (ZipException)
            {
                return false;
            }
            return true;
        }

        public bool ReplaceFileInZIP(string entryName, Stream stream, DateTime? date, bool disposeStream = false,
            Action<Stream> writeFunc =null, Func<long> getLength = null)
        {
            // A seekable stream is rewound so the whole stream is stored. Without a stream, a date
            // or writeFunc is required; otherwise false is returned.
            if (stream != null)
            {
                if (stream.CanSeek)
                    stream.Seek(0, SeekOrigin.Begin);
            }
            else 
            {
                if (!date.HasValue && writeFunc == null)
                    return false;
            }

            // The fixed time stays set on the entry factory, so it also applies to every entry
            // added afterwards, not only this one.
            if (date.HasValue)
            {
                lock (zFile.UpdateMonitor)
                {
                    var ef = zFile.EntryFactory as ZipEntryFactory;
                    if (ef != null)
                    {
                        ef.Setting = ZipEntryFactory.TimeSetting.Fixed;
                        ef.FixedDateTime = date.Value;
                    }
                }
            }
            
            lock (zFile.UpdateMonitor)
            {
            // Entry names are compared exactly. An existing entry given new data is deleted and
            // re-added. With only a date, the DateTime of the found entry object is changed in
            // place and its data kept.
            foreach (ZipEntry entry in zFile)
            {
                if (entry.Name == entryName)
                {
                    zFile.TryBeginUpdate();
                    if (stream != null || writeFunc!=null)
                    {
                        zFile.Delete(entry.Name);
                        zFile.Add(new MyStream(stream, disposeStream, writeFunc, getLength), entryName, compressionMethod);
                    }
                    else
                    if (date.HasValue)
                    {
                        entry.DateTime = date.Value;
                    }
                    return true;
                }
            }
            }

            // No entry matched, so a new one is added, empty when only a date was given.
            zFile.TryBeginUpdate();
            if (stream == null && writeFunc == null)
                stream = new MemoryStream();
            zFile.Add(new MyStream(stream, disposeStream, writeFunc, getLength), entryName, compressionMethod);
            return true;
        }

        public void ReplaceFileInZIP(string entryPath)
        {
            // The entry name comes from EntryName, so baseDir is stripped. The file then replaces
            // a same-named entry or is added new.
            string en = EntryName(zFile, entryPath);
            lock (zFile.UpdateMonitor)
            {
                foreach (ZipEntry entry in zFile)
                {
                    if (entry.Name == en)
                    {
                        zFile.TryBeginUpdate();
                        zFile.Delete(entry.Name);
                        zFile.Add(entryPath, en, compressionMethod);
                        return;
                    }
                }
            }

            zFile.TryBeginUpdate();
            zFile.Add(entryPath, en, compressionMethod);
        }

        public event Action<ZipFile> OnWriteToProject;

        public void CommitUpdates()
        {
            // Handlers get the archive while the update is still open, so they can stage last
            // changes before TryCommitUpdate.
            if (OnWriteToProject != null)
                OnWriteToProject(zFile);
            zFile.TryCommitUpdate();
        }

        protected void Save()
        {
            // Nothing is written for memory storage or when ZIPFilename has no directory part.
            // Otherwise the held zipStream, if any, overwrites the file from its start.
            if (MemoryStorage)
                return;
            if (!string.IsNullOrEmpty(Path.GetDirectoryName(ZIPFilename)))
            {
                if (zipStream != null)
                {
                    using (var file = System.IO.File.Create(ZIPFilename))
                    {
                        byte[] temp = new byte[65536];
                        zipStream.Position = 0;
                        StreamUtils.Copy(zipStream, file, temp);
                        file.Flush();
                    }
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Set by SetDate and applied by Dispose as the archive file's last write time.
        /// </summary>
        DateTime? date = null;
        public void SetDate(DateTime date)
        {
            this.date = date;
        }

        public virtual void Dispose()
        {
            if (zFile != null)
            {
                // The archive is closed first, so the file is released before its timestamp is
                // changed.
                zFile.Close();
                zFile = null;
            }

            if (zipStream != null)
            {
                zipStream.Dispose();
                zipStream = null;
            }

            if (!MemoryStorage && date.HasValue)
                UpdateTime();
        }

        private void UpdateTime()
        {
            try
            {
                var fi = new FileInfo(ZIPFilename);
                if (!fi.Exists)
                    return;

                // Failures, including a missing file, are ignored.
                fi.LastWriteTime = date.Value;
                fi.Refresh();
            }
            catch
            {
            }
        }


        /// <summary>
        /// Shared by all instances: extraction copies through this single 64 KiB buffer, which may
        /// only be used while holding tmpBufLock.
        /// </summary>
        internal static object tmpBufLock = new object();
        internal static byte[] tmpReadBuf = new byte[65536];

        /// <summary>
        /// Walks entries by index up to zf.Count. It holds zf's update monitor from construction to
        /// Dispose, so other holders of the monitor wait until the enumerator is disposed; Reset
        /// does not release it.
        /// </summary>
        class MyEnumerator : IEnumerator<ZipEntry>
        {
            ZipFile zf;
            int position = -1;


            public MyEnumerator(ZipFile zf)
            {
                if (zf != null)
                    zf.UpdateMonitorEnter();
                this.zf = zf;
            }
            public bool MoveNext()
            {
                if (zf == null)
                    return false;
                position++;
                return (position < zf.Count);
            }
            public void Reset()
            {
                position = -1;
            }
            public ZipEntry Current
            {
                get
                {
                    // An index past the end is reported as InvalidOperationException, as
                    // IEnumerator requires.
                    try
                    {
                        return zf[position];
                    }
                    catch (IndexOutOfRangeException)
                    {
                        throw new InvalidOperationException();
                    }
                }
            }
            void IDisposable.Dispose()
            {
                if (zf != null)
                    zf.UpdateMonitorExit();
            }
            object IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }
        }

        /// <summary>
        /// Data source handed to ZipFile.Add. A null stream needs writeFunc, which is wrapped in a
        /// DelegateStream together with getLength.
        /// </summary>
        public class MyStream : IStaticDataSource
        {
            private Stream stream;
            public MyStream(Stream stream, bool disposeStream, Action<Stream> writeFunc = null, Func<long> getLength = null)
            {
                if (stream == null)
                {
                    if (writeFunc == null)
                        throw new ArgumentNullException(nameof(writeFunc));
                    this.stream = new DelegateStream(writeFunc, getLength);
                }
                else
                {
                    // When disposeStream is false the caller keeps its stream: its remaining
                    // bytes, from the current position, are copied into a ChunkedMemoryStream.
                    // When true, the stream itself is used.
                    if (!disposeStream)
                    {
                        int lengthGuess = 0;
                        if (stream.CanSeek)
                            lengthGuess = stream.Length < int.MaxValue ? (int) stream.Length : -1;

                        this.stream = new MindTouch.IO.ChunkedMemoryStream();
                        // The copy buffer is the stream length capped at 64 KiB and raised to at
                        // least 128. Non-seekable streams give 0 and lengths of int.MaxValue or
                        // more give -1, and both become 128. A 1000-byte stream uses 1000, a 1 MB
                        // stream 65536.
                        int bufLen = Math.Min(64 * 1024, lengthGuess);
                        if (bufLen < 128)
                            bufLen = 128;
                        StreamUtils.Copy(stream, this.stream, new byte[bufLen]);
                    }
                    else
                        this.stream = stream;

                    // Rewound so the zip writer reads from the start.
                    if (this.stream.CanSeek)
                        this.stream.Position = 0;
                }
            }

            public Stream GetSource()
            {
                return stream;
            }
        }
    }
}
