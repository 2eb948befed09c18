// Stand-in for RhinoCommon (see Rhino.cs): views and viewports. The camera frame is computed from the
// camera and target points; there is no renderer, so a view captures a blank bitmap.
using System;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class DisplayModeDescription
    {
        public DisplayModeDescription(string englishName) { EnglishName = englishName; }
        public string EnglishName { get; }
    }

    public class RhinoViewport
    {
        public RhinoViewport(string name, bool perspective)
        {
            Name = name;
            IsPerspectiveProjection = perspective;
            DisplayMode = new DisplayModeDescription(perspective ? "Shaded" : "Wireframe");
            SetCameraLocations(new Point3d(0, 0, 0), new Point3d(0, 0, 1));
        }

        public string Name { get; set; }
        public Guid Id { get; } = Guid.NewGuid();
        public bool IsPerspectiveProjection { get; }
        public DisplayModeDescription DisplayMode { get; set; }
        public Point3d CameraLocation { get; private set; }
        /// <summary>
        /// The camera frame: Y up on the screen, Z from the target back to the camera (X, to the right, is Y x Z).
        /// </summary>
        public Vector3d CameraY { get; private set; }
        public Vector3d CameraZ { get; private set; }

        /// <summary>
        /// Puts the camera at cameraLocation looking at targetLocation, with world Z up on the screen
        /// (world Y when looking straight along Z).
        /// </summary>
        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            var z = cameraLocation - targetLocation;
            z.Unitize();
            var x = Vector3d.CrossProduct(new Vector3d(0, 0, 1), z);
            if (!x.Unitize())
            {
                x = Vector3d.CrossProduct(new Vector3d(0, 1, 0), z);
                x.Unitize();
            }
            CameraLocation = cameraLocation;
            CameraY = Vector3d.CrossProduct(z, x);
            CameraZ = z;
        }
    }

    public class RhinoView
    {
        internal RhinoView(RhinoViewport viewport) { ActiveViewport = viewport; }

        public RhinoViewport ActiveViewport { get; }

        public Bitmap CaptureToBitmap(Size size)
        {
            var bitmap = new Bitmap(size.Width, size.Height);
            using (var g = Graphics.FromImage(bitmap))
                g.Clear(Color.White);
            return bitmap;
        }
    }
}
