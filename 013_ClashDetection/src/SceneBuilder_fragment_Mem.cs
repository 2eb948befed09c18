/*
 * Manages a triangle-mesh fragment and ties it to its material through
 * cadPart.materials[MaterialIndex], forwarding use counts, memory checks, loading and unloading so
 * the material and its textures follow the fragment. Load fills a pooled buffer from the
 * definition, then asks the material to load. Update turns the buffer into a mesh, waits for the
 * material's textures and binds them, or on unload drops the mesh and lets the material unbind.
 * Ray, triangle and nearest-point queries pass offsets into the mapped storage file to native
 * functions through IntersectFragmentArgs, whose f fields carry inputs in and results out.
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

public sealed partial class SceneBuilder
{
    private partial class FragmentMem : Fragment
    {
        /// <summary>
        /// The tick guard keeps both the fragment's driver memory and the material check to one
        /// pass per strategy tick.
        /// </summary>
        public override void MemCheckFrustum(CadPart cadPart)
        {
            if (strategy_tick != THIS.strategy.cur_tick)
            {
                strategy_tick = THIS.strategy.cur_tick;
                THIS.strategy.cur_check_frustum_mem += memUsage.driver;
                cadPart.materials[MaterialIndex].MemCheckFrustum(cadPart);
            }
        }

        /// <summary>
        /// Runs on every call, adding driver memory and letting the material count its textures.
        /// </summary>
        public override void MemCheckGC(CadPart cadPart)
        {
            THIS.strategy.cur_check_frustum_mem += memUsage.driver;
            cadPart.materials[MaterialIndex].MemCheckGC(cadPart);
        }

        public override void ClearStrategyTick(CadPart cadPart)
        {
            strategy_tick = 0;
            cadPart.materials[MaterialIndex].ClearStrategyTick(cadPart);
        }

        /// <summary>
        /// The material is released first, then the fragment's own count, the reverse of Use.
        /// </summary>
        public override void UnUse(CadPart cadPart)
        {
            cadPart.materials[MaterialIndex].UnUse(cadPart);
            useCounter--;
        }
        public void Use(CadPart cadPart)
        {
            useCounter++;
            cadPart.materials[MaterialIndex].Use(cadPart);
        }

        public override bool ExistTextureNativeCreating(CadPart cadPart)
        {
            return cadPart.materials[MaterialIndex].ExistNativeCreating(cadPart);
        }

        public override bool ExistTextureNativeCreated(CadPart cadPart)
        {
            return cadPart.materials[MaterialIndex].ExistNativeCreated(cadPart);
        }

        /// <summary>
        /// The mesh buffer is prepared once, but the material is loaded on every call. If the
        /// material is not ready and worksIsEmpty is true, SkipLoad runs and the fragment counts as
        /// ready. So false comes back only when the buffer create fails or the material is not
        /// ready while worksIsEmpty is false.
        /// </summary>
        public override bool Load(CadPart cadPart, bool worksIsEmpty)
        {
            if (!meshCreated)
            {
                if (buf == null || !buf.loaded)
                {
                    if (buf == null)
                        buf = THIS.fragmentBuf_New();
                    if (!buf.create(def))
                    {
                        return false;
                    }

                    buf.load(cadPart, def, 0, 0);
                    buf.loaded = true;
                    MemInc(true);
                }
            }

            bool materialReady = cadPart.materials[MaterialIndex].Load(cadPart);
            
            if (!materialReady && worksIsEmpty)
            {
                // we load material as pre-loaded
                cadPart.materials[MaterialIndex].SkipLoad(cadPart);
                materialReady = true;
            }

            return materialReady;
        }

        /// <summary>
        /// The state returns to LoadingThread while the buffer is unready or UpdateTextures reports
        /// textures not ready. It becomes Loaded only after mat.Update(cadPart, true) binds them.
        /// The mesh is kept between calls, so a retry waiting on textures skips straight to the
        /// texture check.
        /// </summary>
        public override void Update(CadPart cadPart)
        {
            if(IsLoadingMain)
            {
                if(!meshCreated)
                {
                    if(buf == null || !buf.loaded)
                    {
                        loadState = LoadState.LoadingThread;
                        return;
                    }

                    mesh = buf.Update(true);
                    THIS.fragmentBuf_Free(buf);
                    buf = null;

                    MemRealInc(true);
                }
                MaterialMem mat = cadPart.materials[MaterialIndex];
                if (!mat.UpdateTextures(cadPart))
                {
                    loadState = LoadState.LoadingThread;
                    return;
                }
                mat.Update(cadPart, true);
                loadState = LoadState.Loaded;
            }
            else if (IsUnloadingMeshOrMaterial(cadPart))
            {
                if (meshCreated)
                {
                    MemRealInc(false);
                    mesh = null;
                }

                // MemInc(false) undoes the Load count only if the fragment reached Loaded; the
                // material then unbinds textures only if its use count is zero.
                if (loadState == LoadState.Loaded)
                {
                    MemInc(false);
                }
                cadPart.materials[MaterialIndex].Update(cadPart, false);
                loadState = LoadState.None;
            }
        }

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


            // Also deletes the textures that the material's indices point to in this part's array.
            cadPart.materials[MaterialIndex].deleteTextures(cadPart);
        }

        /// <summary>
        /// Ray endpoints go in through f0..f5. On a hit (tmin &gt;= 0) the native call returns the
        /// face normal in f0..f2, a backface flag as f3 &gt; 0, and the triangle's three corners in
        /// f4..f12. Returns -1 when the storage file cannot be mapped.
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
                    args.indicesCount = def.indicesCount;
                    args.format = def.storage.format;
                    args.lenght = (int)def.storage.lenght;

                    args.f0 = data.raySource.x;
                    args.f1 = data.raySource.y;
                    args.f2 = data.raySource.z;
                    args.f3 = data.rayTarget.x;
                    args.f4 = data.rayTarget.y;
                    args.f5 = data.rayTarget.z;
                }

                System.IntPtr argsPtr = new System.IntPtr(&args);
                float tmin = SceneBuilder_IntersectFragment(argsPtr);

                if (tmin >= 0)
                {
                    data.normal.x = args.f0;
                    data.normal.y = args.f1;
                    data.normal.z = args.f2;
                    data.backface = args.f3 > 0;
                    data.vert0.x = args.f4;
                    data.vert0.y = args.f5;
                    data.vert0.z = args.f6;
                    data.vert1.x = args.f7;
                    data.vert1.y = args.f8;
                    data.vert1.z = args.f9;
                    data.vert2.x = args.f10;
                    data.vert2.y = args.f11;
                    data.vert2.z = args.f12;
                }

                fileMap.UnUse(false);

                return tmin;
            }

            return -1;
        }

        /// <summary>
        /// The caller supplies the mapped file and keeps it, so nothing is released here. The face
        /// index goes in f0, and corners are copied only when tmin &gt;= 0. The method still
        /// returns true for any non-null map, so data keeps its old corners when the lookup finds
        /// nothing.
        /// </summary>
        internal unsafe bool GetTriangle(int faceIdx, FileMapManager.FileMap fileMap, ref IntersectData data)
        {
            if (fileMap != null)
            {
                IntersectFragmentArgs args;
                {
                    args = new IntersectFragmentArgs();

                    args.mem = fileMap.basePtr;
                    args.offset = fileMap.baseOffset + def.storage.offset;
                    args.tree_len = def.tree_len;
                    args.verticesCount = def.verticesCount;
                    args.indicesCount = def.indicesCount;
                    args.format = def.storage.format;
                    args.lenght = (int)def.storage.lenght;

                    args.f0 = faceIdx;
                }

                System.IntPtr argsPtr = new System.IntPtr(&args);
                float tmin = SceneBuilder_GetFragmentTriangle(argsPtr);
                if (tmin >= 0)
                {
                    data.vert0.x = args.f4;
                    data.vert0.y = args.f5;
                    data.vert0.z = args.f6;
                    data.vert1.x = args.f7;
                    data.vert1.y = args.f8;
                    data.vert1.z = args.f9;
                    data.vert2.x = args.f10;
                    data.vert2.y = args.f11;
                    data.vert2.z = args.f12;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends the two points in f0..f5 and the radius r in f6. On success, nearest comes back in
        /// f0..f2 and closest in f3..f5. Both ref vectors are left untouched on failure or when the
        /// file cannot be mapped.
        /// </summary>
        public override unsafe bool Nearest(CadPart cadPart, UnityEngine.Vector3 pUp, UnityEngine.Vector3 pDown, float r, ref UnityEngine.Vector3 nearest, ref UnityEngine.Vector3 closest)
        {
            string filename = cadPart.getEntryFullFileName(def.storage.blob_index);
            FileMapManager.FileMap fileMap = THIS.fileMapManager.Use(filename);
            if (fileMap != null)
            {
                {
                    IntersectFragmentArgs args = new IntersectFragmentArgs();
                    {
                        args.mem = fileMap.basePtr;
                        args.offset = fileMap.baseOffset + def.storage.offset;
                        args.tree_len = def.tree_len;
                        args.verticesCount = def.verticesCount;
                        args.indicesCount = def.indicesCount;
                        args.format = def.storage.format;
                        args.lenght = (int)def.storage.lenght;

                        args.f0 = pUp.x;
                        args.f1 = pUp.y;
                        args.f2 = pUp.z;

                        args.f3 = pDown.x;
                        args.f4 = pDown.y;
                        args.f5 = pDown.z;

                        args.f6 = r;
                    }

                    System.IntPtr argsPtr = new System.IntPtr(&args);
                    bool res = SceneBuilder_NearestFragment(argsPtr);
                    if (res)
                    {
                        nearest.x = args.f0;
                        nearest.y = args.f1;
                        nearest.z = args.f2;

                        closest.x = args.f3;
                        closest.y = args.f4;
                        closest.z = args.f5;
                    }
                    fileMap.UnUse(false);

                    return res;
                }
            }

            return false;
        }

        /// <summary>
        /// memUsage is derived from the definition alone, whereas the point-cloud fragment also
        /// passes its part.
        /// </summary>
        public FragmentMem(vim.Fragment3Def def)
        {
            this.def = def;
            memUsage = new MemUsage(def);
        }

        /// <summary>
        /// Uses the same layout as the point-cloud reader: items_count fixed-size definitions per
        /// storage block, read in order into one array, with each file map released after its
        /// block.
        /// </summary>
        public static FragmentMem[] CreateAll(CadPart cadPart)
        {
            List<vim.Storage3Def> fragments = cadPart.sceneDef.fragments;
            int itemsCount = cadPart.getStorageItemsCount(fragments);
            var array = new FragmentMem[itemsCount];

            if (itemsCount > 0)
            {
                int outIdx = 0;

                foreach (vim.Storage3Def sdef in fragments)
                {
                    string filename = cadPart.getEntryFullFileName(sdef.blob_index);
                    FileMapManager.FileMap fileMap = THIS.fileMapManager.Use(filename);
                    unsafe
                    {
                        {
                            vim.Fragment3Def def = new vim.Fragment3Def();
                            int defSize = Marshal.SizeOf(typeof(vim.Fragment3Def));

                            for (int i = 0; i < sdef.items_count; ++i)
                            {
                                // Item i starts at sdef.offset + i * defSize; with a 64-byte
                                // definition, for example, item 2 starts 128 bytes past the block
                                // offset.
                                fileMap.Read(sdef.offset + i * defSize, new IntPtr(&def), defSize);

                                array[outIdx] = new FragmentMem(def);
                                ++outIdx;
                            }
                        }
                    }

                    fileMap.UnUse(false);
                }
            }

            return array;
        }
    }
}
