/*
 * Manages a point-cloud fragment whose definition is read from a memory-mapped storage file. Load
 * fills a pooled buffer with its point data, and Update turns that buffer into a mesh or sets the
 * state back to LoadingThread while the buffer is not ready. Unloading and delete drop the mesh
 * and return the buffer to the pool. With no material or texture to track, memory checks only add
 * the fragment's driver memory, and ray picks go to a native call over the mapped file.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using UnityEngine;
using iGUI;
using vim;
using System.Security.Cryptography;
using amazon.lib;
using Unity.Collections.LowLevel.Unsafe;

public sealed partial class SceneBuilder
{
    private class FragmentPointCloud : Fragment
    {
        public vim.FragmentPointCloud3Def def;
        private static int _SIZEOF = 0;
        /// <summary>
        /// Adds the point-cloud definition's unmanaged size to the base fragment size on first read
        /// and caches the sum.
        /// </summary>
        public static new unsafe int SIZEOF
        {
            get
            {
                if (_SIZEOF == 0)
                    _SIZEOF = Fragment.SIZEOF + sizeof(vim.FragmentPointCloud3Def);

                return _SIZEOF;
            }
        }

        /// <summary>
        /// Counts driver memory at most once per strategy tick.
        /// </summary>
        public override void MemCheckFrustum(CadPart cadPart)
        {
            if (strategy_tick != THIS.strategy.cur_tick)
            {
                strategy_tick = THIS.strategy.cur_tick;
                THIS.strategy.cur_check_frustum_mem += memUsage.driver;
            }
        }

        /// <summary>
        /// No tick guard: every call adds the driver memory again.
        /// </summary>
        public override void MemCheckGC(CadPart cadPart)
        {
            THIS.strategy.cur_check_frustum_mem += memUsage.driver;
        }

        public override void ClearStrategyTick(CadPart cadPart)
        {
            strategy_tick = 0;
        }

        public override void UnUse(CadPart cadPart)
        {
            useCounter--;
        }
        public void Use(CadPart cadPart)
        {
            useCounter++;
        }

        /// <summary>
        /// Does nothing once the mesh exists or the buffer is loaded. A failed create returns false
        /// and keeps the unloaded buffer for the next attempt. A success loads the buffer, marks it
        /// loaded and counts its memory with MemInc(true); worksIsEmpty is not used here.
        /// </summary>
        public override bool Load(CadPart cadPart, bool worksIsEmpty)
        {
            if (!meshCreated)
            {
                if (buf == null || !buf.loaded)
                {
                    var pointCloudCadPart = cadPart as CadPartPointCloud;
                    if (buf == null)
                        buf = THIS.fragmentBuf_New();
                    if (!buf.create(pointCloudCadPart, def))
                    {
                        return false;
                    }

                    buf.load(pointCloudCadPart, def);
                    buf.loaded = true;
                    MemInc(true);
                }
            }

            return true;
        }

        /// <summary>
        /// While main loading, an unready buffer sends the state back to LoadingThread, and a ready
        /// one becomes the mesh, is returned to the pool and is counted by MemRealInc(true). On
        /// unload, real memory is released only if a mesh exists, while MemInc(false) always runs.
        /// </summary>
        public override void Update(CadPart cadPart)
        {
            if (IsLoadingMain)
            {
                if (!meshCreated)
                {
                    if (buf == null || !buf.loaded)
                    {
                        loadState = LoadState.LoadingThread;
                        return;
                    }

                    mesh = buf.Update(true);
                    THIS.fragmentBuf_Free(buf);
                    buf = null;

                    MemRealInc(true);
                }
                loadState = LoadState.Loaded;
            }
            else if (IsUnloading)
            {
                if (meshCreated)
                {
                    MemRealInc(false);
                }

                mesh = null;
                MemInc(false);
                loadState = LoadState.None;
            }
        }

        /// <summary>
        /// Clears the buffer before returning it to the pool and resets the state without touching
        /// the memory counters.
        /// </summary>
        public override void delete(CadPart cadPart)
        {
            loadState = Fragment.LoadState.None;
            mesh = null;
            if (buf != null)
            {
                buf.clear();
                THIS.fragmentBuf_Free(buf);
                buf = null;
            }
        }

        public FragmentPointCloud(CadPartPointCloud cadPart, FragmentPointCloud3Def def)
        {
            this.def = def;
            memUsage = new MemUsage(cadPart, def);
        }

        /// <summary>
        /// Reads items_count definitions from each storage block, each defSize bytes apart from the
        /// block's offset, into one flat array sized by getStorageItemsCount. outIdx carries on
        /// across blocks. Each read fills the local def, which is copied by value into the new
        /// fragment.
        /// </summary>
        public static unsafe FragmentPointCloud[] CreateAll(CadPartPointCloud cadPart)
        {
            var fragments = cadPart.sceneDef.fragments;
            int itemsCount = cadPart.getStorageItemsCount(fragments);
            var array = new FragmentPointCloud[itemsCount];

            if (itemsCount > 0)
            {
                int outIdx = 0;

                foreach (var sdef in fragments)
                {
                    string filename = cadPart.getEntryFullFileName(sdef.blob_index);
                    // Each Use is paired with the UnUse after the block has been read.
                    FileMapManager.FileMap fileMap = THIS.fileMapManager.Use(filename);
                    {
                        vim.FragmentPointCloud3Def def = new vim.FragmentPointCloud3Def();
                        int defSize = Marshal.SizeOf(typeof(vim.FragmentPointCloud3Def));

                        for (int i = 0; i < sdef.items_count; ++i)
                        {
                            fileMap.Read(sdef.offset + i * defSize, new IntPtr(&def), defSize);

                            array[outIdx] = new FragmentPointCloud(cadPart, def);
                            ++outIdx;
                        }
                    }

                    fileMap.UnUse(false);
                }
            }

            return array;
        }

        /// <summary>
        /// Sends the ray source and target in f0..f5 and the normal's x and y in f6 and f7. On a
        /// hit the native call returns tmin &gt;= 0 and leaves the hit point in f0..f2, which is
        /// copied to vert0. Returns -1 when the storage file cannot be mapped.
        /// </summary>
        public override unsafe float Intersect(CadPart cadPart, ref IntersectData data)
        {
            string filename = cadPart.getEntryFullFileName(def.storage.blob_index);
            FileMapManager.FileMap fileMap = THIS.fileMapManager.Use(filename);
            if (fileMap != null)
            {
                IntersectFragmentArgs args;
                {
                    args = new IntersectFragmentArgs();

                    args.mem = fileMap.basePtr;
                    args.offset = fileMap.baseOffset + def.storage.offset;
                    args.tree_len = def.tree_len;
                    args.verticesCount = def.verticesCount;

                    List<PointCloudJS.PointAttribute> attrs = (cadPart as CadPartPointCloud).sceneDef.point_cloud_js.pointAttributes;
                    // Here indicesCount carries the per-point byte stride, not an index count. For
                    // example POSITION_CARTESIAN + COLOR_PACKED + INTENSITY gives 12 + 4 + 2 = 18 bytes. An unknown
                    // attribute throws, because the stride would be wrong.
                    int indicesCount = 0;
                    foreach (var attr in attrs)
                    {
                        switch (attr)
                        {
                            case PointCloudJS.PointAttribute.POSITION_CARTESIAN:
                                indicesCount += 12;
                                break;
                            case PointCloudJS.PointAttribute.COLOR_PACKED:
                                indicesCount += UnsafeUtility.SizeOf<uint>();
                                break;
                            case PointCloudJS.PointAttribute.INTENSITY:
                                indicesCount += UnsafeUtility.SizeOf<ushort>();
                                break;
                            default:
                                throw new Exception(string.Format("Unknown fragment PointAttribute {0}", attr));
                        }
                    }
                    args.indicesCount = indicesCount;

                    args.format = def.storage.format;
                    args.lenght = (int)def.storage.lenght;

                    args.f0 = data.raySource.x;
                    args.f1 = data.raySource.y;
                    args.f2 = data.raySource.z;
                    args.f3 = data.rayTarget.x;
                    args.f4 = data.rayTarget.y;
                    args.f5 = data.rayTarget.z;
                    args.f6 = data.normal.x;
                    args.f7 = data.normal.y;
                }

                System.IntPtr argsPtr = new System.IntPtr(&args);
                float tmin = SceneBuilder_IntersectPointCloudFragment(argsPtr);

                if (tmin >= 0)
                {
                    data.vert0.Set(args.f0, args.f1, args.f2);
                }

                // Released only after the native call and the result read, since args.mem points
                // into the mapping.
                fileMap.UnUse(false);

                return tmin;
            }

            return -1;
        }
    }
}
