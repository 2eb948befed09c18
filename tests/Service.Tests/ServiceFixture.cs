using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using amazon.lib;
using amazon.lib.Notifier;
using DorviLin;
using Xunit;
using GlobalConfig = ralveto.Utils.GlobalConfig;

namespace Service.Tests
{
    /// <summary>
    /// The local service as App.OnStartup starts it, less its WPF parts: the router and share
    /// master (ServiceServer.Begin), the network client, the online state against the cloud
    /// server stand-in, and the 0.1 s tick (App.Timer_Tick). One per test run: the router and
    /// its pipes are a singleton of the process.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "service-" + Guid.NewGuid().ToString("N"));
        public readonly CloudServer.Server Cloud;
        public readonly int CloudPort;
        readonly Thread tick;
        volatile bool running = true;

        public ServiceFixture()
        {
            // The runsettings give the run its own HOME, whose Mono registry holds the log-in that
            // "remember me" keeps: cleared, so that no earlier run's log-in signs the service in.
            string registry = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".mono", "registry");
            if (registry.StartsWith("/tmp/beldelin-service-tests/") && Directory.Exists(registry))
                Directory.Delete(registry, true);
            GlobalConfig.WorkingFolder = Path.Combine(Dir, "service");
            Directory.CreateDirectory(GlobalConfig.WorkingFolder);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            CloudPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Cloud = new CloudServer.Server(CloudPort, Path.Combine(Dir, "cloud"));
            Cloud.Start();
            Environment.SetEnvironmentVariable("BELDELIN_API_URL", Cloud.Url);
            Web.EvvirelDomain = null;

            Assert.True(ServiceServer.Singleton.Begin());
            RevisionControl.cloudProjectsPath = GlobalConfig.GetWorkingFolder();
            vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(RevisionControl.cloudProjectsPath);
            new NetworkClient();
            ServiceServer.Singleton.appShare.OnlineStart();
            tick = new Thread(() =>
            {
                while (running)
                {
                    lock (ServiceServer.Singleton)
                        NetworkBaseClient.Instance.Update();
                    Thread.Sleep(10);
                }
            }) { IsBackground = true };
            tick.Start();
        }

        public void Dispose()
        {
            running = false;
            tick.Join(1000);
            ServiceServer.Singleton.End();
            Cloud.Dispose();
            try { Directory.Delete(Dir, true); } catch { }
        }

        /// <summary>
        /// Waits for the service's side of a job (its own app runs in this domain).
        /// </summary>
        public static void WaitFor(Func<bool> done, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            bool ok;
            while (!(ok = done()) && DateTime.UtcNow < until)
                Thread.Sleep(10);
            Assert.True(ok, "not in time");
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
