/*
 * Tracks transfer progress for one sync operation at a time and derives average speed and
 * remaining time from it. ScoreCounter keeps a single static instance, created by Init or
 * InitIfNotExist, and most static members work on it under one shared lock. Callers obtain a
 * Counter per object through ProcessS3 or ProcessFile and feed it byte positions with
 * UpdateTransfered. On Flush or Dispose, the counter adds its bytes, uncompressed bytes, element
 * count and lifetime into the instance totals. GetStats, GetScoreInfo and ToString read those
 * totals, and Reset drops the instance, after which new counters are inert.
 */
using System;
using ralveto;
using System.Diagnostics;
using vim;
using System.Text;
using System.Globalization;
using LitJson;
using System.Collections.Generic;

namespace amazon.lib
{
    /// <summary>
    /// Running totals: size counts bytes as transferred, size2 the same bytes scaled by the
    /// compression ratio, and time the summed milliseconds of reported counters.
    /// </summary>
    struct CounterData
    {
        public int numElems;
        public long size;
        public long size2;
        public long time;
        public CounterData(long size, long size2, int numElems, long time)
        {
            this.size = size;
            this.size2 = size2;
            this.numElems = numElems;
            this.time = time;
        }
    }

    /// <summary>
    /// Measures one object's transfer. The first constructor is for a known fixed size, while the
    /// second tracks a byte position moving from startTransfered toward totalTransfered. Either
    /// way, nothing reaches the ScoreCounter until Flush or Dispose.
    /// </summary>
    public class Counter : IDisposable
    {
        private ScoreCounter scoreCounter = null;

        private long size;
        private long size2;
        private long startTimeMs;
        private long transferred;
        private long startTransfered;
        private long transferred2;
        private long startTransfered2;
        /// <summary>
        /// beginTransfered marks where the current transfer run started and changes only on a
        /// restart, while startTransfered advances on every Flush so repeated flushes add only new
        /// bytes.
        /// </summary>
        private long beginTransfered;
        private long beginTransfered2;
        private long totalTransfered;
        private int numElements;
        private ScoreCounter.objType category;
        /// <summary>
        /// Only the second constructor sets this; counters built by the first keep 1.0 for the
        /// Completed path in Flush and Dispose.
        /// </summary>
        private float compressRatio = 1.0f;

        /// <summary>
        /// Estimates uncompressed bytes by truncating the product toward zero. For example, 1000
        /// bytes at ratio 2.5 gives 2500, and 3 bytes at 1.5 gives 4 (4.5 truncated).
        /// </summary>
        public static long ToUncompressedSize(long bytes, float compressRatio)
        {
            return (long)(compressRatio * bytes);
        }

        public Counter(long size, float compressRatio, ScoreCounter instance, long currentTimeMs, int numElements = 1, ScoreCounter.objType category = ScoreCounter.objType.unknown)
        {
            scoreCounter = instance;

            this.size = size;
            // size2 is fixed here; for example, size 1000 with ratio 2 gives 2000. These fixed
            // values are reported only when no positive position was ever recorded.
            size2 = ToUncompressedSize(size, compressRatio);
            this.numElements = numElements;
            startTimeMs = currentTimeMs;
            this.category = category;
        }
        public Counter(ScoreCounter instance, long startTransfered, long totalTransfered, float compressRatio, long currentTimeMs, int numElements = 1, ScoreCounter.objType category = ScoreCounter.objType.unknown)
        {
            scoreCounter = instance;

            this.startTransfered = startTransfered;
            this.beginTransfered = this.startTransfered;
            this.startTransfered2 = ToUncompressedSize(startTransfered, compressRatio);
            this.beginTransfered2 = this.startTransfered2;
            this.compressRatio = compressRatio;

            this.totalTransfered = totalTransfered;
            this.numElements = numElements;
            startTimeMs = currentTimeMs;
            this.category = category;
        }


        public long Size
        {
            set => size = value;
        }

        /// <summary>
        /// A counter with no ScoreCounter or stopwatch counts as expired at once, which covers the
        /// shared default counter.
        /// </summary>
        public bool IsExpired(long lifeTime)
        {
            return scoreCounter == null ||
                scoreCounter.stopWatch == null ||
                (scoreCounter.stopWatch.ElapsedMilliseconds - startTimeMs) > lifeTime;
        }

        public void UpdateTransfered(long bytes, float compressRatio)
        {
            // A position that stays level or grows just replaces the stored one; both transferred
            // values are absolute positions, not increments.
            if (transferred <= bytes)
            {
                transferred = bytes;
                transferred2 = ToUncompressedSize(transferred, compressRatio);
            }
            else // если загружуем меньше чем уже успели передать - считаем что мы начали новую передачу
            {
                var otherTransfered = bytes;
                var otherTransfered2 = ToUncompressedSize(otherTransfered, compressRatio);

                // delete old size
                if (scoreCounter != null)
                {
                    // Example: with begin 0, transferred 500 and a new position of 100, 400 bytes
                    // are taken back from the totals and the run restarts at 100.
                    var subTransfered = (transferred - beginTransfered) - otherTransfered;
                    var subTransfered2 = (transferred2 - beginTransfered2) - otherTransfered2;
                    scoreCounter.Sub(subTransfered, subTransfered2, numElements, startTimeMs, category);
                }

                // All three positions jump to the new value, so a later Flush or Dispose adds only
                // bytes beyond it.
                beginTransfered = startTransfered = transferred = otherTransfered;
                beginTransfered2 = startTransfered2 = transferred2 = otherTransfered2;
            }
        }

        public void Dispose()
        {
            if (scoreCounter != null)
            {
                // With Completed set, the full totalTransfered is reported, otherwise the last
                // position; when that is zero, the fixed size from the first constructor is used
                // instead. Example: start 200, transferred 700 and not completed adds 500.
                var otherTransfered = Completed == true ? totalTransfered : transferred;
                // When completed the total is scaled by the compression ratio for size2.
                var otherTransfered2 = Completed == true ? ToUncompressedSize(totalTransfered, compressRatio) : transferred2;
                scoreCounter.Add(otherTransfered > 0 ? otherTransfered - startTransfered : size, otherTransfered2 > 0 ? otherTransfered2 - startTransfered2 : size2, numElements, startTimeMs, category);
            }
        }

        /// <summary>
        /// Reports like Dispose, then moves startTransfered up to the current position so later
        /// calls add only the difference. For example, positions 300 and then 800 from start 0 add
        /// 300, then 500, and a repeat at 800 adds 0.
        /// </summary>
        public void Flush()
        {
            if (scoreCounter != null)
            {
                var otherTransfered = Completed == true ? totalTransfered : transferred;
                var otherTransfered2 = Completed == true ? ToUncompressedSize(totalTransfered, compressRatio) : transferred2;
                scoreCounter.Add(otherTransfered > 0 ? otherTransfered - startTransfered : size, otherTransfered2 > 0 ? otherTransfered2 - startTransfered2 : size2, numElements, startTimeMs, category);
            }

            startTransfered = transferred;
            startTransfered2 = transferred2;
        }

        /// <summary>
        /// Set this before Flush or Dispose to report totalTransfered instead of the last position.
        /// </summary>
        public bool Completed { get; set; }
    }


    public class ScoreCounter
    {
        /// <summary>
        /// Snapshot for display: transferredBytes holds the uncompressed total (size2) and
        /// totalBytes the expected size. The KB properties divide by 1024 with integer truncation.
        /// </summary>
        public class ScoreInfo
        {
            public SyncOperation operation;
            [ralveto.scene.Hidden] public long transferredBytes;
            [ralveto.scene.Hidden] public long totalBytes;

            public long TransferredKB => transferredBytes / 1024;
            public long TotalKB => totalBytes / 1024;

            public override string ToString()
            {
                return string.Format("{0}:{1} of {2} KB", this.operation, this.transferredBytes / 1024, this.totalBytes / 1024);
            }

        }


        /// <summary>
        /// Upload and Download are aliases of uploadFile and downloadFile, so they compare equal to
        /// them.
        /// </summary>
        public enum objType
        {
            unknown,
            tex, lm, mtrl, light, mesh, obj, 
            downloadFile, uploadFile,
            Upload = uploadFile, Download = downloadFile
        };



        static object instanceLock = new Object();
        /// <summary>
        /// Handed out whenever no instance exists; its null ScoreCounter makes Flush and Dispose
        /// add nothing.
        /// </summary>
        static Counter defaultCount = new Counter(0, 1.0f, null, 0, 1);

        SyncOperation operation;
        /// <summary>
        /// Expected byte count for the whole operation, adjusted by AddTotal and DecrementTotal and
        /// compared with total.size to estimate the remaining time.
        /// </summary>
        long totalSize;
        CounterData total;

        internal Stopwatch stopWatch;

        static ScoreCounter instance;

        /// <summary>
        /// During a Commit, downloadFile counters are ignored. Time is added per counter, so two
        /// counters overlapping for one second contribute two seconds, and speed is averaged over
        /// this summed time.
        /// </summary>
        public void Add(long size, long size2, int numElements, long startTime, ScoreCounter.objType category = ScoreCounter.objType.unknown)
        {
            lock (instanceLock)
            {
                var endTime = stopWatch.ElapsedMilliseconds;
                var diffTime = endTime - startTime;
                if (operation == SyncOperation.Commit && (category == ScoreCounter.objType.downloadFile))
                    return;

                total.numElems += numElements;
                total.size += size;
                total.size2 += size2;
                total.time += diffTime;
            }
        }

        /// <summary>
        /// Each count is clamped at zero after subtraction, and time is left unchanged.
        /// </summary>
        public void Sub(long size, long size2, int numElements, long startTime, objType category = objType.unknown)
        {
            lock (instanceLock)
            {
                var endTime = stopWatch.ElapsedMilliseconds;
                var diffTime = endTime - startTime;
                if (operation == SyncOperation.Commit && (category == ScoreCounter.objType.downloadFile))
                    return;

                total.numElems -= numElements;
                if (total.numElems < 0) total.numElems = 0;
                total.size -= size;
                if (total.size < 0) total.size = 0;
                total.size2 -= size2;
                if (total.size2 < 0) total.size2 = 0;
            }
        }

        /// <summary>
        /// Always replaces any existing instance and discards its totals; counters created earlier
        /// keep adding to the old instance.
        /// </summary>
        public static ScoreCounter Init(long totalSize, SyncOperation op)
        {
            lock (instanceLock)
            {
                instance = new ScoreCounter();
                instance.operation = op;
                instance.stopWatch = Stopwatch.StartNew();
                instance.totalSize = totalSize;
                return instance;
            }
        }

        /// <summary>
        /// Keeps the existing instance and returns true only when its operation matches, in which
        /// case totalSize is ignored. Otherwise a fresh instance replaces it and false is returned.
        /// </summary>
        public static bool InitIfNotExist(long totalSize, SyncOperation op)
        {
            lock (instanceLock)
            {
                if (instance != null && instance.operation == op)
                {
                    return true;
                }
                // иначе не зависимо от условия создаём новый счетчик
                instance = new ScoreCounter();
                instance.operation = op;
                instance.stopWatch = Stopwatch.StartNew();
                instance.totalSize = totalSize;
            }

            return false;
        }

        public static void DecrementTotal(long dec)
        {
            lock (instanceLock){
                if (instance == null)
                    return;
                instance.totalSize -= dec;
            }
        }

        public static void AddTotal(long sz)
        {
            lock (instanceLock)
            {
                if (instance == null)
                    return;
                instance.totalSize += sz;
            }
        }

        /// <summary>
        /// After this, ProcessS3 and ProcessFile return the inert default counter until Init is
        /// called again.
        /// </summary>
        public static void Reset()
        {
            lock (instanceLock)
            {
                instance = null;
            }
        }

        /// <summary>
        /// Bytes per second over the summed counter time; for example, 2,000,000 bytes in 4000 ms
        /// gives 500,000. Returns zero before any time is recorded.
        /// </summary>
        public static float GetAvgSpeed()
        {
            lock (instanceLock)
            {
                if (instance == null)
                    return 0;
                return instance.total.time == 0 ? 0 : 1000f * instance.total.size / instance.total.time;
            }
        }

        /// <summary>
        /// spend is wall-clock seconds since Init, elapsed is the summed counter seconds, and
        /// remain is the missing bytes divided by the average speed. Example: totalSize 3,000,000
        /// and size 2,000,000 at 500,000 B/s gives remain 2. Returns false with all outputs zero
        /// when there is no instance.
        /// </summary>
        public static bool GetStats(out long size, out float spend, out float elapsed, out float remain)
        {
            spend = 0.0f;
            elapsed = 0.0f;
            remain = 0.0f;
            size = 0;
            lock (instanceLock)
            {
                if (instance == null)
                    return false;
                spend = 0.001f * instance.stopWatch.ElapsedMilliseconds;
                elapsed = 0.001f * instance.total.time;
                size = instance.total.size;
                // GetAvgSpeed re-enters instanceLock on the same thread, which Monitor permits.
                float speed = GetAvgSpeed();
                remain = (instance.totalSize > size) ? (instance.totalSize - size) / speed : 0;
            }

            return true;
        }

        public static ScoreInfo GetScoreInfo()
        {
            lock (instanceLock)
            {
                if (instance == null)
                    return null;
                return new ScoreInfo { operation = instance.operation, transferredBytes = instance.total.size2, totalBytes = instance.totalSize };
            }
        }

        /// <summary>
        /// Appends to the given builder and returns its whole content, so any text already in sb is
        /// included. Numbers use invariant culture with one decimal.
        /// </summary>
        public static string ToString(StringBuilder sb = null)
        {
            long m_totalsz;
            float spend, elapsed, remain;
            if (GetStats(out m_totalsz, out spend, out elapsed, out remain) == false)
                return "ScoreCounter not initialized.";

            float spd = GetAvgSpeed();
            
            if (sb == null)
                sb = new StringBuilder();
            
            sb.Append("size:");
            Log.appendSizeString(sb, m_totalsz);
            sb.AppendFormat(" spend:{0}s; elapsed:{1}s; remain:{2}s", spend.ToString("f1", CultureInfo.InvariantCulture), elapsed.ToString("f1", CultureInfo.InvariantCulture), remain.ToString("f1", CultureInfo.InvariantCulture));
            sb.Append(" spd:");
            Log.appendSizeString(sb, (long)spd);
            sb.Append("/s");

            return sb.ToString();
        }

        public static void SetScoreInfo(int operation, long transferredBytes, long totalBytes)
        {
            SetScoreInfo((SyncOperation)operation, transferredBytes, totalBytes);
        }

        /// <summary>
        /// Overwrites rather than adds: transferredBytes replaces size2 and totalBytes replaces
        /// totalSize. The call is ignored when there is no instance.
        /// </summary>
        public static void SetScoreInfo(SyncOperation operation, long transferredBytes, long totalBytes)
        {
            lock (instanceLock)
            {
                if (instance == null)
                    return;

                instance.operation = operation;
                instance.total.size2 = transferredBytes;
                instance.totalSize = totalBytes;
            }
        }

        /// <summary>
        /// Creates a fixed-size counter timed from the current stopwatch value; nothing is added to
        /// the totals until that counter reports.
        /// </summary>
        public static Counter ProcessS3(long size, float compressRatio = 1.0f, ScoreCounter.objType category = ScoreCounter.objType.unknown)
        {
            lock (instanceLock)
            {
                if (instance == null)
                    return defaultCount;
                return new Counter(size, compressRatio, instance, instance.stopWatch.ElapsedMilliseconds, 1, category);
            }
        }

        public static bool IsInited { get { return instance != null; } }

        /// <summary>
        /// currentTransfered becomes both the starting and run-begin position, so bytes transferred
        /// before this call are not counted.
        /// </summary>
        public static Counter ProcessFile(long currentTransfered, long totalTransfered, float compressRatio, objType category = objType.unknown)
        {
            lock (instanceLock)
            {
                if (instance == null)
                    return defaultCount;
                return new Counter(instance, currentTransfered, totalTransfered, compressRatio, instance.stopWatch.ElapsedMilliseconds, 1, category);
            }
        }
    }

    /// <summary>
    /// Records, per scene and category, how many objects and bytes were handled and when, relative
    /// to the singleton's stopwatch. The data stays in memory and is serialized by ToString.
    /// </summary>
    internal class Statistics
    {
        [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
        internal class Stat
        {
            public int num;
            public long time;
            public long size;

            /// <summary>
            /// time is read from Statistics.Instance, not from the object the stat is added to, and
            /// is 0 until Start has run.
            /// </summary>
            internal Stat(int nObjects, long size = 0)
            {
                this.num = nObjects;
                this.size = size;
                this.time = Statistics.Instance.Elapsed;
            }

            public override string ToString()
            {
                return string.Format(CultureInfo.InvariantCulture, "n:{0}, tm:{1} sz:{2}", num, time, size);
            }
        }

        Stopwatch sw;

        /// <summary>
        /// Calls with zero objects are dropped. Adding the same category twice for one scene throws
        /// ArgumentException from Dictionary.Add.
        /// </summary>
        internal void Add(string sceneId, string category, int nObjects, long size = 0)
        {
            if (nObjects == 0)
                return;

            lock (statisticLock)
            {
                Dictionary<string, Stat> sceneCatMap;
                if (sceneMap.TryGetValue(sceneId, out sceneCatMap) == false)
                {
                    sceneCatMap = new Dictionary<string, Stat>();
                    sceneMap.Add(sceneId, sceneCatMap);
                }
                var stat = new Stat(nObjects, size);
                sceneCatMap.Add(category, stat);
            }

        }

        static object statisticLock = new Object();
        internal static Statistics Instance = new Statistics();

        Dictionary<string, Dictionary<string, Stat>> sceneMap = new Dictionary<string, Dictionary<string, Stat>>();

        internal Dictionary<string, Dictionary<string, Stat>> SceneMap { get { return this.sceneMap; } }

        string statId = string.Empty;

        private long Elapsed { get { return sw != null ? sw.ElapsedMilliseconds : 0; } }

        public void Reset()
        {
            sceneMap.Clear();
        }

        /// <summary>
        /// Clears collected data and restarts timing, so later Stat times are measured from here.
        /// </summary>
        public void Start(string id = null)
        {
            Reset();
            sw = new Stopwatch();
            sw.Start();
        }

        public override string ToString()
        {
            if (sceneMap.Count == 0)
                return string.Empty;

            return JsonMapper.ToJson(sceneMap);
        }

        /// <summary>
        /// Clears the collected data and returns Result.OK.
        /// </summary>
        internal Result SendAndReset()
        {
            Result res = Result.OK;

            Reset();
            return res;
        }
    }
}
