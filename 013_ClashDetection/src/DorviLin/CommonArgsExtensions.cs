// New in the build: written from its caller (SwitchbackCads repositions the switchback arguments with the scene's
// unit transform when the link transform is invalid).
using vim;
using vim.Switchback;

namespace DorviLin
{
    public static class CommonArgsExtensions
    {
        /// <summary>
        /// Moves the camera (position, target, and its forward and up directions, kept of unit
        /// length) and every section cut through the unit transform, into or out of world
        /// coordinates as fromWorld says.
        /// </summary>
        public static void ConvertPositioning(this ref CommonArgs args, UnitTransform unit, bool fromWorld)
        {
            var camera = args.Camera;
            if (camera != null)
            {
                camera.Position = unit.PointConvert(camera.Position, fromWorld);
                camera.Target = unit.PointConvert(camera.Target, fromWorld);
                camera.Forward = unit.VectorConvert(camera.Forward, fromWorld).Normalise();
                camera.Up = unit.VectorConvert(camera.Up, fromWorld).Normalise();
            }

            var cuts = args.SectionCuts;
            if (cuts == null)
                return;
            for (int i = 0; i < cuts.Count; i++)
                cuts[i] = unit.PlaneConvert(cuts[i], fromWorld);
        }
    }
}
