/*
 * Static helpers for the export: finding the install folder through the registry, attaching a
 * preview image to a project, supplying a fixed site location, building the available positioning
 * origins from a host callback, and shrinking images to thumbnails. Failures in the registry,
 * preview and origin helpers are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using vim;
using vimexp;
using Vector3d = vim.Vector3d;

namespace Evvirel
{
    class Utils
    {
        /// <summary>
        /// Looks for the Location value under the product key in the current-user hive first, then
        /// in the local-machine hive, both in the 64-bit view. Returns an empty string when no key
        /// is found or an exception is logged, and null when the key found last has no string
        /// Location value.
        /// </summary>
        public static string GetEvvirelLocation()
        {
            string path = string.Empty;
            try
            {
                Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64);
                Microsoft.Win32.RegistryKey hklm64 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                Microsoft.Win32.RegistryKey hkcu = hklm.OpenSubKey(@"SOFTWARE\Daltalia LLC\Beldelin");
                if (hkcu == null || hkcu.GetValue("Location") == null)
                {
                    hkcu = hklm64.OpenSubKey(@"SOFTWARE\Daltalia LLC\Beldelin");
                }
                if (hkcu != null)
                {
                    path = hkcu.GetValue("Location") as string;
                }
            }
            catch (Exception ex)
            {
                DorviLin.SLog.Write("On GetEvvirelLocation: {0}", ex.ToString());
            }
            return path;
        }

        public static void UpdatePreview(vimexp.Project project)
        {
            try
            {
                // Does nothing when no preview image exists at this path in the temp folder.
                string path = System.IO.Path.GetTempPath() + "\\EvvirelTextures\\preview.jpg";
                if (!File.Exists(path))
                {
                    return;
                }
                using (FileStream fs = new FileStream(path, FileMode.Open))
                {
                    project.WritePreview(fs);
                }
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("During Saving Preview exeption occured: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Always returns the same location: latitude 45, longitude 0, no place name, zero angle.
        /// </summary>
        public static SiteLocation GetProjectLocation()
        {
            {
                return new SiteLocation
                {
                    Latitude = 45.0,
                    Longitude = 0,
                    PlaceName = "",
                    Angle = 0.0,
                };
            }
        }

        public static IEnumerable<Positioning> GetAvailablePositionings()
        {
            List<Positioning> res = new List<Positioning>();

            double x = 0;
            double y = 0;
            double z = 0;
            double angle = 0;
            // The callback fills the origin by reference; each coordinate is then divided by
            // 304.8, the number of millimetres in a foot. Without a callback all values stay 0.
            const double Feet2Meters = 304.8;

            try
            {
                if (VWBridge5.m_projectOriginCallback != null)
                {
                    VWBridge5.m_projectOriginCallback(ref x, ref y, ref z, ref angle);
                }

                x = x / Feet2Meters;
                y = y / Feet2Meters;
                z = z / Feet2Meters;
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteError("Exception in BridgeVIM.GetProjectLocation: {0} ", ex);
            }

            // UserOrigin is offered only when x is nonzero and differs from y; its transform
            // shifts by the negated origin with z forced to 0. Example: x = 3048 and y = 0 give
            // Orig (-10, 0, 0). The identity Origin is added in both branches.
            if (x != y && x != 0)
            {
                Transform_d t_u = Transform_d.CreateIdentity();
                t_u.Orig = new Vector3d { x = -x, y = -y, z = 0 };//вычисляю трансформ относительно UserOrigin модели
                Positioning p_u = new Positioning { Name = "UserOrigin", Transform = t_u };
                res.Add(p_u);

                //вычисляю трансформ относительно SheetOrigin листа
                Positioning p = new Positioning { Name = "Origin", Transform = Transform_d.CreateIdentity() };
                res.Add(p);
            }
            else
            {
                Positioning p = new Positioning { Name = "Origin", Transform = Transform_d.CreateIdentity() };
                res.Add(p);
            }

            return res;
        }

        /// <summary>
        /// Scales to a fixed 300 by 224 whatever the source aspect ratio, and returns the JPEG
        /// bytes.
        /// </summary>
        public static byte[] ResizeImage(string path)
        {
            using (Bitmap image = new Bitmap(path))
            {
                if (image != null)
                {
                    Bitmap newImage = new Bitmap(image, new Size(300, 224));
                    using (MemoryStream ms = new MemoryStream())
                    {
                        newImage.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                        return ms.ToArray();
                    }
                }
            }
            return null;
        }

        internal class UnitInfo : vimexp.Utils.UnitInfo
        {
            /// <summary>
            /// Declares feet as the unit for the export utilities.
            /// </summary>
            public override void SetUnits()
            {
                units = vimexp.Units.FEET;
            }
        }
    }
}
