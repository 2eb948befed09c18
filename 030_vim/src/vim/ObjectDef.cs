/*
 * Holds one object record and converts it to and from a protocol buffer message with fields 1 to
 * 13. The record has a type, a mesh index, a rotation matrix, position and scale vectors, lists of
 * colors and light-map entries, and six more integer indices. Two lookup helpers map the type to a
 * display string and to a layer number. Each parser first resets the type to ANOTHER and the six
 * trailing indices to -1 and creates the two lists if missing. It then runs the shared field
 * switch to end of stream, to a varint length prefix, or to a caller-given length. Serialize
 * leaves out only a type of ANOTHER and null lists, so the resets make an omitted type round-trip.
 */
using System.Collections.Generic;

namespace vim {

public class ObjectDef
{
    /// <summary>
    /// No explicit values are given, so each member's wire number is its position (TOPOGRAPHY 0,
    /// ANOTHER 15, LIGHTS 16); inserting or reordering members changes what stored numbers mean.
    /// </summary>
    public enum Type
    {
        TOPOGRAPHY,
        WALLS,
        FLOORS,
        CEILINGS,
        ROOFS,
        PADS,
        STAIRS,
        COLUMNS,
        RAILINGS,
        DOORS,
        eWINDOWS,
        FURNITURE,
        PLANTING,
        ENTOURAGE,
        ACCESSORIES,
        ANOTHER,
        LIGHTS,
    }

    /// <summary>
    /// Starts as TOPOGRAPHY (0) on construction, but becomes ANOTHER as soon as any parser runs.
    /// </summary>
    public ObjectDef.Type objectType { get; set; }

    /// <summary>
    /// The parsers do not reset this, so it keeps its old value when field 2 is absent.
    /// </summary>
    public int mesh_index { get; set; } = 0;

    /// <summary>
    /// rotation, position and scale are fields so they can be passed by ref into the nested
    /// readers; the parsers do not reset them.
    /// </summary>
    public Matrix3x3 rotation = default(Matrix3x3);
    public Vector3 position = default(Vector3);
    public Vector3 scale = default(Vector3);
    /// <summary>
    /// Field 6 appends to this list; a reused instance keeps its earlier colors in front of the new
    /// ones.
    /// </summary>
    public List<Color> ambientCube;
    public List<LightMapDef> lightMaps { get; set; }

    /// <summary>
    /// This and the indices below default to -1 in every parser when the input omits them.
    /// Serialize still writes -1, as a 10-byte varint that the int cast turns back into -1.
    /// </summary>
    public int semanticType_index { get; set; }

    public int scene_index { get; set; }

    public int level_index { get; set; }

    public int phase_created_index { get; set; }

    public int phase_demolished_index { get; set; }

    public int discipline { get; set; }

    /// <summary>
    /// Maps each of the 17 members to a name, so eWINDOWS yields "Windows". A number outside the
    /// enum, such as 40 cast from the wire, falls to the default and yields "Unknown".
    /// </summary>
    public static string type2string(ObjectDef.Type value) {
        switch (value)
        {
            case ObjectDef.Type.PADS:
                return "Pads";
      
            case ObjectDef.Type.PLANTING:
                return "Planting";
      
            case ObjectDef.Type.TOPOGRAPHY:
                return "Topography";
      
            case ObjectDef.Type.FURNITURE:
                return "Furniture";
      
            case ObjectDef.Type.RAILINGS:
                return "Railings";
      
            case ObjectDef.Type.FLOORS:
                return "Floors";
      
            case ObjectDef.Type.ENTOURAGE:
                return "Entourage";
      
            case ObjectDef.Type.STAIRS:
                return "Stairs";
      
            case ObjectDef.Type.eWINDOWS:
                return "Windows";
      
            case ObjectDef.Type.ACCESSORIES:
                return "Accessories";
      
            case ObjectDef.Type.ROOFS:
                return "Roofs";
      
            case ObjectDef.Type.CEILINGS:
                return "Ceilings";
      
            case ObjectDef.Type.LIGHTS:
                return "Lights";
      
            case ObjectDef.Type.COLUMNS:
                return "Columns";
      
            case ObjectDef.Type.WALLS:
                return "Walls";
      
            case ObjectDef.Type.DOORS:
                return "Doors";
      
            case ObjectDef.Type.ANOTHER:
                return "Another";

            default:
                return "Unknown";
        }
    }

    /// <summary>
    /// Returns 9 for TOPOGRAPHY, WALLS, FLOORS, CEILINGS, ROOFS, PADS, STAIRS, COLUMNS and
    /// RAILINGS. It returns 8 for the other eight members and for any value outside the enum. The
    /// cases are not in enum order, so check the whole list when adding a type, or it silently gets
    /// 8.
    /// </summary>
    public static int type2ObjectLayer(ObjectDef.Type value) {
        switch (value)
        {
            case ObjectDef.Type.STAIRS:
                return 9;
      
            case ObjectDef.Type.FLOORS:
                return 9;
      
            case ObjectDef.Type.TOPOGRAPHY:
                return 9;
      
            case ObjectDef.Type.RAILINGS:
                return 9;
      
            case ObjectDef.Type.PADS:
                return 9;
      
            case ObjectDef.Type.PLANTING:
                return 8;
      
            case ObjectDef.Type.FURNITURE:
                return 8;
      
            case ObjectDef.Type.ENTOURAGE:
                return 8;
      
            case ObjectDef.Type.WALLS:
                return 9;
      
            case ObjectDef.Type.ROOFS:
                return 9;
      
            case ObjectDef.Type.DOORS:
                return 8;
      
            case ObjectDef.Type.CEILINGS:
                return 9;
      
            case ObjectDef.Type.eWINDOWS:
                return 8;
      
            case ObjectDef.Type.COLUMNS:
                return 9;
      
            case ObjectDef.Type.ANOTHER:
                return 8;
      
            case ObjectDef.Type.LIGHTS:
                return 8;
      
            case ObjectDef.Type.ACCESSORIES:
                return 8;
      

            default:
                return 8;
        }
    }

    /// <summary>
    /// Creates a fresh instance and reads the rest of the stream into it.
    /// </summary>
    public static ObjectDef Deserialize(System.IO.Stream stream)
    {
        var instance = new ObjectDef();
        Deserialize(stream, instance);
        return instance;
    }

    /// <summary>
    /// Creates a fresh instance and reads one length-prefixed record, leaving the stream positioned
    /// after it.
    /// </summary>
    public static ObjectDef DeserializeLengthDelimited(System.IO.Stream stream)
    {
        var instance = new ObjectDef();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }

    public static ObjectDef DeserializeLength(System.IO.Stream stream, int length)
    {
        var instance = new ObjectDef();
        DeserializeLength(stream, length, instance);
        return instance;
    }

    /// <summary>
    /// Wraps the array in a MemoryStream, so the entire array must be one record.
    /// </summary>
    public static ObjectDef Deserialize(byte[] buffer)
    {
        var instance = new ObjectDef();
        using(var ms = new System.IO.MemoryStream(buffer)) {
            Deserialize(ms, instance);
        }
        return instance;
    }

    /// <summary>
    /// Fills the given instance, so its lists are appended to and its unreset fields keep their old
    /// values.
    /// </summary>
    public static ObjectDef Deserialize(byte[] buffer, ObjectDef instance)
    {
        using(var ms = new System.IO.MemoryStream(buffer)) {
            Deserialize(ms, instance);
        }
        return instance;
    }

    /// <summary>
    /// Reads until the stream ends. The resets run before the loop so that fields absent from the
    /// input take the defaults Serialize relies on.
    /// </summary>
    public static ObjectDef Deserialize(System.IO.Stream stream, ObjectDef instance)
    {
        instance.objectType = ObjectDef.Type.ANOTHER;
        if(instance.ambientCube == null)
            instance.ambientCube = new List<Color>();
        if(instance.lightMaps == null)
            instance.lightMaps = new List<LightMapDef>();
        instance.semanticType_index = -1;
        instance.scene_index = -1;
        instance.level_index = -1;
        instance.phase_created_index = -1;
        instance.phase_demolished_index = -1;
        instance.discipline = -1;
        while(true)
        {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
            {
                break;
            }
            switch (keyByte)
            {
                // Key 8 is field 1 as a varint; unknown numbers are cast without a check and later
                // map to "Unknown" and layer 8.
                case 8:
                    
                    instance.objectType = (ObjectDef.Type) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 16:
                    
                    instance.mesh_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                // Keys 26, 34 and 42 are fields 3, 4 and 5, length-delimited, each decoded into
                // its field by ref.
                case 26:
                    vim.Matrix3x3.DeserializeLengthDelimited(stream, ref instance.rotation);
                    continue;
                case 34:
                    vim.Vector3.DeserializeLengthDelimited(stream, ref instance.position);
                    continue;
                case 42:
                    vim.Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
                    continue;
                // Keys 50 and 58 are fields 6 and 7; each occurrence adds one entry, keeping
                // stream order.
                case 50:
                    instance.ambientCube.Add(vim.Color.DeserializeLengthDelimited(stream));
                    continue;
                case 58:
                    // Each light map goes through LightMapDef's prefixed reader on a fresh
                    // instance, so its fields start from that class's defaults.
                    instance.lightMaps.Add(vim.LightMapDef.DeserializeLengthDelimited(stream));
                    continue;
                // Keys 64 to 104 step by 8 and are fields 8 to 13, all varints. The int cast keeps
                // the low 32 bits, so the 2^64−1 written for -1 reads back as -1.
                case 64:
                    
                    instance.semanticType_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 72:
                    
                    instance.scene_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 80:
                    
                    instance.level_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 88:
                    
                    instance.phase_created_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 96:
                    
                    instance.phase_demolished_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 104:
                    
                    instance.discipline = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                // Keys not matched above are completed by ReadKey and skipped by wire type. Field
                // 0 means the bytes are not at a key boundary, so the reader throws.
                default:
                    var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    if(key.Field == 0)
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
            }
        }
        
        return instance;
    }

    /// <summary>
    /// Applies the same resets and switch as the stream reader, bounded by a varint length prefix.
    /// A nested message that crosses the bound ends the loop and is caught by the check after it.
    /// </summary>
    public static ObjectDef DeserializeLengthDelimited(System.IO.Stream stream, ObjectDef instance)
    {
        instance.objectType = ObjectDef.Type.ANOTHER;
        if(instance.ambientCube == null)
            instance.ambientCube = new List<Color>();
        if(instance.lightMaps == null)
            instance.lightMaps = new List<LightMapDef>();
        instance.semanticType_index = -1;
        instance.scene_index = -1;
        instance.level_index = -1;
        instance.phase_created_index = -1;
        instance.phase_demolished_index = -1;
        instance.discipline = -1;
        // The prefix is read before the loop so that limit counts from the first byte after it: a
        // one-byte prefix of 40 at position 2 gives limit 43.
        long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while(stream.Position < limit)
        {
            // Reaching end of stream before the limit means the prefix promised more bytes than
            // exist, so the reader throws instead of returning a partial record.
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
            switch (keyByte)
            {
                case 8:
                    
                    instance.objectType = (ObjectDef.Type) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 16:
                    
                    instance.mesh_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 26:
                    vim.Matrix3x3.DeserializeLengthDelimited(stream, ref instance.rotation);
                    continue;
                case 34:
                    vim.Vector3.DeserializeLengthDelimited(stream, ref instance.position);
                    continue;
                case 42:
                    vim.Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
                    continue;
                case 50:
                    instance.ambientCube.Add(vim.Color.DeserializeLengthDelimited(stream));
                    continue;
                case 58:
                    instance.lightMaps.Add(vim.LightMapDef.DeserializeLengthDelimited(stream));
                    continue;
                case 64:
                    
                    instance.semanticType_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 72:
                    
                    instance.scene_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 80:
                    
                    instance.level_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 88:
                    
                    instance.phase_created_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 96:
                    
                    instance.phase_demolished_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 104:
                    
                    instance.discipline = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                default:
                    var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    if(key.Field == 0)
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
            }
        }
        
        // With limit 43, a light map whose own prefix carries it to 45 stops the loop there and
        // throws here.
        if(stream.Position != limit)
            throw new System.InvalidOperationException("Read past max limit");
        
        return instance;
    }

    /// <summary>
    /// The byte count comes from the caller and no prefix is read; otherwise this matches the
    /// prefixed reader.
    /// </summary>
    public static ObjectDef DeserializeLength(System.IO.Stream stream, int length, ObjectDef instance)
    {
        instance.objectType = ObjectDef.Type.ANOTHER;
        if(instance.ambientCube == null)
            instance.ambientCube = new List<Color>();
        if(instance.lightMaps == null)
            instance.lightMaps = new List<LightMapDef>();
        instance.semanticType_index = -1;
        instance.scene_index = -1;
        instance.level_index = -1;
        instance.phase_created_index = -1;
        instance.phase_demolished_index = -1;
        instance.discipline = -1;
        long limit = stream.Position + length;
        while(stream.Position < limit)
        {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
            switch (keyByte)
            {
                case 8:
                    
                    instance.objectType = (ObjectDef.Type) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 16:
                    
                    instance.mesh_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 26:
                    vim.Matrix3x3.DeserializeLengthDelimited(stream, ref instance.rotation);
                    continue;
                case 34:
                    vim.Vector3.DeserializeLengthDelimited(stream, ref instance.position);
                    continue;
                case 42:
                    vim.Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
                    continue;
                case 50:
                    instance.ambientCube.Add(vim.Color.DeserializeLengthDelimited(stream));
                    continue;
                case 58:
                    instance.lightMaps.Add(vim.LightMapDef.DeserializeLengthDelimited(stream));
                    continue;
                case 64:
                    
                    instance.semanticType_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 72:
                    
                    instance.scene_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 80:
                    
                    instance.level_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 88:
                    
                    instance.phase_created_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 96:
                    
                    instance.phase_demolished_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 104:
                    
                    instance.discipline = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                default:
                    var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    if(key.Field == 0)
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
            }
        }
        
        if(stream.Position != limit)
            throw new System.InvalidOperationException("Read past max limit");
        
        return instance;
    }

    /// <summary>
    /// Writes fields in number order, though the parsers accept any order. Each nested message is
    /// buffered in a temporary MemoryStream so its length can be written first.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, vim.ObjectDef instance)
    {
        // Left out at ANOTHER because every parser resets to it; TOPOGRAPHY (0) is still written
        // explicitly.
        if(instance.objectType != ObjectDef.Type.ANOTHER)
        {
            stream.WriteByte(8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.objectType);
        }
        // mesh_index is always written, even when zero.
        stream.WriteByte(16);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.mesh_index);
        
        stream.WriteByte(26);
        using(var ms = new System.IO.MemoryStream())
        {
            vim.Matrix3x3.Serialize(ms, instance.rotation);
            uint rotationKeyLength = (uint)ms.Length;
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, rotationKeyLength);
            // Only the first Length bytes of the internal buffer hold data.
            stream.Write(ms.GetBuffer(), 0, (int)rotationKeyLength);
        }
        
        stream.WriteByte(34);
        using(var ms = new System.IO.MemoryStream())
        {
            vim.Vector3.Serialize(ms, instance.position);
            uint positionKeyLength = (uint)ms.Length;
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, positionKeyLength);
            stream.Write(ms.GetBuffer(), 0, (int)positionKeyLength);
        }
        
        stream.WriteByte(42);
        using(var ms = new System.IO.MemoryStream())
        {
            vim.Vector3.Serialize(ms, instance.scale);
            uint scaleKeyLength = (uint)ms.Length;
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, scaleKeyLength);
            stream.Write(ms.GetBuffer(), 0, (int)scaleKeyLength);
        }
        // A null list and an empty list both write nothing, and both read back as an empty list.
        if(instance.ambientCube != null)
        {
            foreach(var elem in instance.ambientCube)
            {
                stream.WriteByte(50);
                using(var ms = new System.IO.MemoryStream())
                {
                    vim.Color.Serialize(ms, elem);
                    uint ambientCubeKeyLength = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, ambientCubeKeyLength);
                    stream.Write(ms.GetBuffer(), 0, (int)ambientCubeKeyLength);
                }
            }
        }
        
        if(instance.lightMaps != null)
        {
            foreach(var elem in instance.lightMaps)
            {
                stream.WriteByte(58);
                using(var ms = new System.IO.MemoryStream())
                {
                    vim.LightMapDef.Serialize(ms, elem);
                    uint lightMapsKeyLength = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lightMapsKeyLength);
                    stream.Write(ms.GetBuffer(), 0, (int)lightMapsKeyLength);
                }
            }
        }
        // Each index is a one-byte key plus a varint: 5 takes one byte, while -1 takes ten after
        // the cast to ulong.
        stream.WriteByte(64);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.semanticType_index);
        stream.WriteByte(72);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.scene_index);
        stream.WriteByte(80);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.level_index);
        stream.WriteByte(88);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.phase_created_index);
        stream.WriteByte(96);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.phase_demolished_index);
        stream.WriteByte(104);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline);
    }

    public static byte[] SerializeToBytes(ObjectDef instance)
    {
        using(var ms = new System.IO.MemoryStream())
        {
            Serialize(ms, instance);
            // Returns a new array holding exactly the written bytes.
            return ms.ToArray();
        }
    }

}
}
