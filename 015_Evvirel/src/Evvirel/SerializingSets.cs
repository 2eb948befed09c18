using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;

namespace Evvirel
{

    /// <summary>
    /// One folder node of the saved tree. m_groupName is the folder's name, m_SerCollection holds
    /// its subfolders, and m_hash_items holds the ids of the sets directly inside it. Each id is a
    /// key into the id-to-set dictionary held by serNavisSelections. The root node built by
    /// GetSearchSetCollection has no name.
    /// </summary>
    public class SerSelectionSets
    {
        /// <summary>
        /// The lists start empty so RecurseSelectionSets can add to them at once. m_groupName stays
        /// null, which Serialize omits and which recCreateSelectionSets treats as a node to flatten
        /// into its parent.
        /// </summary>
        public SerSelectionSets()
        {
            m_SerCollection = new List<SerSelectionSets>();
            m_hash_items = new List<int>();
        }

        public SerSelectionSets(string groupName) 
        {
            this.m_groupName = groupName;
            m_SerCollection = new List<SerSelectionSets>();
            m_hash_items = new List<int>();
        }
        public string m_groupName { get; set; }
        public List<SerSelectionSets> m_SerCollection { get; set; }
        /// <summary>
        /// Written as field 3, one key byte and one varint per id, not packed into a single field.
        /// </summary>
        public List<int> m_hash_items { get; set; }
        public static Evvirel.SerSelectionSets Deserialize(System.IO.Stream stream)
        {
            Evvirel.SerSelectionSets instance = new Evvirel.SerSelectionSets();
            Evvirel.SerSelectionSets.Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a message preceded by its varint byte length, the form used for nested messages;
        /// the stream must support reading Position.
        /// </summary>
        public static Evvirel.SerSelectionSets DeserializeLengthDelimited(System.IO.Stream stream)
        {
            Evvirel.SerSelectionSets instance = new Evvirel.SerSelectionSets();
            Evvirel.SerSelectionSets.DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a message whose byte length the caller already knows, with no prefix in the
        /// stream.
        /// </summary>
        public static Evvirel.SerSelectionSets DeserializeLength(System.IO.Stream stream, int length)
        {
            Evvirel.SerSelectionSets instance = new Evvirel.SerSelectionSets();
            Evvirel.SerSelectionSets.DeserializeLength(stream, length, instance);
            return instance;
        }

        public static Evvirel.SerSelectionSets Deserialize(byte[] buffer)
        {
            Evvirel.SerSelectionSets instance = new Evvirel.SerSelectionSets();
            using (var ms = new MemoryStream(buffer))
                Evvirel.SerSelectionSets.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills an existing instance: a name in the data overwrites m_groupName, while folders and
        /// ids are appended, so entries already in the lists are kept.
        /// </summary>
        public static Evvirel.SerSelectionSets Deserialize(byte[] buffer, Evvirel.SerSelectionSets instance)
        {
            using (var ms = new MemoryStream(buffer))
                Evvirel.SerSelectionSets.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Parses fields until ReadByte returns -1, so reaching end of stream between fields is the
        /// normal end of a top-level message. Each key byte is (field &lt;&lt; 3) | wire type: 10
        /// is field 1 length-delimited, 18 is field 2 length-delimited, and 24 is field 3 varint,
        /// matching what Serialize writes.
        /// </summary>
        public static Evvirel.SerSelectionSets Deserialize(System.IO.Stream stream, Evvirel.SerSelectionSets instance)
        {
            // The list properties are publicly settable, so they are recreated here if null before
            // the cases below append to them.
            if (instance.m_SerCollection == null)
                instance.m_SerCollection = new List<Evvirel.SerSelectionSets>();
            if (instance.m_hash_items == null)
                instance.m_hash_items = new List<int>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        // A repeated field 1 replaces the earlier name, so the last one read wins.
                        instance.m_groupName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        // Each field 2 entry is a whole nested folder with its own length prefix,
                        // read by a recursive call.
                        instance.m_SerCollection.Add(Evvirel.SerSelectionSets.DeserializeLengthDelimited(stream));
                        continue;
                    case 24:
                        // The varint is read as 64 bits and cast back to int, keeping its low 32
                        // bits. In the default unchecked context this undoes Serialize's
                        // sign-extending cast: -1 is written as 18446744073709551615 and read back
                        // as -1.
                        instance.m_hash_items.Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    default:
                        // Any other key, including the multi-byte keys of field numbers 16 and up,
                        // is parsed in full by ReadKey from this first byte, and its value is
                        // skipped by wire type, so unknown fields do not stop loading. Field 0 is
                        // never valid in the format, so it is reported as a corrupt stream.
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0U)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Same field handling as Deserialize, but bounded. A varint length is read first, and
        /// fields are parsed until Position reaches the position after the prefix plus that length.
        /// For example, a prefix of 5 read when Position becomes 20 gives a limit of 25, and
        /// parsing stops exactly at 25.
        /// </summary>
        public static Evvirel.SerSelectionSets DeserializeLengthDelimited(System.IO.Stream stream, Evvirel.SerSelectionSets instance)
        {
            if (instance.m_SerCollection == null)
                instance.m_SerCollection = new List<Evvirel.SerSelectionSets>();
            if (instance.m_hash_items == null)
                instance.m_hash_items = new List<int>();
            long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            long limit = stream.Position + length;
            while (true)
            {
                // Landing past the limit means the last field's value ran over the declared
                // length, so the data is rejected instead of being read into the next message.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Inside a bounded message, end of stream before the limit means the data was cut
                // short.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.m_groupName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.m_SerCollection.Add(Evvirel.SerSelectionSets.DeserializeLengthDelimited(stream));
                        continue;
                    case 24:
                        instance.m_hash_items.Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0U)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Like DeserializeLengthDelimited, but the length is passed in, so no prefix is read. A
        /// length of 0 returns the instance unchanged at once, apart from creating null lists.
        /// </summary>
        public static Evvirel.SerSelectionSets DeserializeLength(System.IO.Stream stream, int length, Evvirel.SerSelectionSets instance)
        {
            if (instance.m_SerCollection == null)
                instance.m_SerCollection = new List<Evvirel.SerSelectionSets>();
            if (instance.m_hash_items == null)
                instance.m_hash_items = new List<int>();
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
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.m_groupName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.m_SerCollection.Add(Evvirel.SerSelectionSets.DeserializeLengthDelimited(stream));
                        continue;
                    case 24:
                        instance.m_hash_items.Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0U)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Writes fields in the order 1, 2, 3 and writes no length prefix of its own; a caller
        /// nesting this message writes the prefix, as the field 2 loop below does for each child. A
        /// null name or null list is omitted and an empty list writes nothing; either way it reads
        /// back as an empty list or a null name.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, Evvirel.SerSelectionSets instance)
        {
            if (instance.m_groupName != null)
            {
                stream.WriteByte((byte)10);
                // WriteBytes puts the UTF-8 byte count before the bytes, which is the layout
                // ReadString expects on load.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.m_groupName));
            }
            if (instance.m_SerCollection != null)
            {
                foreach (Evvirel.SerSelectionSets ss in instance.m_SerCollection)
                {
                    stream.WriteByte(18);
                    // Each child is written to its own MemoryStream first, because the length
                    // prefix must precede the bytes and is only known after they are written.
                    using (var ms = new MemoryStream())
                    {
                        Serialize(ms, ss);
                        uint length = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        // GetBuffer returns the internal array, which may be longer than the data,
                        // so only the first length bytes are copied.
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                }
            }

            if (instance.m_hash_items != null)
            {
                foreach (int item in instance.m_hash_items)
                {
                    stream.WriteByte(24);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)item);
                }
            }
        }

        /// <summary>
        /// ToArray returns only the bytes written, unlike GetBuffer.
        /// </summary>
        public static byte[] SerializeToBytes(Evvirel.SerSelectionSets instance)
        {
            using (var ms = new MemoryStream())
            {
                Evvirel.SerSelectionSets.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// The whole saved file as one message: field 1 is the folder tree m_recurse_Sets, field 2 the
    /// id-to-set pairs, and field 3 the window node pairs. Only the property members are written.
    /// The m_SelectionSets dictionary and the m_selected_window_nodes list are plain fields that
    /// SaveSearch and LoadSearch copy to and from the matching *_proto lists.
    /// </summary>
    public class serNavisSelections
    {
        public List<KeyValuePair<string, List<string>>> m_selected_window_nodes; // node_path => child_nodes(paths)
        /// <summary>
        /// Keyed by the ids stored in SerSelectionSets.m_hash_items. It is filled by
        /// GetSearchSetCollection when saving and from m_SelectionSets_proto when loading.
        /// </summary>
        public Dictionary<int, SerSelectionSet> m_SelectionSets = new Dictionary<int, SerSelectionSet>();

        /// <summary>
        /// Creates all three lists empty; LoadSearch relies on this when it adds the loaded window
        /// nodes to m_selected_window_nodes.
        /// </summary>
        public serNavisSelections() 
        {
            m_SelectionSets_proto = new List<key_val_m_SelSet>();
            m_selected_window_nodes_proto = new List<Key_Value_m_swn>();
            m_selected_window_nodes = new List<KeyValuePair<string, List<string>>>();
        }

        /// <summary>
        /// Turns each (node, child nodes) pair into Path strings, keeping both pair order and child
        /// order. For example, a pair whose key has path A and whose children have paths B and C
        /// becomes (A, [B, C]). An empty child list gives an empty path list.
        /// </summary>
        public static List<KeyValuePair<string, List<string>>> GetSelections(List<KeyValuePair< Node, List<Node> >> selection_tree) 
        {
            List<KeyValuePair<string, List<string>>> selections = new List<KeyValuePair<string, List<string>>>();
            
            foreach (var item in selection_tree)
            {
                List<string> nodes_path = new List<string>();
                // The pair is built around nodes_path before the list is filled; because List is a
                // reference type, the paths added below are seen through the pair.
                KeyValuePair<string, List<string>> key_value_pair = new KeyValuePair<string, List<string>>(item.Key.Path, nodes_path);

                foreach(var n in item.Value)
                {
                    nodes_path.Add(n.Path);
                }
                selections.Add(key_value_pair);

            }

            return selections;
        }

        /// <summary>
        /// Used when saving: keeps the tree and dictionary from GetSearchSetCollection as given,
        /// without copying. m_selected_window_nodes is left null here, and SaveSearch assigns it
        /// before reading it.
        /// </summary>
        public serNavisSelections(SerSelectionSets recurce_select, Dictionary<int, SerSelectionSet> serSelCol) 
        {
            m_recurse_Sets = recurce_select;
            m_SelectionSets = serSelCol;
            m_SelectionSets_proto = new List<key_val_m_SelSet>();
            m_selected_window_nodes_proto = new List<Key_Value_m_swn>();
        }

        public SerSelectionSets m_recurse_Sets { get; set; }
        public List<key_val_m_SelSet> m_SelectionSets_proto { get; set; }
        public List<Key_Value_m_swn> m_selected_window_nodes_proto { get; set; }

        public static Evvirel.serNavisSelections Deserialize(System.IO.Stream stream)
        {
            Evvirel.serNavisSelections instance = new Evvirel.serNavisSelections();
            Evvirel.serNavisSelections.Deserialize(stream, instance);
            return instance;
        }

        public static Evvirel.serNavisSelections DeserializeLengthDelimited(System.IO.Stream stream)
        {
            Evvirel.serNavisSelections instance = new Evvirel.serNavisSelections();
            Evvirel.serNavisSelections.DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static Evvirel.serNavisSelections DeserializeLength(System.IO.Stream stream, int length)
        {
            Evvirel.serNavisSelections instance = new Evvirel.serNavisSelections();
            Evvirel.serNavisSelections.DeserializeLength(stream, length, instance);
            return instance;
        }

        public static Evvirel.serNavisSelections Deserialize(byte[] buffer)
        {
            Evvirel.serNavisSelections instance = new Evvirel.serNavisSelections();
            using (var ms = new MemoryStream(buffer))
                Evvirel.serNavisSelections.Deserialize(ms, instance);
            return instance;
        }

        public static Evvirel.serNavisSelections Deserialize(byte[] buffer, Evvirel.serNavisSelections instance)
        {
            using (var ms = new MemoryStream(buffer))
                Evvirel.serNavisSelections.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Same loop as SerSelectionSets.Deserialize, with key 26 meaning field 3 length-delimited.
        /// Only m_recurse_Sets and the *_proto lists are filled; m_SelectionSets and
        /// m_selected_window_nodes are left as they were, so LoadSearch copies the lists across
        /// afterwards.
        /// </summary>
        public static Evvirel.serNavisSelections Deserialize(System.IO.Stream stream, Evvirel.serNavisSelections instance)
        {
            if (instance.m_SelectionSets_proto == null)
                instance.m_SelectionSets_proto = new List<key_val_m_SelSet>();

            if (instance.m_selected_window_nodes_proto == null)
                instance.m_selected_window_nodes_proto = new List<Key_Value_m_swn>();

            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        // A second field 1 is merged into the tree already read instead of
                        // replacing it: its name overwrites the root's name, and its folders and
                        // ids are appended.
                        if (instance.m_recurse_Sets == null)
                            instance.m_recurse_Sets = Evvirel.SerSelectionSets.DeserializeLengthDelimited(stream);
                        else
                            Evvirel.SerSelectionSets.DeserializeLengthDelimited(stream, instance.m_recurse_Sets);
                        continue;
                    case 18:
                        instance.m_SelectionSets_proto.Add(Evvirel.key_val_m_SelSet.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        instance.m_selected_window_nodes_proto.Add(Evvirel.Key_Value_m_swn.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0U)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Bounded variant that first reads a varint length prefix; the limit checks behave as in
        /// SerSelectionSets.DeserializeLengthDelimited.
        /// </summary>
        public static Evvirel.serNavisSelections DeserializeLengthDelimited(System.IO.Stream stream, Evvirel.serNavisSelections instance)
        {
            if (instance.m_SelectionSets_proto == null)
                instance.m_SelectionSets_proto = new List<key_val_m_SelSet>();

            if (instance.m_selected_window_nodes_proto == null)
                instance.m_selected_window_nodes_proto = new List<Key_Value_m_swn>();

            long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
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
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        if (instance.m_recurse_Sets == null)
                            instance.m_recurse_Sets = Evvirel.SerSelectionSets.DeserializeLengthDelimited(stream);
                        else
                            Evvirel.SerSelectionSets.DeserializeLengthDelimited(stream, instance.m_recurse_Sets);
                        continue;
                    case 18:
                        instance.m_SelectionSets_proto.Add(Evvirel.key_val_m_SelSet.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        instance.m_selected_window_nodes_proto.Add(Evvirel.Key_Value_m_swn.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0U)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Bounded by the caller's length instead of a prefix read from the stream.
        /// </summary>
        public static Evvirel.serNavisSelections DeserializeLength(System.IO.Stream stream, int length, Evvirel.serNavisSelections instance)
        {
            if (instance.m_SelectionSets_proto == null)
                instance.m_SelectionSets_proto = new List<key_val_m_SelSet>();

            if (instance.m_selected_window_nodes_proto == null)
                instance.m_selected_window_nodes_proto = new List<Key_Value_m_swn>();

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
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        if (instance.m_recurse_Sets == null)
                            instance.m_recurse_Sets = Evvirel.SerSelectionSets.DeserializeLengthDelimited(stream);
                        else
                            Evvirel.SerSelectionSets.DeserializeLengthDelimited(stream, instance.m_recurse_Sets);
                        continue;
                    case 18:
                        instance.m_SelectionSets_proto.Add(Evvirel.key_val_m_SelSet.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        instance.m_selected_window_nodes_proto.Add(Evvirel.Key_Value_m_swn.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0U)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Writes m_recurse_Sets, then every m_SelectionSets_proto entry, then every
        /// m_selected_window_nodes_proto entry, each as a length-prefixed nested message built in a
        /// MemoryStream first. The m_SelectionSets dictionary itself is not written, so entries not
        /// copied into m_SelectionSets_proto do not reach the file.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, Evvirel.serNavisSelections instance)
        {
            if (instance.m_recurse_Sets != null)
            {
                stream.WriteByte(10);
                using (var ms = new MemoryStream())
                {
                    Evvirel.SerSelectionSets.Serialize(ms, instance.m_recurse_Sets);
                    uint length = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(ms.GetBuffer(), 0, (int)length);
                }
            }

            if (instance.m_SelectionSets_proto != null)
            {
                foreach (Evvirel.key_val_m_SelSet val in instance.m_SelectionSets_proto)
                {
                    stream.WriteByte(18);
                    using (var ms = new MemoryStream())
                    {
                        key_val_m_SelSet.Serialize(ms, val);
                        uint length = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                }
            }

            if (instance.m_selected_window_nodes_proto != null)
            {
                foreach (var val in instance.m_selected_window_nodes_proto)
                {
                    stream.WriteByte(26);
                    using (var ms = new MemoryStream())
                    {
                        Evvirel.Key_Value_m_swn.Serialize(ms, val);
                        uint length = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                }
            }
        }

        public static byte[] SerializeToBytes(Evvirel.serNavisSelections instance)
        {
            using (var ms = new MemoryStream())
            {
                Evvirel.serNavisSelections.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }


    /// <summary>
    /// Stored form of one search-based selection set: its display name and its search conditions as
    /// SerSearchCondition objects, which convert to and from the API's conditions. Here field 1 is
    /// the conditions and field 2 the name, the reverse of the numbering in SerSelectionSets.
    /// </summary>
    public class SerSelectionSet
    {
        public SerSelectionSet() 
        {
        }

        /// <summary>
        /// Returns null for a null set or for one without a search, so only sets defined by a
        /// search are saved, and RecurseSelectionSets skips the nulls. Conditions are copied in the
        /// order the search holds them.
        /// </summary>
        public static SerSelectionSet Create(Autodesk.Navisworks.Api.SelectionSet selection_set)
        {
            if (selection_set == null || !selection_set.HasSearch)
                return null;

            SerSelectionSet selSetCol = new SerSelectionSet()
            {
                m_conditions = new System.Collections.Generic.List<SerSearchCondition>(),
                m_name = selection_set.DisplayName
            };

            foreach(Autodesk.Navisworks.Api.SearchCondition condition in selection_set.Search.SearchConditions)
            {
                SerSearchCondition serializedSearchCondition = new SerSearchCondition(condition);
                selSetCol.m_conditions.Add(serializedSearchCondition);
            }

            return selSetCol;
        }
        /// <summary>
        /// Builds a new Search from the stored conditions and wraps it in a new SelectionSet with
        /// the stored name. Returns null when there are no conditions, and also when any step
        /// throws, such as a condition failing to convert, so callers need only a null check.
        /// </summary>
        public Autodesk.Navisworks.Api.SelectionSet ToSelectionSet()
        {
            try
            {
                if (m_conditions == null || m_conditions.Count == 0)
                    return null;

                Autodesk.Navisworks.Api.Search search = new Autodesk.Navisworks.Api.Search();

                foreach (SerSearchCondition sc in m_conditions)
                {
                    search.SearchConditions.Add(sc.ToSearchCondition());
                }

                Autodesk.Navisworks.Api.SelectionSet temp = new Autodesk.Navisworks.Api.SelectionSet(search);
                temp.DisplayName = m_name;

                return temp;
            }
            catch(System.Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Field 1: one length-prefixed SerSearchCondition message per item.
        /// </summary>
        public System.Collections.Generic.List<SerSearchCondition> m_conditions { get; set; }
        public string m_name { get; set; }

        public static Evvirel.SerSelectionSet Deserialize(System.IO.Stream stream)
        {
            Evvirel.SerSelectionSet instance = new Evvirel.SerSelectionSet();
            Evvirel.SerSelectionSet.Deserialize(stream, instance);
            return instance;
        }

        public static Evvirel.SerSelectionSet DeserializeLengthDelimited(System.IO.Stream stream)
        {
            Evvirel.SerSelectionSet instance = new Evvirel.SerSelectionSet();
            Evvirel.SerSelectionSet.DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static Evvirel.SerSelectionSet DeserializeLength(System.IO.Stream stream, int length)
        {
            Evvirel.SerSelectionSet instance = new Evvirel.SerSelectionSet();
            Evvirel.SerSelectionSet.DeserializeLength(stream, length, instance);
            return instance;
        }

        public static Evvirel.SerSelectionSet Deserialize(byte[] buffer)
        {
            Evvirel.SerSelectionSet instance = new Evvirel.SerSelectionSet();
            using (var ms = new MemoryStream(buffer))
                Evvirel.SerSelectionSet.Deserialize(ms, instance);
            return instance;
        }

        public static Evvirel.SerSelectionSet Deserialize(byte[] buffer, Evvirel.SerSelectionSet instance)
        {
            using (var ms = new MemoryStream(buffer))
                Evvirel.SerSelectionSet.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Same loop as in SerSelectionSets, with key 10 appending a nested condition and key 18
        /// setting the name; the last name read wins.
        /// </summary>
        public static Evvirel.SerSelectionSet Deserialize(System.IO.Stream stream, Evvirel.SerSelectionSet instance)
        {
            if (instance.m_conditions == null)
                instance.m_conditions = new List<Evvirel.SerSearchCondition>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        instance.m_conditions.Add(Evvirel.SerSearchCondition.DeserializeLengthDelimited(stream));
                        continue;
                    case 18:
                        instance.m_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0U)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static Evvirel.SerSelectionSet DeserializeLengthDelimited(System.IO.Stream stream, Evvirel.SerSelectionSet instance)
        {
            if (instance.m_conditions == null)
                instance.m_conditions = new List<Evvirel.SerSearchCondition>();
            long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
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
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.m_conditions.Add(Evvirel.SerSearchCondition.DeserializeLengthDelimited(stream));
                        continue;
                    case 18:
                        instance.m_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0U)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Bounded by the caller's length; a length of 0 returns at once, leaving m_conditions
        /// empty if it was null before.
        /// </summary>
        public static Evvirel.SerSelectionSet DeserializeLength(System.IO.Stream stream, int length, Evvirel.SerSelectionSet instance)
        {
            if (instance.m_conditions == null)
                instance.m_conditions = new List<Evvirel.SerSearchCondition>();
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
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.m_conditions.Add(Evvirel.SerSearchCondition.DeserializeLengthDelimited(stream));
                        continue;
                    case 18:
                        instance.m_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0U)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Conditions are written before the name, in field order 1 then 2. An instance with a null
        /// name and no conditions writes zero bytes, which read back as an empty condition list and
        /// a null name.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, Evvirel.SerSelectionSet instance)
        {
            if (instance.m_conditions != null)
            {
                foreach (Evvirel.SerSearchCondition val in instance.m_conditions)
                {
                    stream.WriteByte(10);
                    using (var ms = new MemoryStream())
                    {
                        Evvirel.SerSearchCondition.Serialize(ms, val);
                        uint length = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if (instance.m_name != null)
            {
                stream.WriteByte(18);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.m_name));
            }
        }

        public static byte[] SerializeToBytes(Evvirel.SerSelectionSet instance)
        {
            using (var ms = new MemoryStream())
            {
                Evvirel.SerSelectionSet.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Connects the document's saved-item tree to the serialized classes in both directions;
    /// SaveSearch and LoadSearch are the entry points.
    /// </summary>
    static class SerializingSets
    {
        /// <summary>
        /// Walks one saved item depth first. A group becomes a new named SerSelectionSets node
        /// under serSelectionSets, and its children are walked into that node; any other item is
        /// treated as a SelectionSet. If Create accepts that set, its id goes into the current node
        /// and its data into serSelCol under the same id. Groups are added even when they end up
        /// holding no saved sets.
        /// </summary>
        private static void RecurseSelectionSets(Autodesk.Navisworks.Api.SavedItem searchItem, SerSelectionSets serSelectionSets, Dictionary<int, SerSelectionSet> serSelCol)
        {
            if (searchItem.IsGroup)
            {
                SerSelectionSets m_nsSets = new SerSelectionSets(searchItem.DisplayName);
                serSelectionSets.m_SerCollection.Add(m_nsSets);

                Autodesk.Navisworks.Api.GroupItem groupItem = (Autodesk.Navisworks.Api.GroupItem)searchItem;
                foreach (var child in groupItem.Children)
                    RecurseSelectionSets(child, m_nsSets, serSelCol);
            }
            else
            {
                Autodesk.Navisworks.Api.SelectionSet selectionSet = (Autodesk.Navisworks.Api.SelectionSet)searchItem;
                SerSelectionSet selSetCol = SerSelectionSet.Create(selectionSet);
                if (selSetCol != null)
                {
                    // The hash code is used only to link the tree to the dictionary within one
                    // file; on load it serves only as a lookup key. If two sets give the same hash
                    // code, Dictionary.Add throws ArgumentException and the save stops before the
                    // file is opened.
                    int hashCode = selectionSet.GetHashCode();
                    serSelCol.Add(hashCode, selSetCol);
                    serSelectionSets.m_hash_items.Add(hashCode);
                }
            }
        }

        /// <summary>
        /// Starts from an unnamed root node and walks each top-level item of the active document's
        /// selection sets. Top-level groups become children of the root, and top-level sets land in
        /// the root's m_hash_items.
        /// </summary>
        private static Evvirel.serNavisSelections GetSearchSetCollection()
        {
            var searchSets = Autodesk.Navisworks.Api.Application.ActiveDocument.SelectionSets.RootItem;

            SerSelectionSets m_recurse_SelectionSets = new SerSelectionSets();
            var m_SelectionSets = new Dictionary<int, SerSelectionSet>();

            foreach (var searchSet in searchSets.Children)
            {
                RecurseSelectionSets(searchSet, m_recurse_SelectionSets, m_SelectionSets);
            }

            return new Evvirel.serNavisSelections(m_recurse_SelectionSets, m_SelectionSets);
        }

        /// <summary>
        /// Captures the document's sets and the caller's window selection, copies both into the
        /// proto lists that Serialize writes, and writes the file. FileMode.Create replaces any
        /// existing file at filePath.
        /// </summary>
        public static void SaveSearch(string filePath, ObservableCollection<Node> left_wnd, List<KeyValuePair<Node, List<Node>>> selection_tree)
        {
            var serializedCollections = GetSearchSetCollection();
            serializedCollections.m_selected_window_nodes = serNavisSelections.GetSelections(selection_tree);

            foreach(var item in serializedCollections.m_SelectionSets)
            {
                // The dictionary is copied into a list because only the list is serialized. The
                // new SerSelectionSet shares the m_conditions list of the original instead of
                // copying it.
                serializedCollections.m_SelectionSets_proto.Add(new key_val_m_SelSet()
                {
                    key = item.Key, 
                    value = new SerSelectionSet()
                    {
                        m_name = item.Value.m_name,
                        m_conditions = item.Value.m_conditions
                    }
                });
            }

            foreach(var item in serializedCollections.m_selected_window_nodes)
            {
                // Each window node pair is copied the same way, and its path list is shared, not
                // copied.
                serializedCollections.m_selected_window_nodes_proto.Add(new Key_Value_m_swn()
                {
                    m_key = item.Key,
                    m_val = item.Value
                });
            }

            FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);

            serNavisSelections.Serialize(fs, serializedCollections);
            fs.Close();
        }

        /// <summary>
        /// Rebuilds one level of saved folders under groupItem. Sets named by this node's ids are
        /// added first and child folders after, so within each folder all sets come before
        /// subfolders, whatever their order when saved. Ids missing from serSelCol, and sets that
        /// ToSelectionSet cannot rebuild, are skipped without notice.
        /// </summary>
        private static void recCreateSelectionSets(SerSelectionSets serSelectionSets, Dictionary<int, SerSelectionSet> serSelCol, Autodesk.Navisworks.Api.GroupItem groupItem)
        {
            foreach (var hash_code in serSelectionSets.m_hash_items)
            {
                SerSelectionSet value;
                if (serSelCol.TryGetValue(hash_code, out value))
                {
                    Autodesk.Navisworks.Api.SelectionSet selSet = value.ToSelectionSet();
                    if (selSet != null)
                    {
                        selSet.Search.Selection.SelectAll();
                        groupItem.Children.Add(selSet);
                    }
                }
            }

            foreach (var nsSet in serSelectionSets.m_SerCollection)
            {
                // A child with no name, such as a group whose display name was empty, gets no
                // folder of its own; its sets and subfolders are added straight into groupItem.
                if (!String.IsNullOrEmpty(nsSet.m_groupName))
                {
                    // The new folder is created from groupItem's own type through
                    // CreateNewInstance and is added to the parent before its contents are filled
                    // in.
                    Autodesk.Navisworks.Api.GroupItem gi = (Autodesk.Navisworks.Api.GroupItem)groupItem.CreateNewInstance();
                    gi.DisplayName = nsSet.m_groupName;
                    groupItem.Children.Add(gi);

                    recCreateSelectionSets(nsSet, serSelCol, gi);
                }
                else
                {
                    recCreateSelectionSets(nsSet, serSelCol, groupItem);
                }
            }
        }

        /// <summary>
        /// Reads the file as one top-level message and copies the proto lists into m_SelectionSets
        /// and m_selected_window_nodes. It then rebuilds the folder tree and puts it in the
        /// document in place of the current selection sets. The loaded data is returned so the
        /// caller also gets the window node paths.
        /// </summary>
        public static Evvirel.serNavisSelections LoadSearch(string filePath)
        {
            Evvirel.serNavisSelections serializedCollections;
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Deserialize reads to the end of the file, so the file must hold exactly one
                // serNavisSelections message.
                serializedCollections = Evvirel.serNavisSelections.Deserialize(fileStream);
            }

            foreach (var item in serializedCollections.m_SelectionSets_proto)
            {
                // Dictionary.Add throws ArgumentException if the file holds the same key twice,
                // which ends the load before the document is changed.
                serializedCollections.m_SelectionSets.Add(item.key, item.value);
            }

            foreach(var item in serializedCollections.m_selected_window_nodes_proto)
            {
                serializedCollections.m_selected_window_nodes.Add(new KeyValuePair<string, List<string>>(item.m_key, item.m_val));
            }

            // The existing sets are removed before the new ones are added, so loading replaces
            // rather than merges. A file with no field 1 is read as an empty tree.
            if (serializedCollections.m_recurse_Sets == null)
                serializedCollections.m_recurse_Sets = new SerSelectionSets();
            // A new folder collects the rebuilt tree. Only its children are copied into the
            // document below, so the folder itself does not appear there.
            Autodesk.Navisworks.Api.FolderItem folderItem = new Autodesk.Navisworks.Api.FolderItem();
            folderItem.DisplayName = "Selection Sets";

            recCreateSelectionSets(serializedCollections.m_recurse_Sets, serializedCollections.m_SelectionSets, folderItem);

            Autodesk.Navisworks.Api.Application.ActiveDocument.SelectionSets.Clear();

            foreach (var sets in folderItem.Children)
            {
                // Each top-level folder or set is added as a copy, in the order
                // recCreateSelectionSets placed them.
                Autodesk.Navisworks.Api.Application.ActiveDocument.SelectionSets.AddCopy(sets);
            }

            return serializedCollections;
        }
    }
}
