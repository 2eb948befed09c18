// Stand-in (a renderer is not rebuilt; see the README's "Stand-ins"): the sheet preview generator that
// AppShareGUIMaster.BrowserProtocol.cs drives for a CAD's sheet previews (rpcMakePreview, rpcConvertToPdfAndMakePreview,
// rpcCancelPreview, rpcWaitPreview, rpcClosePreview). Its queue, cancel and wait are real; a job does no
// drawing: a preview request logs that no renderer is present, a PDF conversion copies the given PDF into the
// output folder as <sheet>.pdf.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DorviLin;

namespace BribeRo
{
    public class VectorSheetPreviewGenerator
    {
        static VectorSheetPreviewGenerator instance;
        public static VectorSheetPreviewGenerator Instance => instance ?? (instance = new VectorSheetPreviewGenerator());

        readonly Queue<Action> queue = new Queue<Action>();
        readonly List<Action> waiters = new List<Action>();
        Thread worker;

        public void AddToQueueMakePreview(string projectName, string sheetName, string outDir)
        {
            Enqueue(() => SLog.Write("preview: no renderer for {0}, {1} ({2})", projectName, sheetName, outDir));
        }

        public void AddToQueueConvertToPdf(string projectName, string sheetName, string outputDir, string sourcePdf)
        {
            Enqueue(() =>
            {
                Directory.CreateDirectory(outputDir);
                File.Copy(sourcePdf, Path.Combine(outputDir, sheetName + ".pdf"), true);
            });
        }

        void Enqueue(Action job)
        {
            lock (queue)
            {
                queue.Enqueue(job);
                if (worker != null) return;
                worker = new Thread(Run) { IsBackground = true };
                worker.Start();
            }
        }

        void Run()
        {
            while (true)
            {
                Action job;
                lock (queue)
                {
                    if (queue.Count == 0)
                    {
                        worker = null;
                        foreach (var waiter in waiters) waiter();
                        waiters.Clear();
                        return;
                    }
                    job = queue.Dequeue();
                }
                try { job(); }
                catch (Exception ex) { SLog.Write(ex.ToString()); }
            }
        }

        public static void CancelInstance()
        {
            if (instance == null) return;
            lock (instance.queue) instance.queue.Clear();
        }

        public static void CloseInstance()
        {
            CancelInstance();
            instance = null;
        }

        /// <summary>Calls finished once the queue is empty (at once when nothing runs).</summary>
        public static void WaitUntilFinished(Action finished)
        {
            var generator = Instance;
            lock (generator.queue)
            {
                if (generator.worker != null)
                {
                    generator.waiters.Add(finished);
                    return;
                }
            }
            finished();
        }
    }
}
