using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Beldelin;
using DorviLin;
using GaldaVia;
using Xunit;

namespace SketchUp.Tests
{
    public class StartTests : Import.Obj12d.Tests.ImportJob
    {
        /// <summary>
        /// Started by SketchUp, the plug-in joins the service as its SketchUp client, hands itself in
        /// as the exporter and names the open model; with no service, its buttons end unanswered.
        /// </summary>
        [Fact]
        public void StartedPluginIsTheServiceClientOfTheOpenModel()
        {
            var model = Path.Combine(workingFolder, "barn.skp");
            Host.Do(() => Host.Addin.OnOpen5(model));

            var master = Assert.IsType<AppSketchupMaster5>(ServiceClient.Singleton.appMaster);
            Assert.Equal(AppType.Sketchup, master.config.type);
            Assert.Equal(5, master.config.major_version);
            Assert.Same(SketchUPClient5.Instance, master.CadExporter);
            Assert.Equal(model, master.documentActive);

            Host.Do(() => Host.Addin.OnLinkSettings5());
            for (int i = 0; i < 100 && master.isCmdBusy; i++)
                Thread.Sleep(100);
            Assert.False(master.isCmdBusy);
            Assert.False(ServiceClient.Singleton.IsConnected);
        }

        static object Setting(object settings, string name) =>
            settings.GetType().GetProperty(name).GetValue(settings, null);

        /// <summary>
        /// ExportSettings.Create (internal, as SketchUp's export makes it) over sketchup_export_settings.txt
        /// in the working folder: values given there win, a mesh precision that is no power of ten is reset.
        /// </summary>
        [Fact]
        public void SettingsFileOverridesTheDefaults()
        {
            var create = typeof(skAddin5).Assembly.GetType("Beldelin.ExportSettings").GetMethod("Create", BindingFlags.Public | BindingFlags.Static);
            File("sketchup_export_settings.txt", "# export settings\nMaxDepth = 7\nNoProps = true\nLimitedMeshPrecision = 100\nNoSuchSetting = 1\n");

            var settings = create.Invoke(null, null);

            Assert.Equal(7, Setting(settings, "MaxDepth"));
            Assert.Equal(true, Setting(settings, "NoProps"));
            Assert.Equal(100, Setting(settings, "LimitedMeshPrecision"));
            Assert.Equal(true, Setting(settings, "SplitNWDToScenes"));

            File("sketchup_export_settings.txt", "LimitedMeshPrecision = 500\n");
            settings = create.Invoke(null, null);
            Assert.Equal(1000, Setting(settings, "LimitedMeshPrecision"));
            Assert.Equal(50, Setting(settings, "MaxDepth"));
        }
    }
}
