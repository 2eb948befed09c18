// Host example for the Tekla stand-in (stubs/Tekla): does Tekla Structures' part for the Evvirel
// plug-in and no more. It opens a model with a few objects, loads the plug-in assembly as Tekla does
// (the PluginBase class marked [Plugin], its dialog named by [PluginUserInterface]), creates the
// plug-in, asks for its input and runs it; while the plug-in's dialog is open it presses the button
// named on the command line, as the user would. The plug-in then asks the local service
// (DorviLin.exe) to carry out the command; without the service it logs that and the command ends.
//
//   TeklaExample.exe <export|issuetracker|newissue> [model folder]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Plugins;

namespace TeklaExample
{
    static class Program
    {
        static readonly string[][] buttons =
        {
            new[] { "export", "Export to Evvirel" },
            new[] { "issuetracker", "Issue Tracker" },
            new[] { "newissue", "New Issue" },
        };

        [STAThread]
        static int Main(string[] args)
        {
            var button = args.Length > 0 ? buttons.FirstOrDefault(b => b[0] == args[0].ToLowerInvariant()) : null;
            if (button == null)
            {
                Console.WriteLine("usage: TeklaExample.exe <export|issuetracker|newissue> [model folder]");
                return 2;
            }
            OpenModel(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "TeklaExampleModel"));

            // Tekla finds the plug-in class in the assemblies of its plugins folder.
            var assembly = System.Reflection.Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evvirel.Tekla.dll"));
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); } // its WPF window can't load here
            var pluginType = types.Single(t => { try { return t.IsDefined(typeof(PluginAttribute), false) && typeof(PluginBase).IsAssignableFrom(t); } catch (TypeLoadException) { return false; } });
            var dialog = pluginType.GetCustomAttribute<PluginUserInterfaceAttribute>().Description;
            Console.WriteLine("Plug-in '{0}' ({1}), dialog {2}", pluginType.GetCustomAttribute<PluginAttribute>().Name, pluginType.FullName, dialog);

            var plugin = (PluginBase)Activator.CreateInstance(pluginType);
            var input = plugin.DefineInput();

            // The user presses the button once the dialog is up.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().FullName == dialog);
                var control = form?.Controls.OfType<Button>().FirstOrDefault(b => b.Text == button[1]);
                if (control == null) return;
                timer.Stop();
                Console.WriteLine("Pressing '{0}'", control.Text);
                control.PerformClick();
            };
            timer.Start();
            bool ran = plugin.Run(input);
            Console.WriteLine("Run: {0}", ran);

            // The command goes to the local service in the background: wait for its outcome.
            var master = Evvirel.TeklaPlugin.appMaster;
            Thread.Sleep(500);
            for (int i = 0; i < 600 && master.isCmdBusy; i++)
                Thread.Sleep(100);
            Console.WriteLine("Service connected: {0}", DorviLin.ServiceClient.Singleton.IsConnected);
            Console.WriteLine("Log: {0}", ralveto.Utils.LogHelper.LogFilePath);
            Evvirel.TeklaPlugin.Instance.doShutdown();
            return ran ? 0 : 1;
        }

        // A model with a column, a beam on it and a level grid; the catalog knows the beam's
        // material and the user-defined attribute that the column carries.
        static void OpenModel(string folder)
        {
            Directory.CreateDirectory(folder);
            var model = new Model();
            model.GetInfo().ModelPath = folder;
            model.GetInfo().ModelName = "Example.db1";
            CatalogHandler.Materials.Add(new MaterialItem { MaterialName = "S235JR" });
            CatalogHandler.UserProperties.Add(new UserPropertyItem { Name = "FIRE_RATING", Type = PropertyTypeEnum.TYPE_STRING });

            var column = new Beam(new Point(0, 0, 0), new Point(0, 0, 3000)) { Name = "COLUMN", Class = "3", Type = Beam.BeamTypeEnum.COLUMN };
            column.Profile.ProfileString = "400*400";
            column.Material.MaterialString = "C30/37";
            column.Insert();
            column.SetUserProperty("FIRE_RATING", "R60");

            var beam = new Beam(new Point(0, 0, 3000), new Point(6000, 0, 3000)) { Name = "BEAM", Class = "4" };
            beam.Profile.ProfileString = "PL20*200";
            beam.Material.MaterialString = "S235JR";
            beam.Insert();

            new Grid { CoordinateX = "0 6000", LabelX = "A B", CoordinateY = "0 4000", LabelY = "1 2", CoordinateZ = "0 3000", LabelZ = "+0 +3000" }.Insert();
            new Tekla.Structures.Model.UI.View { Name = "3d" }.Insert();
        }
    }
}
