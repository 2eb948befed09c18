// Stand-in for the ArchVision RPC SDK wrapper (ArchVisionRPC.ArchRPC). The SDK and its content library are not
// here: initialisation answers 0 (not initialised), so the plug-in exports no RPC meshes, and opening a file gives
// no geometry.
using System.Collections.Generic;

namespace ArchVisionRPC
{
    public static class ArchRPC
    {
        /// <summary>Initialises the SDK; 1 on success. The stand-in has no SDK: 0.</summary>
        public static int ArchRPC_Init(string licensePath) => 0;

        /// <summary>Reads an RPC file's mesh (UVs, points, material indexes, textures); the material id, -1 when
        /// nothing was read. The stand-in reads nothing.</summary>
        public static int ArchRPC_Open(string fileName, ref List<double> uvs, ref List<double> points, ref List<int> materialIndexes, ref List<string> textures)
        {
            uvs.Clear(); points.Clear(); materialIndexes.Clear(); textures.Clear();
            return -1;
        }
    }
}
