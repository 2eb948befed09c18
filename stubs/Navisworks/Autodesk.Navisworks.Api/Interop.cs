// Stand-in for Navisworks' internal interop layer (Autodesk.Navisworks.Api.Interop, Autodesk.Navisworks.Internal):
// the options tree (read-only booleans, all unset) and the fragment-transform snapshot, a native block laid out as
// the host's (its transform vector at bytes 24/32) with one empty slot per path: the stand-in's documents hold no
// transform overrides.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace Autodesk.Navisworks.Api.Interop
{
    public class LcOpState
    {
        static readonly LcOpState active = new LcOpState();
        public static LcOpState GetActiveInstance() => active;
    }

    public class LcUOptionLock : IDisposable
    {
        public void Dispose() { }
    }

    public class LcUOptionSet
    {
        readonly Dictionary<string, bool> values = new Dictionary<string, bool>();
        public bool GetBoolean(string path) => values.TryGetValue(path, out var b) && b;
        public void SetBoolean(string path, bool value) => values[path] = value;
    }

    public static class LcUOption
    {
        static readonly LcUOptionSet root = new LcUOptionSet();
        public static LcUOptionSet GetRoot(LcUOptionLock optionLock) => root;
    }

    public class LcOpShadFragTransformSnapshot : IDisposable
    {
        internal IntPtr Block = Marshal.AllocHGlobal(40);
        internal IntPtr Vector = IntPtr.Zero;
        public LcOpShadFragTransformSnapshot() { for (int i = 0; i < 40; i += 8) Marshal.WriteInt64(Block, i, 0); }
        public void Dispose()
        {
            if (Vector != IntPtr.Zero) Marshal.FreeHGlobal(Vector);
            if (Block != IntPtr.Zero) Marshal.FreeHGlobal(Block);
            Vector = Block = IntPtr.Zero;
        }
        ~LcOpShadFragTransformSnapshot() { Dispose(); }
    }

    public static class LcOpShadFragTransformElement
    {
        /// <summary>The geometry's override transform; the stand-in's items have none, so it stays as given.</summary>
        public static void GetOverride(LcOpState state, Autodesk.Navisworks.Api.ModelGeometry geometry, Autodesk.Navisworks.Api.Transform3D transform) { }

        public static void CaptureSnapshot(LcOpState state, IEnumerable<Collection<int>> paths, LcOpShadFragTransformSnapshot snapshot)
        {
            int n = paths.Count();
            snapshot.Vector = Marshal.AllocHGlobal(Math.Max(8, n * 8));
            for (int i = 0; i < n; i++) Marshal.WriteInt64(snapshot.Vector, i * 8, 0);
            Marshal.WriteInt64(snapshot.Block, 24, snapshot.Vector.ToInt64());
            Marshal.WriteInt64(snapshot.Block, 32, snapshot.Vector.ToInt64() + n * 8);
        }
    }
}

namespace Autodesk.Navisworks.Internal.ApiImplementation
{
    public static class NativeHandleImpl
    {
        public static IntPtr GetHandle(object o) => o is Autodesk.Navisworks.Api.Interop.LcOpShadFragTransformSnapshot s ? s.Block : IntPtr.Zero;
    }
}
