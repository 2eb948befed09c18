/*
 * Collects scene objects and writes them into a single binary file. Each object's Save receives
 * the open BinaryWriter and a shared SceneDef. The header writes bytes directly, while the light,
 * material, linker, grid and level types only put their records into SceneDef. Saver owns a
 * ThreadSaver, which opens the file and writes the header on construction and passes every object
 * through WriteSceneObject under a static lock. On Close, VIMEXP_File_DESCRIPTOR appends
 * length-prefixed blobs, a second header, a type-version table, the serialized SceneDef and the
 * offset of that trailing section. Calls must go construct, write objects, then Close, and a
 * result that is not Ok deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using amazon.lib;
using ralveto;
using vimexp;
using Guid = System.Guid;

namespace vim.Vimexp2
{
    using SceneDef = vimexp.SceneDef;
    using GridDef = vimexp.GridDef;
    /// <summary>
    /// Light component whose Save puts its Component record into the scene's components list, which
    /// the descriptor later writes as a component blob.
    /// </summary>
    public class vLight_Component : IVIMEXP_Object, IComponent
    {
        public VIMEXP_TYPE VIMEXP_object_type
        {
            get { return VIMEXP_TYPE.LIGHT_COMPONENT; }
        }

        public ushort VIMEXP_object_version
        {
            get { return 1; }
        }

        /// <summary>
        /// Defaults give a point light with intensity 20, range 10 and spot_angle π; other fields
        /// keep the defaults of vimexp.Component.
        /// </summary>
        public vimexp.Component data = new vimexp.Component
        {
            type = vimexp.ComponentType.LIGHT,
            light_type = Component.LightType.POINT,
            intensity = 20,
            range = 10, 
            spot_angle = (float)Math.PI
        };

        public vimexp.Guid Id
        {
            get { return data.id; }
            set { data.id = value; }
        }
        
        public ComponentType ComponentType
        {
            get { return ComponentType.COMP_LIGHT; }
        }

        public IComponent Parent { get; set; }
        public SceneObject m_Object { get; set; }

        /// <summary>
        /// Derives Id from the light's contents, so two lights with equal values get the same Id.
        /// The first 64-bit hash covers the text of the source position and the nine rotation
        /// entries, the second covers type, color, intensity, range and spot angle, and LongToGUID
        /// joins both hashes into one Guid. Being protected, it runs only when a subclass calls it;
        /// otherwise Id stays as assigned.
        /// </summary>
        protected void CalculateId()
        {
            var sb = new StringBuilder();
            sb.Append(data.light_source_pos.x);
            sb.Append(data.light_source_pos.y);
            sb.Append(data.light_source_pos.z);
            sb.Append(data.rotation.m00);
            sb.Append(data.rotation.m01);
            sb.Append(data.rotation.m02);
            sb.Append(data.rotation.m10);
            sb.Append(data.rotation.m11);
            sb.Append(data.rotation.m12);
            sb.Append(data.rotation.m20);
            sb.Append(data.rotation.m21);
            sb.Append(data.rotation.m22);
            ulong hash_value = Hash.Long(sb.ToString());

            // Setting Length to zero empties the builder, so the second hash sees only the
            // appearance values and not the position text.
            sb.Length = 0;
            sb.Append(data.light_type);
            sb.Append(data.color.x);
            sb.Append(data.color.y);
            sb.Append(data.color.z);
            sb.Append(data.intensity);
            sb.Append(data.range);
            sb.Append(data.spot_angle);
            ulong hash_value2 = Hash.Long(sb.ToString());

            Id = vimexp.Utils.LongToGUID(hash_value, hash_value2);
        }

        /// <summary>
        /// Writes nothing to writer; it creates the components list on first use and appends data,
        /// which Close later serializes through WriteBlobs. Always returns true.
        /// </summary>
        public bool Save(BinaryWriter writer, SceneDef sceneDef)
        {
            if (sceneDef.components == null)
                sceneDef.components = new List<Component>();

            sceneDef.components.Add(data);
            return true;
        }
    }

    public class SceneMaterial : IVIMEXP_Object
    {
        public VIMEXP_TYPE VIMEXP_object_type
        {
            get { return VIMEXP_TYPE.MATERIAL; }
        }

        public ushort VIMEXP_object_version
        {
            get { return 1; }
        }
        
        /// <summary>
        /// Material record kept in the scene; Id reads and writes its id field.
        /// </summary>
        public vimexp.MaterialDesc data;

        public vimexp.Guid Id
        {
            get { return data.id; }
            set { data.id = value; }
        }

        /// <summary>
        /// Sets id to default(vimexp.Guid); CalculateId replaces Id only while Id.IsEmpty() holds,
        /// so an Id assigned before that call is kept.
        /// </summary>
        public SceneMaterial()
        {
            data = new vimexp.MaterialDesc{id = default(vimexp.Guid)};
        }

        public void CalculateId()
        {
            if (Id.IsEmpty())
                Id = vimexp.Utils.LongToGUID(GetHash());
        }

        /// <summary>
        /// Hashes the material's text form: the name when it is non-empty, then diffuse color,
        /// diffuse and bump map ids, roughness, transparency, the two offset values and cull mode,
        /// in that order. Materials with equal values and name get equal hashes, and a null and an
        /// empty name both add nothing.
        /// </summary>
        private ulong GetHash()
        {
            var sb = new StringBuilder();
            
            if (!string.IsNullOrEmpty(data.name))
                sb.Append(data.name);
            
            sb.Append(data.diffuse_color.x);
            sb.Append(data.diffuse_color.y);
            sb.Append(data.diffuse_color.z);
            
            sb.Append(data.diffuse_map_id);
            sb.Append(data.bump_map_id);
            sb.Append(data.roughness);
            sb.Append(data.transparency);
            
            sb.Append(data.offset.x);
            sb.Append(data.offset.y);
            
            sb.Append(data.cullMode);
            
            return Hash.Long(sb.ToString());
        }

        /// <summary>
        /// Like the light, it only appends data to the scene's materials list, creating the list on
        /// first use, and returns true.
        /// </summary>
        public bool Save(BinaryWriter writer, SceneDef sceneDef)
        {
            if (sceneDef.materials == null)
                sceneDef.materials = new List<MaterialDesc>();

            sceneDef.materials.Add(data);
            return true;
        }
    }

    /// <summary>
    /// Component that lists the material Guids an object uses; its Id is derived from that list.
    /// </summary>
    public class vMaterialLinker : IVIMEXP_Object, IComponent
    {
      
        public VIMEXP_TYPE VIMEXP_object_type
        {
            get { return VIMEXP_TYPE.MATERIAL_LINKER; }
        }

        public ushort VIMEXP_object_version
        {
            get { return 1; }
        }

        public vimexp.Component data = new Component
            {type = vimexp.ComponentType.MATERIALS, materials = new List<vimexp.Guid>()};

        /// <summary>
        /// Fixed Guid built from the hash of a constant string; CalculateGuid combines it with the
        /// list hash so the linker Id depends on both.
        /// </summary>
        private static readonly vimexp.Guid matLinkGuid = vimexp.Utils.LongToGUID(0, Hash.Long("MaterialLinkerComp"));
        
        public vimexp.Guid Id
        {
            get { return data.id; }
            set { data.id = value; }
        }

        public ComponentType ComponentType
        {
            get { return ComponentType.COMP_MATERIALS;}
        }
        
        public IComponent Parent { get; set; }
        public SceneObject m_Object { get; set; }

        /// <summary>
        /// Returns Guid.Empty for an empty list without touching Id. Otherwise it concatenates the
        /// text of every material id in list order, hashes it and combines that with matLinkGuid,
        /// so [A, B] and [B, A] give different Ids while the same list always gives the same Id.
        /// </summary>
        public vimexp.Guid CalculateGuid()
        {
            if (data.materials.Count == 0)
                return vimexp.Guid.Empty;
            
            var sb = new StringBuilder();
            
            foreach (var matId in data.materials)
                sb.Append(matId.ToString());

            var hash = Hash.Long(sb.ToString());

            Id = vimexp.Utils.Combine(matLinkGuid, vimexp.Utils.LongToGUID(hash));
            return Id;
        }
        
        /// <summary>
        /// Takes each material's Id as it is at this moment, so materials need their Id computed
        /// before this call; later Id changes are not seen here.
        /// </summary>
        public void SetMaterials<T>(List<T> materials) where T: SceneMaterial
        {
            data.materials = materials.ConvertAll(item => item.Id);
            CalculateGuid();
        }
        
        /// <summary>
        /// Copies the list, so later edits by the caller change neither the linker's list nor its
        /// Id.
        /// </summary>
        public void SetMaterials(List<vimexp.Guid> materials)
        {
            data.materials = new List<vimexp.Guid>(materials);
            CalculateGuid();
        }

        /// <summary>
        /// Appends data to the scene's components list; an exception there is logged and turned
        /// into false, which WriteSceneObject reports as Error.
        /// </summary>
        public bool Save(BinaryWriter writer, SceneDef sceneDef)
        {
            try
            {
                if (sceneDef.components == null)
                    sceneDef.components = new List<Component>();

                sceneDef.components.Add(data);
            }
            catch (Exception ex)
            {
                Log.WriteError("matlinkerSave", ex);
                return false;
            }

            return true;
        }
    }

   

    /// <summary>
    /// Collects grid definitions and hands them to the scene on Save.
    /// </summary>
    public class vGrid : IVIMEXP_Object
    {
        private List<vimexp.GridDef> m_grids;

        public VIMEXP_TYPE VIMEXP_object_type
        {
            get { return VIMEXP_TYPE.GRID; }
        }

        public ushort VIMEXP_object_version
        {
            get { return 1; }
        }

        public vGrid()
        {
            m_grids = new List<vimexp.GridDef>();
        }

        public void Add(GridDef grid)
        {
            m_grids.Add(grid);
        }

        /// <summary>
        /// Returns a new list, so adding to or removing from it leaves this vGrid unchanged.
        /// </summary>
        public List<GridDef> GetGrids()
        {
            return new List<vimexp.GridDef>(m_grids);
        }

        public bool HasData
        {
            get { return m_grids != null && m_grids.Count > 0; }
        }

        /// <summary>
        /// Stores the list reference itself in sceneDef, replacing any grids already there; grids
        /// added to this vGrid after Save still reach sceneDef through the same list.
        /// </summary>
        public bool Save(BinaryWriter writer, SceneDef sceneDef)
        {
            try
            {
                sceneDef.grids = m_grids;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }

    public class vLevels : IVIMEXP_Object
    {
        public VIMEXP_TYPE VIMEXP_object_type
        {
            get { return VIMEXP_TYPE.LEVEL; }
        }

        public ushort VIMEXP_object_version
        {
            get { return 1; }
        }

        public List<Level> m_levels;

        public vLevels()
        {
            m_levels = new List<Level>();
        }

        public void Add(vimexp.Level level)
        {
            m_levels.Add(level);
        }

        /// <summary>
        /// Returns the first level whose name equals name, or default(Level) when none does.
        /// </summary>
        public Level FindByName(string name)
        {
            return m_levels.Find(lev => lev.name == name);
        }


        /// <summary>
        /// Same as vGrid.Save: sceneDef.levels becomes this same list, replacing any earlier one.
        /// </summary>
        public bool Save(BinaryWriter writer, SceneDef sceneDef)
        {
            try
            {
                sceneDef.levels = m_levels;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// File header: four signature characters followed by the format version as a 32-bit int.
    /// </summary>
    internal class VIMEXP_header : IVIMEXP_Object
    {
        public static readonly char[] Signature = {'V', 'X', 'P', '2'};
        public static int CurrentVersion = 2;

        public VIMEXP_TYPE VIMEXP_object_type
        {
            get { return VIMEXP_TYPE.HEADER; }
        }

        public ushort VIMEXP_object_version
        {
            get { return 1; }
        }

        /// <summary>
        /// 8 bytes: the four ASCII signature characters take one byte each under the UTF-8 writer
        /// that ThreadSaver opens, plus 4 bytes for CurrentVersion.
        /// </summary>
        public int VIMEXP_object_lenght { get; set; }

        public VIMEXP_header()
        {
            VIMEXP_object_lenght = 8;
        }

        /// <summary>
        /// Unlike the other objects, this writes straight to the stream. ThreadSaver writes it at
        /// the start of the file, and Write writes it again before the trailing section.
        /// </summary>
        public bool Save(BinaryWriter writer, SceneDef sceneDef)
        {
            writer.Write(Signature);
            writer.Write(CurrentVersion);

            return true;
        }
    }

    /// <summary>
    /// Holds the SceneDef filled by every object's Save, the chunks written so far and per-type
    /// counters; Write lays out the end of the file on Close.
    /// </summary>
    internal class VIMEXP_File_DESCRIPTOR
    {
        public List<Chunk> m_chunks = new List<Chunk>();

        public SceneDef sceneDef = new SceneDef();

        public Dictionary<int, TypeStatistic> m_statistic = new Dictionary<int, TypeStatistic>();

        /// <summary>
        /// Creates one counter per VIMEXP_TYPE, keyed by numeric value from HEADER's value up to
        /// one less than the member count; types outside that range get no counter.
        /// </summary>
        public void InitStatistic()
        {
            m_statistic.Clear();
            int len = Enum.GetValues(typeof(VIMEXP_TYPE)).Length;
            for (VIMEXP_TYPE i = VIMEXP_TYPE.HEADER; (ushort) i < len; i = (VIMEXP_TYPE) ((ushort) i + 1))
            {
                TypeStatistic stat = new TypeStatistic();

                m_statistic.Add((ushort) i, stat);
            }
        }

        /// <summary>
        /// Counts a chunk and adds the bytes between the chunk's m_position and the position after
        /// its Save. A type without a counter is ignored.
        /// </summary>
        public void AddChunkInformation(Chunk chunk, long stream_position)
        {
            TypeStatistic stat = null;
            if (m_statistic.TryGetValue((ushort) chunk.m_vimexp_type, out stat))
            {
                stat.m_count++;
                stat.m_length += (uint) (stream_position - chunk.m_position);
            }
        }

        /// <summary>
        /// totalbytes is the stream length at the end of Close; zero returns early, which also
        /// keeps the percentage from dividing by zero.
        /// </summary>
        public void WriteStatistic(long totalbytes)
        {
            if (totalbytes == 0)
                return;

            Log.Write("Scene statistic:");

            // 1048576 bytes per megabyte, so 3145728 bytes prints as 3.00 Mb.
            Log.Write(string.Format("Vimexp total length {0:0.00} Mb\n\n", totalbytes / 1048576.0));

            Log.Write($"{"Type",18} {"Count",10} {"Total length",16} {"% of scene",16}\n");

            foreach (KeyValuePair<int, TypeStatistic> pair in m_statistic)
            {
                // Types that wrote no chunk are left out of the table.
                if (pair.Value.m_count == 0) continue;
                Log.Write(
                    $"{(VIMEXP_TYPE) pair.Key,18} {pair.Value.m_count,10} {pair.Value.m_length / 1048576.0,16:0.00} Mb {100.0 * pair.Value.m_length / totalbytes,16:0.00} %");
            }
        }

        /// <summary>
        /// Every type reports version 1, whatever vType is.
        /// </summary>
        public ushort GetTypeVersion(VIMEXP_TYPE vType)
        {
            return 1;
        }

        /// <summary>
        /// Writes the member count as an int, then a (ushort type, ushort version) pair per type
        /// over the same range as InitStatistic; with N members that is 4 + 4N bytes.
        /// </summary>
        public void WriteVersionsChunk(BinaryWriter writer)
        {
            int versionsCount = Enum.GetValues(typeof(VIMEXP_TYPE)).Length;
            writer.Write(versionsCount);

            for (VIMEXP_TYPE type = VIMEXP_TYPE.HEADER; (ushort) type < versionsCount; type++)
            {
                var version = GetTypeVersion(type);
                writer.Write((ushort) type);
                writer.Write(version);
            }
        }

        /// <summary>
        /// Writes each item as an int byte length followed by its bytes, and returns where the run
        /// starts, how many items it holds and how many bytes it takes. Example: items of 10 and 6
        /// bytes give count 2 and length 4+10+4+6 = 24. A null list gives count 0 and length 0.
        /// </summary>
        ObjBlobDef WriteBlobs<T>(BinaryWriter writer, List<T> items, Func<T, byte[]> serializeFunc)
        {
            var desc = new ObjBlobDef();
            desc.offset = writer.BaseStream.Position;
            if (items != null)
            {
                desc.count = items.Count;
                foreach (var item in items)
                {
                    var data = serializeFunc(item);
                    writer.Write(data.Length);
                    writer.Write(data);
                }
            }
            else
                desc.count = 0;

            desc.length = writer.BaseStream.Position - desc.offset;
            return desc;
        }

        /// <summary>
        /// Writes the four blob runs in a fixed order (meshes, object descriptors, objects,
        /// components) and records each ObjBlobDef in sceneDef.
        /// </summary>
        void WriteBlobs(BinaryWriter writer)
        {
            sceneDef.mesh_blobs =
                WriteBlobs(writer, sceneDef.meshes, MeshDesc.SerializeToBytes);
            sceneDef.object_desc_blobs = WriteBlobs(writer, sceneDef.object_descs, ObjectDesc.SerializeToBytes);
            sceneDef.object_blobs = WriteBlobs(writer, sceneDef.objects, MeshObject.SerializeToBytes);
            sceneDef.component_blobs =
                WriteBlobs(writer, sceneDef.components, Component.SerializeToBytes);
            // The item lists are emptied after their blobs are written, so they are empty when
            // Write serializes sceneDef and only the blob definitions point at the data.
            if (sceneDef.meshes != null)
                sceneDef.meshes.Clear();
            if (sceneDef.object_descs != null)
                sceneDef.object_descs.Clear();
            if (sceneDef.objects != null)
                sceneDef.objects.Clear();
            if (sceneDef.components != null)
                sceneDef.components.Clear();
        }

        /// <summary>
        /// Lays out the file tail: blobs, then at m_scene_offset a second header, the version
        /// table, an int length with the serialized SceneDef, and finally m_scene_offset as an
        /// 8-byte long. Because the offset comes last, a reader can find the scene section from the
        /// final 8 bytes.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            WriteBlobs(writer);
            long m_scene_offset = writer.BaseStream.Position;
            VIMEXP_header header = new VIMEXP_header();
            header.Save(writer, sceneDef);

            WriteVersionsChunk(writer);

            var sceneDefData = SceneDef.SerializeToBytes(sceneDef);
            writer.Write(sceneDefData.Length);
            writer.Write(sceneDefData);
            
            writer.Write(m_scene_offset);
        }
    }

    /// <summary>
    /// Owns the output file and BinaryWriter; every write and the close run under one static lock,
    /// and m_result_operation holds the outcome of the latest call.
    /// </summary>
    internal class ThreadSaver
    {
        BinaryWriter m_writer;

        public string m_path_vimexp;

        public Saver m_saver;

        /// <summary>
        /// UTF-8 without a byte order mark for the writer's char and string data.
        /// </summary>
        private readonly UTF8Encoding EncodingUTF8 = new UTF8Encoding(false);

        VIMEXP_File_DESCRIPTOR file;

        /// <summary>
        /// Starts as Cancel, so when Init returns early on an empty path the result is never Ok.
        /// </summary>
        public ResultInfo m_result_operation = new ResultInfo(Result.Cancel);

        public Exception Exception { get; private set; }

        public ThreadSaver(string path, Saver saver)
        {
            m_path_vimexp = path;
            m_saver = saver;
        }

        /// <summary>
        /// Replaces any existing file at the path, opens it for writing while others may read, and
        /// writes the header as the first chunk, so the file starts with the 8 signature and
        /// version bytes. Any exception is logged and stored as Error.
        /// </summary>
        public void Init()
        {
            try
            {
                // An empty path returns before any file is opened; m_writer stays null, so later
                // writes report Error and Close does nothing.
                if (string.IsNullOrEmpty(m_path_vimexp))
                    return;

                file = new VIMEXP_File_DESCRIPTOR();
                file.sceneDef = new SceneDef();
                file.m_chunks.Clear();
                file.InitStatistic();

                if (File.Exists(m_path_vimexp))
                    File.Delete(m_path_vimexp);
                m_writer = new BinaryWriter(
                    File.Open(m_path_vimexp, FileMode.Create, FileAccess.Write, FileShare.Read), EncodingUTF8);

                VIMEXP_header header = new VIMEXP_header();
                WriteSceneObject(header);
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                Exception = ex;
                m_result_operation = new ResultInfo(Result.Error, null, ex);
                return;
            }

            m_result_operation = ResultInfo.Ok;
        }

        /// <summary>
        /// Only meshes count: a scene with lights or materials but no meshes is treated as empty.
        /// </summary>
        bool IsSceneEmpty
        {
            get { return file.sceneDef.meshes == null || file.sceneDef.meshes.Count == 0; }
        }

        public void Close(bool cancel)
        {
            lock (locker)
            {
                if (m_writer != null)
                    try
                    {
                        // A scene without meshes gets only Cancel, and the finally block then
                        // deletes the file. On cancel, the result becomes Cancel and the writer
                        // closes without the trailing sections.
                        if (!IsSceneEmpty)
                        {
                            if (!cancel)
                            {
                                // The tail is written before the statistics, so the total passed
                                // to WriteStatistic is the full file length.
                                file.Write(m_writer);

                                file.WriteStatistic(m_writer.BaseStream.Position);

                                m_writer.Flush();
                            }
                            else
                            {
                                m_result_operation = new ResultInfo(Result.Cancel);
                            }
                        }
                        else
                        {
                            m_result_operation = new ResultInfo(Result.Cancel);
                        }

                        m_writer.Close();
                        // Errors while reading the file size for the log are ignored, so they
                        // can't change the result.
                        try
                        {
                            Log.Write("vimexp saved : {0}",
                                new FileInfo(m_path_vimexp).Length.ToSizeString());
                        }
                        catch
                        {
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors in writing the tail or closing become the result here, which the
                        // finally block then checks.
                        m_result_operation = ralveto.Utils.parseException(ex, "ThreadSaver.Close");
                    }
                    finally
                    {
                        // Any result that is not Ok deletes the partly written file.
                        if (!m_result_operation.IsOk)
                        {
                            Log.Write("vimexp.close : {0}, file will be deleted.", m_result_operation);
                            ralveto.Utils.TryDeleteFile(m_path_vimexp);
                        }
                        // Clearing m_writer makes a second Close do nothing and makes later writes
                        // report Error.
                        m_writer = null;
                    
                    }

            }
        }


        /// <summary>
        /// Saves one object as a chunk: it records the stream position in a Chunk, calls Save,
        /// flushes and updates the statistics. Save returning false sets Error and returns; any
        /// exception sets Error and is rethrown to the caller.
        /// </summary>
        public void WriteSceneObject(object obj)
        {
            // A direct cast: an object that isn't an IVIMEXP_Object throws before the lock and
            // before m_result_operation changes, while null passes through to the check below.
            var vimexp_obj = (IVIMEXP_Object) obj;

            lock (locker)
            {
                try
                {
                    if (vimexp_obj == null || m_writer == null)
                    {
                        m_result_operation = new ResultInfo(Result.Error, "vimexp_obj == null || m_writer == null");
                        return;
                    }


                    // Created before Save, so its m_position marks where this object's bytes
                    // begin.
                    Chunk chunk = new Chunk(vimexp_obj, m_writer);
                    
                    // Retries Save while the static IOExceptionRetryHandler returns true for the
                    // message. A false answer sets Abort and rethrows; with no handler the
                    // exception is rethrown directly. In both cases the outer catch logs it, sets
                    // Error and rethrows.
                    while (true)
                    {
                        try
                        {
                            if (!vimexp_obj.Save(m_writer, file.sceneDef))
                            {
                                m_result_operation = new ResultInfo(Result.Error, "Failed to save vimexp_obj");
                                return;
                            }
                            break;
                        }
                        catch (IOException e)
                        {
                            if (Saver.IOExceptionRetryHandler != null)
                            {
                                if (Saver.IOExceptionRetryHandler(e.Message))
                                {
                                    continue;
                                }
                                else
                                {
                                    m_result_operation = new ResultInfo(Result.Abort);
                                }
                            }
                            throw;
                        }
                    }
                    

                    m_writer.Flush();
                    file.m_chunks.Add(chunk);
                    file.AddChunkInformation(chunk, m_writer.BaseStream.Position);
                }
                catch (Exception ex)
                {
                    Log.Write("Error at WriteSceneObject[{1}] : '{0}'", ex.ToString(), vimexp_obj.VIMEXP_object_type);
                    m_result_operation = new ResultInfo(Result.Error, null, ex);
                    throw;
                }
            }

            // Reached only after a successful save, which sets the result to Ok.
            m_result_operation = ResultInfo.Ok;
        }

        /// <summary>
        /// Static, so writes and closes of all ThreadSaver instances, even for different files, run
        /// one at a time.
        /// </summary>
        private static object locker = new object();
    }

    /// <summary>
    /// Public entry point: constructing it opens the file, WriteSceneObject adds objects, and Close
    /// finishes or discards the file.
    /// </summary>
    public class Saver
    {
        public const string FileExtension = "vimexp";

        private ThreadSaver m_saver;

        /// <summary>
        /// Shared by all savers; given an IOException message, returning true retries the Save and
        /// false aborts it.
        /// </summary>
        public static Func<string, bool> IOExceptionRetryHandler;
        
        public string Folder()
        {
            return Path.GetDirectoryName(this.FilePath);
        }

        public string FilePath
        {
            get { return m_saver.m_path_vimexp; }
        }

        /**
         * Creates unique vimexp file in specified direcotory.
         * This can be used for creating temporary files.
         *
         * @return Saver
         */
        public static Saver CreateInDirectory(string directory)
        {
            // Uses a new Guid in N format (32 hex digits without hyphens) as the file name, with
            // the vimexp extension.
            var filename = Path.ChangeExtension(Guid.NewGuid().ToString("N"), Saver.FileExtension);
            return new Saver(Path.Combine(directory, filename));
        }

        /// <summary>
        /// Opens the file and writes the header right away; Init doesn't throw, so a failure shows
        /// only in the results of later writes and of Close.
        /// </summary>
        public Saver(string vimexp)
        {
            m_saver = new ThreadSaver(vimexp, this);
            m_saver.Init();
        }

        /// <summary>
        /// Runs on the caller's thread and returns whether the result is Ok; exceptions from the
        /// write still propagate.
        /// </summary>
        public bool WriteSceneObjectInMainThread(IVIMEXP_Object vimexp_obj)
        {
            m_saver.WriteSceneObject(vimexp_obj);
            return m_saver.m_result_operation.IsOk;
        }

        public bool WriteSceneObject(IVIMEXP_Object vimexp_obj)
        {
            return WriteSceneObjectInMainThread(vimexp_obj);
        }

        /// <returns>ResultInfo.Ok - ok</returns>
        public ResultInfo Close(bool cancel = false)
        {
            using (new ralveto.Utils.LogStopwatch("Saver.Close"))
            {
                Log.FlushRepeats("pos.data_authoring_tool_id : {0}");
                m_saver.Close(cancel);
            }

            // Ok when the tail was written, Cancel for a cancelled or mesh-less scene, and
            // otherwise an error result.
            return m_saver.m_result_operation;
        }
    }
}
