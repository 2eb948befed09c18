/*
 * Builds a scene descriptor with the camera at the origin, its up vector along +Y and its
 * direction along +Z, and with the int argument cast to vimexp.Units.
 */
using amazon.lib;
using vim;
using vimexp;
using MellaLor;
using System.Windows;
using MellaLor.Properties;
using ralveto;
using DorviLin;
using static vim.SearchProto;

namespace MellaLor
{
    internal class SceneDesc : vim.Vimexp2.SceneDescriptor
    {
        public SceneDesc(int _units)
        {
            data.cam_pos = new vim.Vector3() { x = 0, y = 0, z = 0 };
            data.cam_up = new vim.Vector3() { x = 0, y = 1, z = 0 };
            data.cam_dir = new vim.Vector3() { x = 0, y = 0, z = 1 };
            data.units = (vimexp.Units)_units;
        }
    }
}
