/*
 * Models a tree of named visibility groups, each with a Flags bit set, a GroupType, and hash and
 * unique numbers, and reads and writes it in the protocol buffer wire format. Children are nested
 * length-delimited messages, so serializing recurses through Serialize and deserializing recurses
 * through DeserializeLengthDelimited. Before reading, every deserializer sets flags, type,
 * proto3_flags and proto3_type to the defaults that Serialize leaves out when unchanged, so an
 * omitted field comes back with the same value. clone copies a tree. isEquals compares two trees
 * by matching children on unique, hash or name rather than position, caching lookup maps on its
 * first argument.
 */
namespace vim
{
    using System.Collections.Generic;

    public class VisGroup
    {
        /// <summary>
        /// Values are bits except Undefined, which is -1 and so has every bit set. Mixed is Visible
        /// | Transparent (1 | 2), and RASTER_SHEET works out to 1 | 8 = 9.
        /// </summary>
        public enum Flags
        {
            Invisible = 0,Visible = 1,Transparent = 2,Mixed = 3,Opaque = 4,ImageSheet = 8,SheetSet = 16,Undefined = -1,
            // the Revit sheet picker's names: a ticked sheet (Checked) as an image, or with its vector file too
            Checked = Visible,RASTER_SHEET = Visible | ImageSheet,VECTOR_SHEET = 32,SHEET_SET = SheetSet,
        }

        /// <summary>
        /// Plain ordinals. VIS_GROUP_ROOT and VIS_GROUP_SHEET share the values of Root and Sheet,
        /// so they compare equal to them.
        /// </summary>
        public enum GroupType
        {
            None = 0,Root = 1,Scene = 2,Category = 3,Family = 4,Object = 5,Level = 6,
            // the Revit sheet picker's groups: a sheet, and the group that takes every sheet
            Sheet = 7,All = 8,VIS_GROUP_ROOT = Root,VIS_GROUP_SHEET = Sheet,
        }

        /// <summary>
        /// Filled by isEquals, keyed by each child's hash or name hash. It is not serialized or
        /// cloned, and once set it is not rebuilt.
        /// </summary>
        [ralveto.scene.Hidden]
        public Dictionary<ulong, VisGroup> childsMap;
        /// <summary>
        /// Keyed by each child's unique value. Children whose unique is 0 are left out.
        /// </summary>
        [ralveto.scene.Hidden]
        public Dictionary<ulong, VisGroup> childsMapUnique;
        public string name {get;set;}

        public Flags flags {get;set;}

        public List<VisGroup> childs { get; set; }

        public GroupType type {get;set;}

        /// <summary>
        /// Always serialized, as eight little-endian bytes under key 41, even when zero.
        /// </summary>
        public System.UInt64 hash {get;set;}

        /// <summary>
        /// Always serialized as a varint under key 48, even when zero.
        /// </summary>
        public System.UInt64 unique {get;set;}

        /// <summary>
        /// A separate field 7 whose default is Invisible. Serialize omits it at that value, and
        /// clone does not copy it.
        /// </summary>
        public Flags proto3_flags {get;set;}

        public GroupType proto3_type {get;set;}

        public static VisGroup Deserialize(System.IO.Stream stream)
        {
            var instance = new VisGroup();
            Deserialize(stream, instance);
            return instance;
        }

        public static VisGroup DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new VisGroup();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static VisGroup DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new VisGroup();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static VisGroup Deserialize(byte[] buffer)
        {
            var instance = new VisGroup();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static VisGroup Deserialize(byte[] buffer, VisGroup instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Sets the defaults first. childs is kept if already present, so reading into a reused
        /// instance appends children rather than replacing them, and name is not reset.
        /// </summary>
        public static VisGroup Deserialize(System.IO.Stream stream, VisGroup instance)
        {
            var br = new System.IO.BinaryReader(stream);
            instance.flags = Flags.Visible;
            if (instance.childs == null) instance.childs = new List<vim.VisGroup>();
            instance.type = GroupType.Root;
            instance.proto3_flags = Flags.Invisible;
            instance.proto3_type = GroupType.None;
            while (true)
            {
                var rb = stream.ReadByte();
                if (rb == -1)
                    break;
                switch (rb)
                {
                    case 10:
                        // Key 10 is field 1 with wire type 2. ReadString reads a varint length and
                        // then that many bytes.
                        instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        // Keys 16, 32, 48, 56 and 64 are fields 2, 4, 6, 7 and 8 with wire type 0,
                        // so each is a varint. The number is cast straight to the enum, so a value
                        // with no named member is kept as is.
                        instance.flags = (vim.VisGroup.Flags)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        // Each key 26 is one child (field 3), and repeated keys add children in
                        // stream order. DeserializeLengthDelimited stops at the child's own length
                        // prefix, so this loop resumes right after it.
                        instance.childs.Add(vim.VisGroup.DeserializeLengthDelimited(stream));
                        continue;
                    case 32:
                        instance.type = (vim.VisGroup.GroupType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 41:
                        // Key 41 is field 5 with wire type 1: eight little-endian bytes.
                        instance.hash = br.ReadUInt64();
                        continue;
                    case 48:
                        instance.unique = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        instance.proto3_flags = (vim.VisGroup.Flags)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 64:
                        instance.proto3_type = (vim.VisGroup.GroupType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        // An unrecognised key is decoded in full and its value skipped by wire
                        // type. Field 0 is rejected as a sign of misaligned data.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)rb, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");


                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static VisGroup DeserializeLengthDelimited(System.IO.Stream stream, VisGroup instance)
        {
            var br = new System.IO.BinaryReader(stream);
            instance.flags = Flags.Visible;
            if (instance.childs == null) instance.childs = new List<vim.VisGroup>();
            instance.type = GroupType.Root;
            instance.proto3_flags = Flags.Invisible;
            instance.proto3_type = GroupType.None;
            // The varint prefix plus the current position gives the absolute offset where this
            // group ends. The stream must support Position.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Stopping exactly at the limit ends the group. Overrunning it means a child or
                // value claimed more bytes than the prefix allowed.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                var rb = stream.ReadByte();
                if (rb == -1)
                    throw new System.IO.EndOfStreamException();

                switch (rb)
                {
                    case 10:
                        instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.flags = (vim.VisGroup.Flags)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        instance.childs.Add(vim.VisGroup.DeserializeLengthDelimited(stream));
                        continue;
                    case 32:
                        instance.type = (vim.VisGroup.GroupType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 41:
                        instance.hash = br.ReadUInt64();
                        continue;
                    case 48:
                        instance.unique = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        instance.proto3_flags = (vim.VisGroup.Flags)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 64:
                        instance.proto3_type = (vim.VisGroup.GroupType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)rb, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Same as the length-delimited form, with the byte count taken from the caller instead of
        /// a prefix.
        /// </summary>
        public static VisGroup DeserializeLength(System.IO.Stream stream, int length, VisGroup instance)
        {
            var br = new System.IO.BinaryReader(stream);
            instance.flags = Flags.Visible;
            if (instance.childs == null) instance.childs = new List<vim.VisGroup>();
            instance.type = GroupType.Root;
            instance.proto3_flags = Flags.Invisible;
            instance.proto3_type = GroupType.None;
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                var rb = stream.ReadByte();
                if (rb == -1)
                    throw new System.IO.EndOfStreamException();

                switch (rb)
                {
                    case 10:
                        instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.flags = (vim.VisGroup.Flags)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        instance.childs.Add(vim.VisGroup.DeserializeLengthDelimited(stream));
                        continue;
                    case 32:
                        instance.type = (vim.VisGroup.GroupType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 41:
                        instance.hash = br.ReadUInt64();
                        continue;
                    case 48:
                        instance.unique = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        instance.proto3_flags = (vim.VisGroup.Flags)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 64:
                        instance.proto3_type = (vim.VisGroup.GroupType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)rb, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Omits name when null, and omits flags, type, proto3_flags and proto3_type when they
        /// equal the defaults the deserializers set. hash and unique are always written. Fields go
        /// out in field-number order.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, vim.VisGroup instance)
        {
            var bw = new System.IO.BinaryWriter(stream);
            if (instance.name != null)
            {
                stream.WriteByte(10);
                // Written as a length-prefixed UTF-8 byte array, which ReadString reads back.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
            }
            if (instance.flags != Flags.Visible)
            {
                stream.WriteByte(16);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.flags);
            }
            if (instance.childs != null)
            {
                // Each child is serialized recursively into its own buffer first, because its
                // length prefix must come before its bytes.
                foreach (var item in instance.childs)
                {
                    stream.WriteByte(26);
                    using (var ms = new System.IO.MemoryStream())
                    {
                        vim.VisGroup.Serialize(ms, item);
                        uint item_size = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, item_size);
                        // GetBuffer may return a larger array than was written, so only item_size
                        // bytes are copied.
                        stream.Write(ms.GetBuffer(), 0, (int)item_size);
                    }
                }
            }
            if (instance.type != GroupType.Root)
            {
                stream.WriteByte(32);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
            }
            stream.WriteByte(41);
            bw.Write(instance.hash);
            stream.WriteByte(48);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, instance.unique);
            if (instance.proto3_flags != Flags.Invisible)
            {
                stream.WriteByte(56);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.proto3_flags);
            }
            if (instance.proto3_type != GroupType.None)
            {
                stream.WriteByte(64);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.proto3_type);
            }
        }

        public static byte[] SerializeToBytes(vim.VisGroup instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }


        /// <summary>
        /// Deep-copies the tree. Each non-null child is cloned recursively, and null entries stay
        /// null at the same index. proto3_flags, proto3_type and the lookup maps are not copied, so
        /// the copy holds Invisible and None there and builds its own maps when first used as group
        /// in isEquals.
        /// </summary>
        public VisGroup clone()
        {
            var res = new VisGroup();
            res.type = this.type;
            res.flags = this.flags;
            res.name = this.name;
            res.hash = this.hash;
            res.unique = this.unique;
            if (childs != null)
            {
                res.childs = new List<VisGroup>(childs.Count);
                foreach (var child in childs)
                    if (child != null)
                        res.childs.Add(child.clone());
                    else
                        res.childs.Add(null);
            }
            return res;
        }
        //compare two trees and return true if they are the same
        public static bool isEquals(VisGroup group, VisGroup root)
        {
            // A missing group equals a missing root, or a root with no childs list whose flags are
            // Visible.
            if (group == null)
            {
                if (root == null) return true;
                if (root.childs == null && root.flags == VisGroup.Flags.Visible) return true;
                return false;
            }
            if (root == null) return false;
            // Flags are compared as whole values, so Mixed (3) differs from Visible (1) even
            // though both carry the Visible bit.
            if (root.flags != group.flags) return false;
            // A null child list and an empty one count alike. Two childless nodes are equal once
            // their flags match.
            if (group.childs == null || group.childs.Count == 0)
            {
                if (root.childs == null || root.childs.Count == 0) return true;
                return false;
            }
            if (root.childs == null || root.childs.Count == 0) return false;
            // Children are matched by key below, not by position, so order does not matter, but
            // the counts must agree.
            if (group.childs.Count != root.childs.Count) return false;

            // The maps are built on the first call for this group and reused afterwards, so they
            // reflect childs as it was then. A child's key is its hash, or, when hash is 0,
            // Hash.Long of its lower-cased name. Children with neither are left out of childsMap,
            // and duplicate keys keep the last child.
            if (group.childsMap == null)
            {
                group.childsMap = new Dictionary<ulong, VisGroup>(group.childs.Count);
                group.childsMapUnique = new Dictionary<ulong, VisGroup>(group.childs.Count);
                foreach (var child in group.childs)
                {
                    var key = child.hash;
                    if (key == 0 && !string.IsNullOrEmpty(child.name)) key = Hash.Long(child.name.ToLowerInvariant());
                    if (key != 0)
                        group.childsMap[key] = child;
                    if (child.unique != 0)
                        group.childsMapUnique[child.unique] = child;
                    
                }
            }
            
            // Each root child is looked up in group by unique when set, else by hash or name key,
            // else by the first group child of the same type. Example: a root child with unique 0,
            // hash 0 and name "Walls" is looked up under Hash.Long("walls"), so names differing
            // only in case match.
            foreach (var towcheck in root.childs)
            {
                VisGroup ewc = null;
                if (towcheck.unique != 0)
                {
                    // If no group child has this unique, ewc stays null and the check below
                    // returns false.
                    group.childsMapUnique.TryGetValue(towcheck.unique, out ewc);
                }
                else
                {
                    var key = towcheck.hash;
                    if (key == 0 && !string.IsNullOrEmpty(towcheck.name)) key = Hash.Long(towcheck.name.ToLowerInvariant());
                
                    if(key == 0)
                    {
                        foreach (var child in group.childs)
                            if (child.type == towcheck.type) { ewc = child;break;  }
                    }
                    else
                    {
                        // A keyed root child with no group child under that key makes the trees
                        // unequal.
                        if (!group.childsMap.TryGetValue(key, out ewc))
                            return false;
                    }
                }
                if (ewc == null) return false;
                if (towcheck.flags != ewc.flags) return false;
                // Recurses with the matched group child as group, so its own maps are built on
                // demand. Any mismatch deeper down returns false up the whole chain.
                if (!isEquals(ewc, towcheck)) return false; 
            }
            return true;
        }

        /// <summary>
        /// Returns true if any of the given flags is enabled. https://stackoverflow.com/questions/4761247/how-to-test-flags-inside-enum-test-only-one-flag
        /// </summary>
        public bool HasFlag(Flags _flags)
        {
            // True when any bit of _flags is set in flags. Example: flags Mixed (3) with _flags
            // Transparent (2) gives 3 & 2 = 2, so true. Passing Invisible (0) always gives false,
            // and flags Undefined (-1) matches any nonzero argument.
            return (flags & _flags) != 0;
        }
        /// <summary>
        /// Tests bit 16 of flags, so it holds even when other bits such as Visible are also set.
        /// </summary>
        public bool IsSheetSet
        {
            get { return HasFlag(VisGroup.Flags.SheetSet); }
        }
    }
}
