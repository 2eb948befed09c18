using System;
using System.Threading;
using System.Windows.Threading;
using Beldelin;
using SketchUp.Example;
using Xunit;

namespace SketchUp.Tests
{
    /// <summary>
    /// SketchUp's side, once for the test run (the add-in starts once in a process): its UI thread,
    /// pumping a dispatcher as SketchUp's does, with the add-in created and started on it; on
    /// OnExport5Event the extension hands over Model (the host example's ModelFile).
    /// </summary>
    static class Host
    {
        public static skAddin5 Addin;
        public static ModelFile Model;
        public static int Cancels;
        static Dispatcher ui;

        static void Start()
        {
            var ready = new ManualResetEventSlim();
            new Thread(() =>
            {
                ui = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true }.Start();
            ready.Wait();
            Run(() =>
            {
                Addin = new skAddin5();
                Addin.OnExport5Event += val => Model.Push(Addin);
                Addin.OnCancel5Event += val => { Cancels++; Model.Cancelled = true; };
                Addin.OnStartUp5("21.0");
            });
        }

        /// <summary>
        /// Runs a host call on SketchUp's UI thread.
        /// </summary>
        public static void Do(Action call)
        {
            lock (typeof(Host))
                if (ui == null)
                    Start();
            Run(call);
        }

        static void Run(Action call)
        {
            var done = new ManualResetEventSlim();
            Exception error = null;
            ui.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                try { call(); } catch (Exception e) { error = e; }
                done.Set();
            }));
            Assert.True(done.Wait(30000));
            if (error != null)
                throw error;
        }
    }
}
