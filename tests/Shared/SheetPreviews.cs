using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Tests.Shared
{
    // The service GUI's preview generator, which a sheet export waits for (a WPF program, not here): while it runs,
    // each sheet printed into the project's sheet folder gets its thumbnail in `.thumbnails`. makeFolder: the
    // generator makes that folder itself (else it waits until the export has made it).
    public sealed class SheetPreviews : IDisposable
    {
        public readonly List<string> Printed = new List<string>();
        readonly Thread thread;
        bool running = true;

        public SheetPreviews(string sheetFolder, bool makeFolder)
        {
            string thumbs = Path.Combine(sheetFolder, ".thumbnails");
            thread = new Thread(() =>
            {
                // one more pass after Dispose, so a sheet printed just before the export answered is not missed
                for (bool last = false; !last; )
                {
                    last = !Volatile.Read(ref running);
                    foreach (var pdf in Directory.Exists(sheetFolder) ? Directory.GetFiles(sheetFolder, "*.pdf") : new string[0])
                        if (!Printed.Contains(pdf) && (makeFolder || Directory.Exists(thumbs)))
                        {
                            Printed.Add(pdf);
                            Directory.CreateDirectory(thumbs);
                            File.WriteAllBytes(Path.Combine(thumbs, Path.ChangeExtension(Path.GetFileName(pdf), ".png")), new byte[] { 137, 80, 78, 71 });
                        }
                    Thread.Sleep(1);
                }
            });
            thread.Start();
        }

        public void Dispose()
        {
            Volatile.Write(ref running, false);
            thread.Join();
        }
    }
}
