/*
 * Manages memory-mapped scene files and the loading of mesh and point-cloud fragments into Unity
 * meshes. FileMap maps a whole file through native calls and counts its users under a lock, so
 * many fragment loads can share one mapping. Buf reserves CPU arrays through CycleBuf and records
 * the reserved bytes in the strategy's memory counters. It fills those arrays either with a native
 * loader over the mapped file or by decoding a storage stream, and then turns them into a Mesh and
 * releases them. Fragment holds the load state and memory estimates that the strategy reads.
 * FragmentCombine packs several FragmentMem pieces into one world-space buffer on the loading
 * thread, and its Update later builds the mesh and material on the main thread.
 */
using System;
using System.Buffers;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using Debug = UnityEngine.Debug;
using Unity.Burst;

using UnityEngine;
using amazon.lib;
using vim;
using static vim.PointCloudJS;


using static ralveto.Utils;
using RTL;

using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Scene3Fragment3Def = vim.Fragment3Def;

public sealed partial class SceneBuilder {
  #region file map
  partial class FileMapManager {
    public partial class FileMap : IDisposable {
      /// <summary>
      /// Use, UnUse and delete all take this lock. delete calls UnUse while already holding it,
      /// which works because C# locks are re-entrant on the same thread.
      /// </summary>
      object lockObject = new object();
      //--
      public FileMap(string fullFileName, string nameOfMappingObject) {
        this.FullFileName = fullFileName;
        // The length is read once, here. Every later mapping covers exactly this many bytes from
        // offset 0.
        this.Lenght = new FileInfo(fullFileName).Length;
        // The native object is created now, but nothing is mapped until the first successful Use.
        nativeObj = SceneBuilder3_FileMap_New();
        this.nameOfMappingObject = nameOfMappingObject;
      }
      //--
      public int UseCounter {
        // Read without the lock, so the value may already be stale when the caller looks at it.
        get { return useCounter; }
      }
      public bool IsMap {
        // The mapped state follows fileStream: a successful Use leaves it set, and a failed map or
        // a final unmap sets it back to null.
        get { return fileStream != null; }
      }
      /// <summary>
      /// When the file is already mapped, Use only adds a user. Otherwise it opens the file,
      /// read-write when a mapping object name is given and read-only when not, sharing read and
      /// write either way. It then maps the whole file. On an open or map failure it returns false
      /// and leaves the counter unchanged.
      /// </summary>
      public bool Use(FileMapManager manager) {
        lock (lockObject) {
          if (IsMap) {
            useCounter++;
            return true;
          }
          var resultInfo = TryIO(() => {
            fileStream = File.Open(FullFileName, FileMode.Open, nameOfMappingObject != null ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite);
          }, "FileMap.Use", false);
          // A failed open through TryIO is reported as false, so the caller can fall back to
          // reading the file another way.
          if (!resultInfo.IsOk) {
            return false;
          }
          //
          handle = fileStream.Handle;
          //
          basePtr = SceneBuilder3_FileMap_Map(nativeObj, handle, 0, Lenght, ref baseOffset, nameOfMappingObject);
          // After a first failed map, the manager is asked to lower its limit by this file's
          // length. The counter is raised for the duration of that call so this map is not at zero
          // while the manager works. It is then restored before the single retry.
          if (basePtr == IntPtr.Zero) {
            useCounter++;
            manager.downLenghtLimit(Lenght);
            useCounter--;
            basePtr = SceneBuilder3_FileMap_Map(nativeObj, handle, 0, Lenght, ref baseOffset, nameOfMappingObject);
          }
          // After a second failure the stream is closed and cleared, so IsMap is false and a later
          // Use starts again from the open.
          if (basePtr == IntPtr.Zero) {
            Log.Write("ACHTUNG : SceneBuilder3_FileMap_Map returns null");
            fileStream.Close();
            fileStream = null;
            return false;
          }
          useCounter++;
          return true;
        }
      }
      /// <summary>
      /// Offset is relative to the start of the file, and baseOffset, as returned by the map call,
      /// is added to it. This reads through basePtr, so it needs a successful Use that has not been
      /// released yet.
      /// </summary>
      public void Read(long offset, IntPtr to, int lenght) {
        SceneBuilder3_FileMap_UnMap_Read(basePtr, offset + baseOffset, to, lenght);
      }
      /// <summary>
      /// The counter never drops below zero. The mapping is released only when the count reaches
      /// zero and unMap is true. Without unMap, a zero-user file stays mapped, so the next Use
      /// reuses it cheaply.
      /// </summary>
      public void UnUse(bool unMap = false) {
        lock (lockObject) {
          if (useCounter > 0) {
            useCounter--;
          }
          if (useCounter == 0 && fileStream != null && unMap) {
            // Errors from unmapping or closing are only logged. fileStream is cleared anyway, so
            // the map counts as unmapped afterwards.
            try {
              SceneBuilder3_FileMap_UnMap(nativeObj);
              fileStream.Close();
            } catch (Exception ex) {
              Log.Write(ex.ToString());
            }
            fileStream = null;
          }
        }
      }
      /// <summary>
      /// delete forces the counter to zero so that UnUse(true) releases the mapping whatever users
      /// remain, and then frees the native object. Zeroing nativeObj makes a second call do
      /// nothing.
      /// </summary>
      public void delete() {
        lock (lockObject) {
          if (nativeObj != IntPtr.Zero) {
            useCounter = 0; //force UnUse
            UnUse(true);
            SceneBuilder3_FileMap_Delete(nativeObj);
            nativeObj = IntPtr.Zero;
          }
        }
      }
      /// <summary>
      /// Dispose drops a single use and never unmaps. The native object is freed only by delete.
      /// </summary>
      public void Dispose() {
        UnUse();
      }
    }
  }
  #endregion file map
}

#region SceneBuilder
public sealed partial class SceneBuilder {
  #region fragment
  /// <summary>
  /// Pairs a part with one of its fragments. Equals compares both fields by reference.
  /// </summary>
  struct FragmentLoad : IEquatable<FragmentLoad> {
    public CadPart cadPart;
    public Fragment fragment;

    public bool Equals(FragmentLoad other) {
      return other.cadPart == cadPart && other.fragment == fragment;
    }
  }
  #endregion fragment

  #region Fragment
  /// <summary>
  /// Base for loadable fragments. It keeps the user count, memory estimate and load state, and its
  /// virtual hooks default to doing nothing, false or -1.
  /// </summary>
  class Fragment {
    public int useCounter;
    public MemUsage memUsage;
    /// <summary>
    /// volatile, so a state written on one thread is seen by reads on another without extra
    /// locking.
    /// </summary>
    public volatile LoadState loadState;
    /// <summary>
    /// Compared with strategy.cur_tick so that per-tick work is counted only once per tick.
    /// </summary>
    public int strategy_tick;

    protected Mesh _mesh;
    protected Buf buf;

    #region MemUsage
    /// <summary>
    /// Byte estimates of a fragment's mesh. sys is the size of the mesh arrays, and driver is the
    /// same amount plus any extra added by a constructor.
    /// </summary>
    public struct MemUsage {
      public int sys;
      public int driver;
      #region public
      public void Inc(MemUsage other) {
        sys += other.sys;
        driver += other.driver;
      }
      public void clear() {
        sys = 0;
        driver = 0;
      }
      #endregion public
      #region constructors
      public MemUsage(MemUsage other) {
        sys = other.sys;
        driver = other.driver;
      }
      public MemUsage(CadPartPointCloud cadPartPointCloud, FragmentPointCloud3Def def) {
        driver = 0;
        int verticesCount = def.verticesCount;
        // Example: 1000 points give 12000 bytes of positions plus 4000 bytes of colors, so 16000
        // bytes for both sys and driver.
        driver += verticesCount * 3 * 4;    // _mesh.vertices
        driver += verticesCount * 4;        // _mesh.colors32
        sys = driver;
      }
      /// <summary>
      /// Example: 1000 vertices with normals and uv1 and 3000 indices give 12000 + 12000 + 8000 +
      /// 6000 = 38000 bytes of sys, and driver is 40048.
      /// </summary>
      public MemUsage(Fragment3Def def) {
        driver = 0;
        int verticesCount = def.verticesCount;
        driver += verticesCount * 3 * 4;    // _mesh.vertices
        if (def.exist_normals) {
          driver += verticesCount * 3 * 4;  // _mesh.normals
        }
        if (def.exist_tangents) {
          driver += verticesCount * 4 * 4;  // _mesh.tangents
        }
        if (def.exist_uv1) {
          driver += verticesCount * 2 * 4;  // _mesh.uv
        }
        if (def.exist_uv2) {
          driver += verticesCount * 2 * 4;  // _mesh.uv2
        }
        if (def.exist_colors) {
          driver += verticesCount * 4;      // _mesh.colors32
        }
        // Indices are counted at 2 bytes each, as 16-bit mesh indices.
        driver += def.indicesCount * 2;     // _mesh.SetIndices(surface, a, 0);
        sys = driver;
        // Added after sys is copied, so only the driver estimate carries this margin.
        driver += 2048;                     // for destroy
      }
      #endregion constructors
    }
    #endregion MemUsage
    #region LoadState
    /// <summary>
    /// Declaration order follows the loading steps. FragmentCombine.Update drops back to
    /// LoadingThread when data is not ready, and resets to None on unload.
    /// </summary>
    public enum LoadState {
      None,
      LoadingThread,
      LoadingTexture,
      LoadingMain,
      Loaded,
    }
    #endregion LoadState
    #region Buf
    /// <summary>
    /// CPU-side staging for one mesh. memBuf holds the bytes reserved through CycleBuf and counted
    /// in strategy.cur_mem_buf, and loaded is set by the caller once every piece has been filled.
    /// </summary>
    public class Buf {
      public Buf next;
      public int topology;
      //--
      public Vector3[] vertices;
      public Color32[] colors;
      public Vector2[] uvs1;
      public Vector2[] uvs2;
      public Vector3[] normals;
      public Vector4[] tangents;
      public int[] surface;
      public IntPtr pVertices;
      public IntPtr pNormals;
      //--
      public int memBuf;
      public bool loaded;
      //--
      static float[] sin256;
      static float[] cos256;
      void initSinCos256() {
        if (sin256 != null) {
          return;
        }
        sin256 = new float[256];
        cos256 = new float[256];
        for (int i = 0; i < 256; i++) {
          double angle = i * (2 * Math.PI / 256.0f);
          sin256[i] = (float)Math.Sin(angle);
          cos256[i] = (float)Math.Cos(angle);
        }
      }
      /// <summary>
      /// Does nothing when memBuf is 0. A Buf whose create failed, or that was already cleared,
      /// therefore never frees its arrays twice or lowers the counter twice.
      /// </summary>
      public void clear() {
        if (memBuf == 0) {
          return;
        }
        SceneBuilder.CycleBuf.FreeFragmentBuf(this);
        loaded = false;
        vertices = null;
        colors = null;
        uvs1 = null;
        uvs2 = null;
        normals = null;
        tangents = null;
        surface = null;
        //
        lock (THIS.strategy.lock_mem) {
          THIS.strategy.cur_mem_buf -= memBuf;
        }
        memBuf = 0;
      }
      /// <summary>
      /// Each stream present is sized as 64 bytes of padding plus its data. Example: 1000 vertices,
      /// 3000 indices and no optional streams give 64 + 12000 + 64 + 12000 = 24128 bytes. On
      /// success the total is added to cur_mem_buf. On failure memBuf is zeroed so that clear stays
      /// a no-op and the caller can retry.
      /// </summary>
      public bool create(Fragment3Def def) {
        topology = def.topology;
        int verticesCount = def.verticesCount;
        //
        const int align = 64;
        memBuf = align + 3 * 4 * verticesCount;
        memBuf += align + 2 * 2 * def.indicesCount;
        if (def.exist_colors) {
          memBuf += align + 1 * 4 * verticesCount;
        }
        if (def.exist_uv1) {
          memBuf += align + 2 * 4 * verticesCount;
        }
        if (def.exist_uv2) {
          memBuf += align + 2 * 4 * verticesCount;
        }
        if (def.exist_normals) {
          memBuf += align + 3 * 4 * verticesCount;
        }
        if (def.exist_tangents) {
          memBuf += align + 4 * 4 * verticesCount;
        }
        //
        bool ret = SceneBuilder.CycleBuf.AllocFragmentBuf(this, def);
        if (ret) {
          lock (THIS.strategy.lock_mem) {
            THIS.strategy.cur_mem_buf += memBuf;
          }
        } else {
          memBuf = 0;
        }
        return ret;
      }
      /// <summary>
      /// A point cloud needs only positions and colors. A minimal Fragment3Def carrying the vertex
      /// count is built just to drive the allocator.
      /// </summary>
      public bool create(CadPartPointCloud cadPartPointCloud, FragmentPointCloud3Def def) {
        topology = (int)Scene3Fragment3Def.Topology.Points;
        int verticesCount = def.verticesCount;
        //
        const int align = 64;
        memBuf = align + 3 * 4 * verticesCount;
        memBuf += align + 1 * 4 * verticesCount;
        //
        Fragment3Def fragment3Def = new Fragment3Def {
          verticesCount = def.verticesCount,
          exist = 1,
        };
        bool ret = SceneBuilder.CycleBuf.AllocFragmentBuf(this, fragment3Def);
        if (ret) {
          lock (THIS.strategy.lock_mem) {
            THIS.strategy.cur_mem_buf += memBuf;
          }
        } else {
          memBuf = 0;
        }
        return ret;
      }

      /// <summary>
      /// Writes starting at vertices_offset and indexes_offset, so several fragments can be packed
      /// one after another into the same arrays. The mapped path hands the arrays to the native
      /// loader, and the stream path decodes them here. Any exception is logged and turned into
      /// false.
      /// </summary>
      public bool load(CadPart cadPart, Fragment3Def def, int vertices_offset, int indexes_offset) {
        try {
          string file = cadPart.getEntryFullFileName(def.storage.blob_index);
          // A null map, for example when the file cannot be opened, sends the load to the storage
          // stream below.
          FileMapManager.FileMap fileMap = THIS.fileMapManager.Use(file, null);
          if (fileMap != null) {
            try {
              GCHandle loadFragment = GCHandleAlloc(new LoadFragmentArgs() {
                vertices = vertices,
                indexes = surface,
                colors = colors,
                uvs1 = uvs1,
                uvs2 = uvs2,
                normals = normals,
                tangents = tangents,
                vertices_offset = vertices_offset,
                vertices_count = def.verticesCount,
                indexes_offset = indexes_offset,
                indexes_count = def.indicesCount,
              });
              // Fragment data begins tree_len bytes after the storage offset. The length passed is
              // the stored length minus those bytes.
              bool ret = SceneBuilder_LoadFragment(fileMap.basePtr, fileMap.baseOffset + def.storage.offset + def.tree_len, (int)(def.storage.lenght - def.tree_len), GCHandleAddr(loadFragment), def.storage.format);
              // The handle is freed before the result is checked, so a failed native load does not
              // keep it.
              loadFragment.Free();
              if (ret == false) {
                throw new Exception(string.Format("Error reading fragment from file {0}", file));
              }
            } finally {
              // Releases this use without unmapping, so the next fragment from the same file finds
              // it already mapped.
              THIS.fileMapManager.UnUse(fileMap);
            }
          } else {
            using (var st = cadPart.storage.OpenEntry(cadPart.getBlobPath(def.storage.blob_index))) {
              BinaryReader br = new BinaryReader(st);
              st.Position = def.storage.offset + def.tree_len;
              int vertices_count = def.verticesCount;
              // IndexedVertices layout: float positions, 16-bit indices, then the optional RGB
              // bytes, float UVs, and 16-bit packed normals and tangents, in that order.
              if (def.storage.format == (int)EStorageFormat.IndexedVertices) {
                for (int i = 0; i < vertices_count; i++) {
                  vertices[vertices_offset + i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                }
                for (int i = 0; i < def.indicesCount; i++) {
                  // Stored indices are local to the fragment. Adding vertices_offset rebases them
                  // into the shared array: with an offset of 500, a stored index 3 becomes 503.
                  surface[indexes_offset + i] = vertices_offset + br.ReadUInt16();
                }
                if (def.exist_colors) {
                  for (int i = 0; i < vertices_count; i++) {
                    // Only RGB is stored, so alpha is always 255.
                    colors[vertices_offset + i] = new Color32(br.ReadByte(), br.ReadByte(), br.ReadByte(), 255);
                  }
                }
                if (def.exist_uv1) {
                  for (int i = 0; i < vertices_count; i++) {
                    uvs1[vertices_offset + i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                  }
                }
                if (def.exist_uv2) {
                  for (int i = 0; i < vertices_count; i++) {
                    uvs2[vertices_offset + i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                  }
                }
                if (def.exist_normals) {
                  initSinCos256();
                  for (int i = 0; i < vertices_count; i++) {
                    // The low byte indexes the polar angle and the high byte the azimuth, giving
                    // (sin a·cos b, sin a·sin b, cos a). Example: 0x0040 gives a = 64, a quarter
                    // turn, and b = 0, so the normal is (1, 0, 0).
                    int val = br.ReadUInt16();
                    int a = (val >> 0) & 0xFF;
                    int b = (val >> 8) & 0xFF;
                    normals[vertices_offset + i] = new Vector3(sin256[a] * cos256[b], sin256[a] * sin256[b], cos256[a]);
                  }
                }
                if (def.exist_tangents) {
                  initSinCos256();
                  for (int i = 0; i < vertices_count; i++) {
                    // The low byte is the polar angle. Bits 8 to 14 hold the azimuth in 128 steps,
                    // which is doubled to index the 256-entry table. Bit 15 sets w to -1. Example:
                    // 0x8040 gives (1, 0, 0, -1).
                    int val = br.ReadUInt16();
                    int a = (val >> 0) & 0xFF;
                    int b = (val >> 8) & 0x7F;
                    tangents[vertices_offset + i] = new Vector4(sin256[a] * cos256[b * 2], sin256[a] * sin256[b * 2], cos256[a], ((val & 0x8000) != 0) ? -1 : 1);
                  }
                }
              } else if (def.storage.format == (int)EStorageFormat.PackedVertices) {
                // The packed header gives a step per axis and a minimum, and each coordinate is
                // min + step × uint16. Example: with min.x 10, step 0.01 and a stored 250, x is
                // 12.5.
                Vector3 quant = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                Vector3 min = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                for (int i = 0; i < vertices_count; i++) {
                  vertices[vertices_offset + i] = new Vector3(min.x + quant.x * br.ReadUInt16(), min.y + quant.y * br.ReadUInt16(), min.z + quant.z * br.ReadUInt16());
                }
                for (int i = 0; i < def.indicesCount; i++) {
                  surface[indexes_offset + i] = vertices_offset + br.ReadUInt16();
                }
                if (def.exist_colors) {
                  for (int i = 0; i < vertices_count; i++) {
                    colors[vertices_offset + i] = new Color32(br.ReadByte(), br.ReadByte(), br.ReadByte(), 255);
                  }
                }
                if (def.exist_uv1) {
                  for (int i = 0; i < vertices_count; i++) {
                    uvs1[vertices_offset + i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                  }
                }
                if (def.exist_uv2) {
                  // Second UVs are stored as uint16 scaled by 1/4095, so 4095 decodes to 1.0 and 0
                  // to 0.0.
                  float K = 1f / 4095f;
                  for (int i = 0; i < vertices_count; i++) {
                    uvs2[vertices_offset + i] = new Vector2(K * br.ReadUInt16(), K * br.ReadUInt16());
                  }
                }
                if (def.exist_normals) {
                  initSinCos256();
                  for (int i = 0; i < vertices_count; i++) {
                    int val = br.ReadUInt16();
                    int a = (val >> 0) & 0xFF;
                    int b = (val >> 8) & 0xFF;
                    normals[vertices_offset + i] = new Vector3(sin256[a] * cos256[b], sin256[a] * sin256[b], cos256[a]);
                  }
                }
                if (def.exist_tangents) {
                  initSinCos256();
                  for (int i = 0; i < vertices_count; i++) {
                    int val = br.ReadUInt16();
                    int a = (val >> 0) & 0xFF;
                    int b = (val >> 8) & 0x7F;
                    tangents[vertices_offset + i] = new Vector4(sin256[a] * cos256[b * 2], sin256[a] * sin256[b * 2], cos256[a], ((val & 0x8000) != 0) ? -1 : 1);
                  }
                }
              } else {
                // Other formats throw, which the catch below turns into a logged false.
                throw new Exception(string.Format("Unknown fragment format {0}", def.storage.format));
              }
            }
          }
          return true;
        } catch (Exception exception) {
          Log.Write("SceneBuilder thread: {0}", exception.ToString());
          return false;
        }
      }
      /// <summary>
      /// Only storage format 19 is decoded; any other value throws and returns false. Positions are
      /// integers scaled and offset from the minimum corner of the node's bounding box. x is
      /// negated when PointCloudTree.convertX is set.
      /// </summary>
      public bool load(CadPartPointCloud cadPartPointCloud, FragmentPointCloud3Def def) {
        double scale = cadPartPointCloud.tree.scale;
        PointCloudTree.Node node = new PointCloudTree.Node(def.node_address);
        cadPartPointCloud.tree.getNodeAABB(node, out Vector3 min, out Vector3 max);
        List<PointAttribute> pointAttributes = cadPartPointCloud.sceneDef.point_cloud_js.pointAttributes;
        float x_prefix = PointCloudTree.convertX ? -1 : 1;
        try {
          // The mapped path passes the arrays, the box minimum, the scale and the attribute list
          // as bytes to the native loader.
          if (def.storage.format == 19) {
            string file = cadPartPointCloud.getEntryFullFileName(def.storage.blob_index);
            FileMapManager.FileMap fileMap = THIS.fileMapManager.Use(file, null);
            if (fileMap != null) {
              try {
                GCHandle load_pc_FragmentArgs = GCHandleAlloc(new Load_PC_FragmentArgs() {
                  vertices = vertices,
                  colors = colors,
                  vertices_count = def.verticesCount,
                  aabb_min_x = min.x,
                  aabb_min_y = min.y,
                  aabb_min_z = min.z,
                  scale = cadPartPointCloud.tree.scale,
                  attribs = pointAttributes.ConvertAll(attr => (byte)attr).ToArray(),
                });
                bool ret = SceneBuilder_LoadPointCloudFragment(fileMap.basePtr, fileMap.baseOffset + def.storage.offset + def.tree_len, GCHandleAddr(load_pc_FragmentArgs));
                load_pc_FragmentArgs.Free();
                if (ret == false) {
                  throw new Exception("Error reading fragment from file " + file);
                }
              } finally {
                THIS.fileMapManager.UnUse(fileMap);
              }
            } else {
              // The stream fallback reads interleaved points. For each point, every attribute is
              // read in pointAttributes order, and the results are written from index 0.
              using (var stream = cadPartPointCloud.storage.OpenEntry(cadPartPointCloud.getBlobPath(def.storage.blob_index))) {
                var binaryReader = new BinaryReader(stream);
                stream.Position = def.storage.offset + def.tree_len;
                int vertices_count = def.verticesCount;
                for (int i = 0; i < vertices_count; i++) {
                  foreach (PointAttribute attr in pointAttributes) {
                    if (attr == PointAttribute.POSITION_CARTESIAN) {
                      // Example: scale 0.001, stored (1500, 0, 0) and min (10, 0, 0) give (11.5,
                      // 0, 0). With convertX set, x becomes 8.5.
                      vertices[i] = (float)scale * new Vector3(
                        x_prefix * binaryReader.ReadInt32(),
                        binaryReader.ReadInt32(),
                        binaryReader.ReadInt32()
                      ) + min;
                    } else if (attr == PointAttribute.COLOR_PACKED) {
                      // Packed color keeps all four stored bytes, alpha included.
                      colors[i] = new Color32(
                        binaryReader.ReadByte(),
                        binaryReader.ReadByte(),
                        binaryReader.ReadByte(),
                        binaryReader.ReadByte()
                      );
                    } else if (attr == PointAttribute.INTENSITY) {
                      // Intensity becomes a gray color with three equal channels and full alpha.
                      int clr = binaryReader.ReadUInt16();
                      byte clr8 = (byte)(256 * clr / MEMORY_FOR_PHOTO_MB);
                      colors[i] = new Color32(clr8, clr8, clr8, 255);
                    } else {
                      // One unknown attribute aborts the whole fragment, because the byte stride
                      // of the remaining data would be unknown.
                      throw new Exception(string.Format("Unknown fragment PointAttribute {0}", attr));
                    }
                  }
                }
              }
            }
            return true;
          }
          throw new Exception(string.Format("Unknown fragment format: {0}", def.storage.format));
        } catch (Exception exception) {
          Log.Write("SceneBuilder thread: {0}", exception.ToString());
          return false;
        }
      }


      #region Load2
      /// <summary>
      /// Maps the stored topology to a MeshTopology, with triangles for any value not listed. It
      /// sets only the channels whose arrays exist, builds the mesh, then calls clear, so the Buf
      /// holds no data afterwards.
      /// </summary>
      public Mesh Update(bool isUploadMeshData = true) {
        MeshTopology meshTopology = MeshTopology.Triangles;
        switch ((Scene3Fragment3Def.Topology)topology) {
          case Scene3Fragment3Def.Topology.Lines: meshTopology = MeshTopology.Lines; break;
          case Scene3Fragment3Def.Topology.Points: meshTopology = MeshTopology.Points; break;
          case Scene3Fragment3Def.Topology.Quads: meshTopology = MeshTopology.Quads; break;
          case Scene3Fragment3Def.Topology.LineStrip: meshTopology = MeshTopology.LineStrip; break;
        }
        //--
        Mesh mesh = new Mesh();
        mesh.vertices = vertices;
        if (colors != null) {
          mesh.colors32 = colors;
        }
        if (normals != null) {
          mesh.normals = normals;
        }
        if (tangents != null) {
          mesh.tangents = tangents;
        }
        if (uvs1 != null) {
          mesh.uv = uvs1;
        }
        if (uvs2 != null) {
          mesh.uv2 = uvs2;
        }
        mesh.subMeshCount = 1;
        // A surface of zero or one entry means there is no index list. Vertices are used in order:
        // with N = 4 points the indices are 0, 1, 2, 3.
        if (surface.Length <= 1) { //NEW FORMAT
          int N = vertices.Length;
          int[] indices = new int[N];
          for (int i = 0; i < N; i++) {
            indices[i] = i;
          }
          mesh.SetIndices(indices, meshTopology, 0);
        } else {
          mesh.SetIndices(surface, meshTopology, 0);
        }
        // With true, Unity uploads the mesh and marks it no longer readable, dropping its CPU
        // copy.
        if (isUploadMeshData) {
          mesh.UploadMeshData(true);
        }
        // Returns the arrays to CycleBuf and lowers cur_mem_buf. Only the returned mesh keeps the
        // data.
        clear();
        return mesh;
      }
      /// <summary>
      /// These timing hooks have empty bodies, and calls to them are dropped unless SB_TIMING_LOG
      /// is defined.
      /// </summary>
      [System.Diagnostics.Conditional("SB_TIMING_LOG")]
      internal static void DevResetStat() {
      }

      [System.Diagnostics.Conditional("SB_TIMING_LOG")]
      internal static void DevPrintStat() {
      }
      [System.Diagnostics.Conditional("SB_TIMING_LOG")]
      static void StartTiming() {
      }
      [System.Diagnostics.Conditional("SB_TIMING_LOG")]
      static void StopTiming(int numPoints) {
      }
      #endregion Load2
    }
    #endregion Buf
    #region functions
    #region MemCheckFrustum
    public virtual void MemCheckFrustum(CadPart cadPart) { }
    #endregion MemCheckFrustum

    #region MemCheckGC
    public virtual void MemCheckGC(CadPart cadPart) { }
    #endregion MemCheckGC

    #region ClearStrategyTick
    public virtual void ClearStrategyTick(CadPart cadPart) { }
    #endregion ClearStrategyTick

    #region IsOrWillBeErased
    /// <summary>
    /// Simple views of loadState. IsUnloading adds the rule that a loaded fragment with no users
    /// can be released.
    /// </summary>
    public bool IsNotLoaded {
      get { return loadState == LoadState.None; }
    }
    public bool IsLoadingThread {
      get { return loadState == LoadState.LoadingThread; }
    }
    public bool IsLoadingTexture {
      get { return loadState == LoadState.LoadingTexture; }
    }
    public bool IsLoadingMain {
      get { return loadState == LoadState.LoadingMain; }
    }
    public bool IsLoaded {
      get { return loadState == LoadState.Loaded; }
    }
    public bool IsUnloading {
      get { return loadState == LoadState.Loaded && useCounter == 0; }
    }
    /// <summary>
    /// Subclasses widen this to cover a fragment that is not loaded but whose material can still be
    /// released.
    /// </summary>
    public virtual bool IsUnloadingMeshOrMaterial(CadPart cadPart) { return IsUnloading; }
    #endregion IsOrWillBeErased

    #region MemInc
    /// <summary>
    /// Adds or subtracts memUsage.sys to both cur_mem_fragments and cur_mem under lock_mem. Calls
    /// must be paired: true once the buffer is filled, and false when a Loaded fragment unloads.
    /// </summary>
    protected void MemInc(bool bInc) {
      lock (THIS.strategy.lock_mem) {
        long val = this.memUsage.sys;
        if (!bInc) {
          val = -val;
        }
        THIS.strategy.cur_mem_fragments += val;
        THIS.strategy.cur_mem += val;
      }
    }
    /// <summary>
    /// Tracks the memory of meshes that actually exist in cur_mem_real, separately from the
    /// estimates MemInc counts.
    /// </summary>
    protected void MemRealInc(bool bInc) {
      lock (THIS.strategy.lock_mem) {
        long val = this.memUsage.sys;
        if (!bInc) {
          val = -val;
        }
        THIS.strategy.cur_mem_real += val;
      }
    }
    #endregion MemInc

    #region UnUse
    public virtual void UnUse(CadPart cadPart) { }
    #endregion UnUse

    #region ExistTextureNativeCreating/Created
    public virtual bool ExistTextureNativeCreating(CadPart cadPart) { return false; }
    public virtual bool ExistTextureNativeCreated(CadPart cadPart) { return false; }
    #endregion ExistTextureNativeCreating/Created

    #region Load
    public virtual bool Load(CadPart cadPart, bool worksIsEmpty) { return false; }
    #endregion Load

    #region Update
    public virtual void Update(CadPart cadPart) { }
    #endregion Update

    #region delete
    public virtual void delete(CadPart cadPart) { }
    #endregion delete

    #region Intersect
    /// <summary>
    /// -1 means no hit.
    /// </summary>
    public virtual float Intersect(CadPart cadPart, ref IntersectData data) { return -1; }
    #endregion Intersect

    #region Nearest
    public virtual bool Nearest(CadPart cadPart, Vector3 pUp, Vector3 pDown, float r, ref Vector3 nearest, ref Vector3 closest) { return false; }
    #endregion Nearest
    #endregion functions
    #region properties
    /// <summary>
    /// Replacing the mesh destroys the old one, immediately in the editor and deferred otherwise.
    /// Assigning the same mesh again does nothing, and meshCreated follows whether a mesh is now
    /// set.
    /// </summary>
    public Mesh mesh {
      get { return _mesh; }
      protected set {
        if (_mesh == value) {
          return;
        }
        if (_mesh != null) {
          if (Application.isEditor) {
            UnityEngine.Object.DestroyImmediate(_mesh, true);
          } else {
            UnityEngine.Object.Destroy(_mesh);
          }
        }
        _mesh = value;
        meshCreated = _mesh != null;
      }
    }
    public bool meshCreated { get; private set; }
    #endregion properties
    #region static
    /// <summary>
    /// Zero marks the size as not yet computed, so it is calculated once and then reused.
    /// </summary>
    static int _SIZEOF;
    public static unsafe int SIZEOF {
      get {
        if (_SIZEOF == 0) {
          _SIZEOF
              = /*Mesh*/(12)
              + sizeof(MemUsage)
              + /*Buf*/(16);
        }
        return _SIZEOF;
      }
    }
    #endregion static
  }
  #endregion Fragment

  #region FragmentCombine
  /// <summary>
  /// One drawable built from several FragmentMem pieces, each found by object id plus a fragment
  /// offset. They are merged into one world-space mesh with one material.
  /// </summary>
  class FragmentCombine : Fragment {
    #region struct Item
    public struct Item {
      public ObjID objId;
      public int fragment_offset;
    }
    #endregion struct Item

    public FragmentCombine next;
    public List<Item> items = new List<Item>();

    public int visible_color;

    public MaterialMem materialMem;
    public int render_tick;

    #region Mem
    /// <summary>
    /// In use means keep. Loaded and unused means unload. A fragment still loading stays. A
    /// fragment that is not loaded qualifies only if its material is unused and still has textures
    /// assigned, so those can be released.
    /// </summary>
    public override bool IsUnloadingMeshOrMaterial(CadPart cadPart) {
      if (useCounter != 0) {
        return false;
      }
      if (loadState == LoadState.Loaded) {
        return true;
      }
      if (loadState != LoadState.None) {
        return false;
      }
      MaterialMem materialMem = this.materialMem;
      return materialMem.useCounter == 0 && materialMem.texturesAssigned;
    }
    /// <summary>
    /// Counts driver memory once per strategy tick. Further calls in the same tick add nothing.
    /// </summary>
    public override void MemCheckFrustum(CadPart cadPart) {
      if (strategy_tick != THIS.strategy.cur_tick) {
        ///OnStrategySwitchTo
        strategy_tick = THIS.strategy.cur_tick;
        THIS.strategy.cur_check_frustum_mem += memUsage.driver;
        materialMem.MemCheckFrustum(cadPart);
      }
    }
    /// <summary>
    /// Unlike MemCheckFrustum, this counts on every call.
    /// </summary>
    public override void MemCheckGC(CadPart cadPart) {
      THIS.strategy.cur_check_frustum_mem += memUsage.driver;  //--inc anyway
      materialMem.MemCheckGC(cadPart);
    }
    /// <summary>
    /// A zero tick makes the next MemCheckFrustum count again, unless cur_tick is itself zero.
    /// </summary>
    public override void ClearStrategyTick(CadPart cadPart) {
      strategy_tick = 0;
      materialMem.ClearStrategyTick(cadPart);
    }
    #endregion Mem
    #region UnUse
    /// <summary>
    /// The material is released only as the last user leaves, that is, when the count goes from 1
    /// to 0.
    /// </summary>
    public override void UnUse(CadPart cadPart) {
      if (useCounter == 1) {
        materialMem.UnUse(cadPart);
      }
      useCounter--;
    }
    #endregion UnUse
    #region ExistTextureNativeCreating/Created
    public override bool ExistTextureNativeCreating(CadPart cadPart) {
      return materialMem.ExistNativeCreating(cadPart);
    }
    public override bool ExistTextureNativeCreated(CadPart cadPart) {
      return materialMem.ExistNativeCreated(cadPart);
    }
    #endregion ExistTextureNativeCreating/Created
    #region Load
    /// <summary>
    /// Runs in two passes. The first sums the vertex and index counts of all items to size a single
    /// buffer. The second loads each item at running offsets and moves it to world space. It
    /// returns false on allocation failure so the caller retries. Afterwards it loads the material;
    /// if that fails while worksIsEmpty is set, the material is skipped and the result is true.
    /// </summary>
    public override bool Load(CadPart cadPart, bool worksIsEmpty) {
      if (!meshCreated) {
        if (buf == null || !buf.loaded) {
          Fragment3Def fd = new Fragment3Def();
          foreach (Item i in items) {
            THIS.GetObjRegularAccess(i.objId, out ObjRegularAccess objRegularAccess);
            FragmentMem fm = objRegularAccess.instanceCadPart.cadPart.fragments[
                objRegularAccess.Const.fragment_index + i.fragment_offset
            ] as FragmentMem;
            // exist and topology are overwritten by each item, so the last item's values decide
            // which streams are allocated.
            fd.exist = fm.def.exist;
            fd.topology = fm.def.topology;
            fd.verticesCount += fm.def.verticesCount;
            fd.indicesCount += fm.def.indicesCount;
          }
          if (buf == null) {
            buf = THIS.fragmentBuf_New();
          }
          // buf stays unloaded, so the next call starts both passes again.
          if (!buf.create(fd)) {
            return false;                                        //retry
          }
          var vertices_offset = 0;
          var indexes_offset = 0;
          for (int i = 0; i < items.Count; i++) {
            Item item_i = items[i];
            THIS.GetObjRegularAccess(item_i.objId, out ObjRegularAccess objRegularAccess);
            CadPartRegular cadPartRegular = objRegularAccess.instanceCadPart.cadPart;
            FragmentMem fragmentMem = cadPartRegular.fragments[
            objRegularAccess.Const.fragment_index + item_i.fragment_offset
            ] as FragmentMem;
            int vertices_count = fragmentMem.def.verticesCount;
            int indexes_count = fragmentMem.def.indicesCount;
            // If a load fails while the thread is still running, that item is skipped but the
            // offsets still advance, and its range keeps whatever the arrays already held. If the
            // thread has stopped, the whole load is cancelled.
            if (!buf.load(cadPartRegular, fragmentMem.def, vertices_offset, indexes_offset)) {
              if (!THIS.thread.Run) {
                return false;                                    //--cancel load
              }
            } else {
              ObjectMem objectMem = cadPartRegular.getObject(objRegularAccess.indxObj);
              // The instance matrix is applied after the object's own matrix.
              Matrix4x4 matrix = objRegularAccess.instanceCadPart.matrix * objectMem.matrix;
              for (int q = 0; q < vertices_count; q++) {
                int bi = q + vertices_offset;
                buf.vertices[bi] = matrix.MultiplyPoint3x4(buf.vertices[bi]);
              }
              if (fd.exist_normals) {
                // Normals use the inverse-transpose so they stay perpendicular to surfaces under
                // non-uniform scale. They are not renormalized.
                matrix = matrix.inverse.transpose;
                for (int q = 0; q < vertices_count; q++) {
                  int bi = q + vertices_offset;
                  buf.normals[bi] = matrix.MultiplyVector(buf.normals[bi]);
                }
              }
            }
            vertices_offset += vertices_count;
            indexes_offset += indexes_count;
          }

          // Marks the buffer complete and counts its estimate only after every item has been
          // processed.
          buf.loaded = true;
          MemInc(true);
        }
      }
      bool ret = materialMem.Load(cadPart);
      // The non-short-circuit & evaluates both sides, and both are plain bools.
      if (!ret & worksIsEmpty) {
        materialMem.SkipLoad(cadPart);
        ret = true;
      }
      return ret;
    }
    #endregion Load
    #region Update
    /// <summary>
    /// Runs on the main thread. In LoadingMain it builds the mesh from a loaded buffer, then
    /// textures and material, and falls back to LoadingThread when either is not ready. When
    /// unloading it destroys the mesh, undoes the memory counts and resets the state to None.
    /// </summary>
    public override void Update(CadPart cadPart) {
      if (IsLoadingMain) {
        if (!meshCreated) {
          if (buf == null || !buf.loaded) {
            loadState = LoadState.LoadingThread;
            return;
          }
          // buf.Update already cleared the arrays, so only the empty Buf object goes back to the
          // pool.
          mesh = buf.Update();
          THIS.fragmentBuf_Free(buf);
          buf = null;
          MemRealInc(true);
        }
        if (!materialMem.UpdateTextures(cadPart)) {
          loadState = LoadState.LoadingThread;
          return;
        }
        materialMem.Update(cadPart, true);
        loadState = LoadState.Loaded;
      } else if (IsUnloadingMeshOrMaterial(cadPart)) {
        if (meshCreated) {
          MemRealInc(false);
          mesh = null;
        }
        // MemInc(true) came from a completed Load, so only a Loaded fragment subtracts its
        // estimate here.
        if (loadState == LoadState.Loaded) {
          MemInc(false);
        }
        materialMem.Update(cadPart, false);
        loadState = LoadState.None;
      }
    }
    #endregion Update
    #region delete
    /// <summary>
    /// Resets the state, destroys the mesh and drops any buffer. clear runs first so its arrays and
    /// counted bytes are released before the Buf is pooled.
    /// </summary>
    public override void delete(CadPart cadPart) {
      loadState = LoadState.None;
      mesh = null;
      if (buf != null) {
        buf.clear();
        THIS.fragmentBuf_Free(buf);
        buf = null;
      }
      materialMem.deleteTextures(cadPart);
    }
    #endregion delete
  }
  #endregion FragmentCombine

  #region FragmentMem
  partial class FragmentMem : Fragment {
    /// <summary>
    /// Storage location, counts, stream flags and material index for this fragment.
    /// </summary>
    public Fragment3Def def;

    #region Mem
    /// <summary>
    /// Same rule as FragmentCombine, except that the material is looked up through
    /// cadPart.materials by this fragment's material index.
    /// </summary>
    public override bool IsUnloadingMeshOrMaterial(CadPart cadPart) {
      if (useCounter != 0) {
        return false;
      }
      if (loadState == LoadState.Loaded) {
        return true;
      }
      if (loadState != LoadState.None) {
        return false;
      }
      MaterialMem materialMem = cadPart.materials[MaterialIndex];
      return materialMem.useCounter == 0 && materialMem.texturesAssigned;
    }
    static int _SIZEOF;
    /// <summary>
    /// Adds the size of the Fragment3Def to the base size, computed once and cached.
    /// </summary>
    public static unsafe int SIZEOF {
      get {
        if (_SIZEOF == 0) {
          _SIZEOF = Fragment.SIZEOF + sizeof(Fragment3Def);
        }
        return _SIZEOF;
      }
    }
    #endregion Mem

    #region prop
    public int MaterialIndex { get { return def.material_index; } }
    #endregion prop
  }
  #endregion FragmentMem
}
#endregion SceneBuilder
