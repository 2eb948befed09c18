/*
 * Shows a device's request to pick a folder after a project path proved unavailable, and sends
 * back exactly one reply. The reply is 1 with a path that begins with two backslashes once the
 * user picks a folder that resolves to a UNC path, or 0 with the current path on cancel or close.
 * Init must run before the window is shown, because the message text needs the device name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using QuavoBex;

namespace DrabeVex
{
    public partial class UnavailableWindow : Window
    {
        private App.Device device;
        private string projectTitle;
        private string path;
        private Action<byte[]> answer;


        public UnavailableWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the unavailable-location message with the project title and device name, and the
        /// path on a second line.
        /// </summary>
        private void update_info()
        {
            error_0.Text = string.Format(LocResources.Resources.UnavailableShaderLocation, projectTitle, device.link.Name);
            error_1.Text = path;
        }

        /// <summary>
        /// Shows the not-a-network-path message, with the path inside the text and the second line
        /// cleared.
        /// </summary>
        private void update_info1()
        {
            error_0.Text = string.Format(LocResources.Resources.PathNotNetwork, projectTitle, path);
            error_1.Text = "";
        }

        public void Init(App.Device device, string projectTitle, string path, Action<byte[]> answer)
        {
            this.projectTitle = projectTitle;
            this.device = device;
            this.path = path;
            this.answer = answer;
            update_info();
        }

        /// <summary>
        /// Closing the window in any way, including the RPC cancel path, sends a failure reply
        /// unless one has already been sent.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            doAnswer(false, path);
        }

        /// <summary>
        /// The first call replies and closes the window. The Close triggers OnClosed, which calls
        /// back in, but by then answer is null, so no second reply is sent.
        /// </summary>
        private void doAnswer(bool ok, string url)
        {
            var a = answer;
            answer = null;
            if (a != null)
            {
                byte[] res = MsgArg.SerializeToBytes(new MsgArg()
                {
                    asInt = new MsgArgInt() { val = ok ? 1 : 0 },
                    asString = url,
                });

                a(res);
                Close();
            }
        }

        private void Path_Click(object sender, RoutedEventArgs e)
        {
            Ookii.Dialogs.Wpf.VistaFolderBrowserDialog dlg = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();

            var ret = dlg.ShowDialog(this);
            // Dismissing the folder dialog finishes the whole request as a failure, not just the
            // dialog.
            if (ret != true)
            {
                doAnswer(false, dlg.SelectedPath);
                return;
            }

            ralveto.Utils.RequestGetUNCPath(dlg.SelectedPath, (res) =>
            {
                App.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    // Only a non-empty result that begins with two backslashes is accepted as a
                    // network path.
                    bool ok = !string.IsNullOrEmpty(res) && res.StartsWith("\\\\");
                    if (ok)
                    {
                        doAnswer(true, res);
                    }
                    else
                    {
                        // A rejected result replaces the stored path and updates the message,
                        // leaving the window open so the user can choose again.
                        path = res;
                        if (res != null && res.StartsWith("\\\\"))
                        {
                            update_info();
                        }
                        else
                        {
                            update_info1();
                        }
                    }
                }));
            }, false);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            doAnswer(false, path);
        }
    }
}
