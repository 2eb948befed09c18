/*
 * Code-behind for the main window, which shows how many devices are attached, how many have an
 * open link, and the last loaded project. UpdateGui rebuilds the counts and name tooltips from the
 * App's device table on every call. LinkDevice triggers it through the UI dispatcher after
 * connecting or disconnecting, and AnimateTransfer toggles the transfer indicator.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using amazon.lib;
using QuavoBex;
using vim;

namespace DrabeVex
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {

    public MainWindow()
    {
      InitializeComponent();
    }

    public void AnimateTransfer(bool animate)
    {
      transfer_circle.Visibility = animate ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns without changes if the current application is not App. Both tooltips list device
    /// names one per line, the second only for devices whose link is connected. The project info
    /// text is cleared when no link is connected, and also when no device is attached.
    /// </summary>
    public void UpdateGui()
    {
      App app = App.Current as App;
      if (app == null)
      {
        return;
      }

      var devicesCount = app.devices.Count;
      if (devicesCount > 0)
      {
        // Copies the table values into a list so they can be indexed by position.
        var devices = new List<App.Device>(devicesCount);
        foreach (var pair in app.devices)
        {
          devices.Add(pair.Value);
        }

        ipad_connected.Text = string.Format(LocResources.Resources.IpadLink_nIpadConnected, devicesCount);
        {
          StringBuilder sb = new StringBuilder();
          for (int i = 0; i < devicesCount; i++)
          {
            if (i != 0)
            {
              sb.Append("\n");
            }
            sb.Append(devices[i].link.Name);
          }
          ipad_connected.ToolTip = sb.ToString();
        }

        ipad_connected.Visibility = Visibility.Visible;
        ipad_connected_circle.Visibility = Visibility.Visible;

        int count = 0;
        foreach (var device in devices)
        {
          if (device.link.IsConnected)
          {
            ++count;
          }
        }
        if (count > 0)
        {
          evvirel_connected.Text = string.Format(LocResources.Resources.IpadLink_niPadReady, count);

          StringBuilder sb = new StringBuilder();
          int counter = 0;
          for (int i = 0; i < devicesCount; i++)
          {
            if (devices[i].link.IsConnected)
            {
              if (counter++ != 0)
              {
                sb.Append("\n");
              }
              sb.Append(devices[i].link.Name);
            }
          }
          evvirel_connected.ToolTip = sb.ToString();

          evvirel_connected.Visibility = Visibility.Visible;
          evvirel_connected_circle.Visibility = Visibility.Visible;
        }
        else
        {
          evvirel_connected.Visibility = Visibility.Hidden;
          evvirel_connected_circle.Visibility = Visibility.Hidden;
          info.Text = "";
        }
      }
      else
      {
        ipad_connected.Visibility = Visibility.Hidden;
        ipad_connected_circle.Visibility = Visibility.Hidden;
        evvirel_connected.Visibility = Visibility.Hidden;
        evvirel_connected_circle.Visibility = Visibility.Hidden;
        info.Text = "";
      }
    }

    /// <summary>
    /// Replaces the info line; UpdateGui clears it again once no device link remains connected.
    /// </summary>
    public void OnProjectLoaded(string projectTitle, string deviceName)
    {
      info.Text = string.Format(LocResources.Resources.IpadLink_ProjectLoaded, projectTitle, deviceName);
    }
  }
}
