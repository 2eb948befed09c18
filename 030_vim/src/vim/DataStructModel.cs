/*
 * Holds the data model for drawing sheets and reads and writes it in the Protocol Buffers wire
 * format, using hand-written key switches on top of the SilentOrbit ProtocolParser helpers. SSheet
 * carries a sheet's identity, viewports, outline, scene or CAD binding and a list of key/value
 * descriptions, and SSheets is a repeated list of such sheets. Reading always goes from a public
 * Deserialize overload through PrepareForRead, then ReadField for each key, with ReadUntil
 * enforcing a byte limit for length-prefixed input. Writing emits fields in field-number order,
 * prefixing each nested message with its byte length. Description entries are read and written by
 * key through SetValue/GetValue, and GetDesc flattens them once into a cached dictionary.
 */
namespace vim
{
using pb = global::SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;

	#region vim.SSheet
	public class SSheet
	{
		[ralveto.scene.Hidden]public bool IsChecked;

		public const string NAME_FORMAT = "{0} - {1}";
		public static readonly string SHEETS_DESC_FILE = "sheets";
		public static readonly string IMAGE_EXT = ".png";
		public static readonly string TILES_FOLDER = ".tiles";

		//in ObjectDescripData keeps strings
		public static readonly string REVISION_NUMBER = "Revision Number";
		public static readonly string SOURCE_NAME = "Source Name";
		public static readonly string SOURCE_FILENAME = "Source Filename";

		/// <summary>
		/// Flag values may be combined, e.g. Architectural | Structural is 3; Coordination sets all
		/// twelve low bits, so it contains every single discipline listed here.
		/// </summary>
		[Flags]
		public enum SheetDiscipline
		{
			None = 0x0000,
			Architectural = 0x0001,
			Structural = 0x0002,
			Mechanical = 0x0004,
			Electrical = 0x0008,
			Plumbing = 0x0010,
			Coordination = 0x0FFF,
			// the Revit plug-in's names
			Architecture = Architectural,
			Unknown = None,
			Invalid = None,
		}

		public enum SheetType
		{
			Tiles,
			Pdf,
			Dwf,
			UNKNOWN
		}


		private string _name;
		public string name
		{
			get { return _name; }
			set { _name = value; }
		}

		private string _number;
		public string number
		{
			get { return _number; }
			set { _number = value; }
		}

		private int _id;

		public int id
		{
            get { return _id; }
			set { _id = value; }
		}

		private string _guid;
		public string guid
		{
			get { return _guid; }
			set { _guid = value; }
		}

		private List<SViewPort> _viewPorts;
		public List<SViewPort> viewPorts
		{
			get { return _viewPorts; }
			set { _viewPorts = value; }
		}

		private ObjectDescripData _desc;
		public ObjectDescripData desc
		{
			get { return _desc; }
			set { _desc = value;}
		}

		private BoundingBox2 _outline;
		public BoundingBox2 outline
		{
			get { return _outline; }
			set { _outline = value; }
		}

		private BoundingBox2 _titleBlocksExtents;
		public BoundingBox2 titleBlocksExtents
		{
			get { return _titleBlocksExtents; }
			set { _titleBlocksExtents = value; }
		}

		private ulong _sceneBindUniqueId;
        public ulong sceneBindUniqueId
        {
            get { return _sceneBindUniqueId; }
            set
            {
                _sceneBindUniqueId = value;
            }
        }



		/// <summary>
		/// Guards the one-time construction of descMap in GetDesc.
		/// </summary>
		private object desc_lock = new object();

		private int _cad_id;
		public int cad_id
		{
			get { return _cad_id; }
			set { _cad_id = value; }
		}

		private int _instance_cad_part_id;
		public int instance_cad_part_id
		{
			get { return _instance_cad_part_id; }
			set { _instance_cad_part_id = value; }
		}

		private Transform_d _rel_to_abs;
		public Transform_d rel_to_abs
		{
			get { return _rel_to_abs; }
			set { _rel_to_abs = value; }
		}

		private List<SUserViewPort> _userViewports;
		public List<SUserViewPort> userViewports
		{
			get { return _userViewports; }
			set { _userViewports = value; }
		}

		private List<string> _dir;
		public List<string> dir
		{
			get { return _dir; }
			set { _dir = value; }
		}

		private SheetDiscipline _discipline;
		public SheetDiscipline discipline
		{
			get { return _discipline; }
			set { _discipline = value; }
		}

		private int _cad_creator;
		public int cad_creator
		{
			get { return _cad_creator; }
			set { _cad_creator = value; }
		}

		/// <summary>
		/// Every instance, including those made by the Deserialize overloads, starts with IsChecked
		/// set to true.
		/// </summary>
		public SSheet(string name = null, int id = 0)
		{
			this.name = name;
			this.id = id;

			IsChecked = true;
        }

		#region serialization

		public static SSheet Deserialize(Stream stream)
		{
			var instance = new SSheet(null, 0);
			Deserialize(stream, instance);
			return instance;
		}

		public static SSheet DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SSheet(null, 0);
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SSheet DeserializeLength(Stream stream, int length)
		{
			var instance = new SSheet(null, 0);
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SSheet Deserialize(byte[] buffer)
		{
			var instance = new SSheet(null, 0);
			using (var ms = new MemoryStream(buffer))
				Deserialize((Stream)ms, instance);
			return instance;
		}

		public static SSheet Deserialize(byte[] buffer, SSheet instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize((Stream)ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads until the stream reports end of data, so the stream must contain exactly one sheet
		/// with no trailing bytes of other messages.
		/// </summary>
		public static SSheet Deserialize(Stream stream, SSheet instance)
		{
			var br = new BinaryReader(stream);
			PrepareForRead(instance);
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				ReadField(stream, br, keyByte, instance);
			}
			return instance;
		}

		/// <summary>
		/// The varint length prefix is turned into an absolute stream position; this needs a stream
		/// whose Position is readable. For example, a prefix of 40 read when Position is then 5
		/// gives a limit of 45.
		/// </summary>
		public static SSheet DeserializeLengthDelimited(Stream stream, SSheet instance)
		{
			var br = new BinaryReader(stream);
			PrepareForRead(instance);
			long limit = pb.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			ReadUntil(stream, br, limit, instance);
			return instance;
		}

		public static SSheet DeserializeLength(Stream stream, int length, SSheet instance)
		{
			var br = new BinaryReader(stream);
			PrepareForRead(instance);
			long limit = stream.Position + length;
			ReadUntil(stream, br, limit, instance);
			return instance;
		}

		static void PrepareForRead(SSheet instance)
		{
			if (instance.viewPorts == null) instance.viewPorts = new List<SViewPort>();
			if (instance.userViewports == null) instance.userViewports = new List<SUserViewPort>();
			if (instance.dir == null) instance.dir = new List<string>();
			instance.discipline = SheetDiscipline.None;
		}

		/// <summary>
		/// Stops exactly at the limit; a field that ends past it throws InvalidOperationException,
		/// and running out of data before it throws EndOfStreamException.
		/// </summary>
		static void ReadUntil(Stream stream, BinaryReader br, long limit, SSheet instance)
		{
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				ReadField(stream, br, keyByte, instance);
			}
		}

		/// <summary>
		/// Each case value is a whole key byte, (field number &lt;&lt; 3) | wire type: 10 is field
		/// 1 length-delimited, 24 is field 3 varint, 73 is field 9 fixed64. Only fields 1 to 15 fit
		/// in one key byte, so field 16 falls through to the general key decoding below.
		/// </summary>
		static void ReadField(Stream stream, BinaryReader br, int keyByte, SSheet instance)
		{
			switch (keyByte)
			{
				case 10:
					instance.name = pb.ProtocolParser.ReadString(stream);
					return;
				case 18:
					instance.number = pb.ProtocolParser.ReadString(stream);
					return;
				case 24:
					// Varints are read as 64 bits and truncated to int; in an unchecked context
					// the ten-byte encoding of -1 written by Serialize comes back as -1.
					instance.id = (int)pb.ProtocolParser.ReadUInt64(stream);
					return;
				case 34:
					instance.guid = pb.ProtocolParser.ReadString(stream);
					return;
				case 42:
					instance.viewPorts.Add(SViewPort.DeserializeLengthDelimited(stream));
					return;
				case 50:
					// An existing nested object is merged into rather than replaced, so a repeated
					// field 6 updates the same ObjectDescripData; the same applies to outline,
					// titleBlocksExtents and rel_to_abs below.
					if (instance.desc == null)
						instance.desc = ObjectDescripDataSerializer.DeserializeLengthDelimited(stream);
					else
						ObjectDescripDataSerializer.DeserializeLengthDelimited(stream, instance.desc);
					return;
				case 58:
					if (instance.outline == null)
						instance.outline = BoundingBox2.DeserializeLengthDelimited(stream);
					else
						BoundingBox2.DeserializeLengthDelimited(stream, instance.outline);
					return;
				case 66:
					if (instance.titleBlocksExtents == null)
						instance.titleBlocksExtents = BoundingBox2.DeserializeLengthDelimited(stream);
					else
						BoundingBox2.DeserializeLengthDelimited(stream, instance.titleBlocksExtents);
					return;
				case 73:
					// Wire type 1 is eight little-endian bytes, which is exactly what
					// BinaryReader.ReadUInt64 reads.
					instance.sceneBindUniqueId = br.ReadUInt64();
					return;
				case 80:
					instance.cad_id = (int)pb.ProtocolParser.ReadUInt64(stream);
					return;
				case 88:
					instance.instance_cad_part_id = (int)pb.ProtocolParser.ReadUInt64(stream);
					return;
				case 98:
					if (instance.rel_to_abs == null)
						instance.rel_to_abs = Transform_d.DeserializeLengthDelimited(stream);
					else
						Transform_d.DeserializeLengthDelimited(stream, instance.rel_to_abs);
					return;
				case 106:
					instance.userViewports.Add(SUserViewPort.DeserializeLengthDelimited(stream));
					return;
				case 114:
					instance.dir.Add(pb.ProtocolParser.ReadString(stream));
					return;
				case 120:
					instance.discipline = (SheetDiscipline)(int)pb.ProtocolParser.ReadUInt64(stream);
					return;
			}

			// Decodes the multi-byte key; field 16 with wire type Varint arrives as the two bytes
			// 128, 1, i.e. (16 << 3) | 0 = 128 encoded as a varint.
			var key = pb.ProtocolParser.ReadKey((byte)keyByte, stream);
			switch (key.Field)
			{
				// A field number of 0 is never valid in the wire format, so it is taken as a sign
				// of a misaligned or corrupt stream.
				case 0:
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				case 16:
					if (key.WireType != pb.Wire.Varint)
						return;
					instance.cad_creator = (int)pb.ProtocolParser.ReadUInt64(stream);
					return;
				default:
					// Unknown fields are skipped by their wire type, so data written with
					// additional fields can still be read.
					pb.ProtocolParser.SkipKey(stream, key);
					return;
			}
		}

		static void WriteString(Stream stream, byte key, string value)
		{
			stream.WriteByte(key);
			// The string goes out as its UTF-8 bytes after a varint length, matching
			// ProtocolParser.ReadString on the read side.
			pb.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(value));
		}

		/// <summary>
		/// The nested message is first written to a scratch stream because its byte length must
		/// precede it on the wire.
		/// </summary>
		static void WriteMessage(Stream stream, byte key, Action<MemoryStream> serialize)
		{
			stream.WriteByte(key);
			using (var ms = new MemoryStream())
			{
				serialize(ms);
				uint length = (uint)ms.Length;
				pb.ProtocolParser.WriteUInt32(stream, length);
				// GetBuffer can return an array longer than the data, so only the first length
				// bytes are copied.
				stream.Write(ms.GetBuffer(), 0, (int)length);
			}
		}

		/// <summary>
		/// Strings and nested messages are written only when non-null, while id, sceneBindUniqueId,
		/// cad_id, instance_cad_part_id, discipline and cad_creator are always written, even when
		/// zero.
		/// </summary>
		public static void Serialize(Stream stream, SSheet instance)
		{
			var bw = new BinaryWriter(stream);
			if (instance.name != null)
				WriteString(stream, 10, instance.name);
			if (instance.number != null)
				WriteString(stream, 18, instance.number);
			// The id is sign-extended to ulong, so a negative id such as the -1 set by Create
			// takes the full ten-byte varint form.
			stream.WriteByte(24);
			pb.ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
			if (instance.guid != null)
				WriteString(stream, 34, instance.guid);
			if (instance.viewPorts != null)
			{
				foreach (var viewPort in instance.viewPorts)
					WriteMessage(stream, 42, ms => SViewPort.Serialize(ms, viewPort));
			}
			// Fields are copied into locals so each lambda captures the value being written.
			var descValue = instance.desc;
			if (descValue != null)
				WriteMessage(stream, 50, ms => ObjectDescripDataSerializer.Serialize(ms, descValue));
			var outlineValue = instance.outline;
			if (outlineValue != null)
				WriteMessage(stream, 58, ms => BoundingBox2.Serialize(ms, outlineValue));
			var extentsValue = instance.titleBlocksExtents;
			if (extentsValue != null)
				WriteMessage(stream, 66, ms => BoundingBox2.Serialize(ms, extentsValue));
			stream.WriteByte(73);
			bw.Write(instance.sceneBindUniqueId);
			stream.WriteByte(80);
			pb.ProtocolParser.WriteUInt64(stream, (ulong)instance.cad_id);
			stream.WriteByte(88);
			pb.ProtocolParser.WriteUInt64(stream, (ulong)instance.instance_cad_part_id);
			var relToAbs = instance.rel_to_abs;
			if (relToAbs != null)
				WriteMessage(stream, 98, ms => Transform_d.Serialize(ms, relToAbs));
			if (instance.userViewports != null)
			{
				foreach (var userViewPort in instance.userViewports)
					WriteMessage(stream, 106, ms => SUserViewPort.Serialize(ms, userViewPort));
			}
			if (instance.dir != null)
			{
				foreach (var item in instance.dir)
					WriteString(stream, 114, item);
			}
			stream.WriteByte(120);
			// The flags value goes through int first, e.g. Architectural | Electrical is written
			// as the varint 9.
			pb.ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.discipline);
			// The two-byte key for field 16, varint wire type, as decoded in ReadField.
			stream.Write(new byte[] { 128, 1 }, 0, 2);
			pb.ProtocolParser.WriteUInt64(stream, (ulong)instance.cad_creator);
		}

		public static byte[] SerializeToBytes(SSheet instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		#endregion

		/// <summary>
		/// An id of -1 marks a sheet made here rather than one read with an id from serialized
		/// data.
		/// </summary>
		public static SSheet Create(string name, string guid)
		{
			var sheet = new SSheet(name);
			sheet.id = -1;
			sheet.guid = guid;

			return sheet; 
		}

		public void SetSourceFilename(string sourceFilename) => SetValue(SOURCE_FILENAME, sourceFilename);

        /// <summary>
        /// Nothing is stored when the filename is null or empty; otherwise the provider, if given,
        /// is appended in parentheses, e.g. "a.pdf" and "p" give "a.pdf (p)".
        /// </summary>
        public void SetSourceName(string cdeFilename, string cdeProvider)
        {
            if (string.IsNullOrEmpty(cdeFilename)) return;
            var value = cdeFilename;
            if (cdeProvider != null)
            {
                value = cdeFilename + " (" + cdeProvider + ")";
            }
            SetSourceName(value);
        }
        public void SetSourceName(string sourceName) => SetValue(SOURCE_NAME, sourceName);
		public void SetRevision(string revision) => SetValue(REVISION_NUMBER, revision);

		/// <summary>
		/// A non-empty value creates desc and its list on demand and then updates the first entry
		/// with a matching key or adds one. A null or empty value never adds an entry; it
		/// overwrites an existing entry's value with that null or empty value, or does nothing when
		/// there is no list yet.
		/// </summary>
		void SetValue(string key, string value)
		{
			var hasValue = !string.IsNullOrEmpty(value);
			if (hasValue)
			{
				if (desc == null) desc = new ObjectDescripData();
				if (desc.descriptions == null) desc.descriptions = new List<EntryStringString>();
			}
			else if(desc?.descriptions == null)
					 return;
				
			var entryDesc = desc.descriptions.Find(item => item.key == key);

			if(entryDesc != null)
				entryDesc.value = value;
			else if(hasValue)
				desc.descriptions.Add(new EntryStringString(){key = key,value = value});
		}

		public string GetSourceFilename() => GetValue(SOURCE_FILENAME);
		public string GetSourceName() => GetValue(SOURCE_NAME);
		public string GetRevision() => GetValue(REVISION_NUMBER);

		/// <summary>
		/// Returns null when desc, its list or a matching entry is missing; with duplicate keys the
		/// first one wins.
		/// </summary>
		string GetValue(string key) =>
			desc?.descriptions?.FirstOrDefault(item => item.key == key)?.value;

		/// <summary>
		/// For number "A101" and name "Plan" this gives "A101 - Plan"; a null part is formatted as
		/// an empty string.
		/// </summary>
		public string GetName()
		{
			return string.Format(NAME_FORMAT, number, name);
		}
		[ralveto.scene.Hidden] public string TempFilePath { get; set; }

		private Dictionary<string, string> descMap;
		/// <summary>
		/// Builds the map only on the first call and then returns the same dictionary, so later
		/// changes to desc, including through SetValue, are not reflected in it. The caller
		/// receives the cached instance itself, not a copy.
		/// </summary>
		public Dictionary<string, string> GetDesc()
		{
            lock (desc_lock)
            {
                if (descMap != null) return descMap;
                descMap = new Dictionary<string, string>();

                if (desc != null)
                {
                    var map = new Dictionary<string, List<EntryStringString>>();
                    foreach (var item in desc.descriptions)
                    {
                        // A key containing the group delimiter is split into a group (before it)
                        // and key0 (after it); a key without it is used whole. The split is stored
                        // back on each entry.
                        var i = item.key.IndexOf(ralveto.Utils.GROUP_DELIMETER);
                        if (i < 0)
                        {
                            item.key0 = item.key;
                        }
                        else
                        {
                            item.key0 = item.key.Substring(i + ralveto.Utils.GROUP_DELIMETER.Length);
                            item.group = item.key.Substring(0, i);
                        }
                        List<EntryStringString> list;
                        // Entries are grouped by key0 so that names shared between groups can be
                        // told apart below.
                        if (map.TryGetValue(item.key0, out list))
                        {
                            list.Add(item);
                        }
                        else
                            map.Add(item.key0, new List<EntryStringString> { item });
                    }

                    var sb = new StringBuilder();
                    foreach (var pair in map)
                    {
                        // A key0 used once is stored under its bare name; a shared one is stored
                        // as "group.key0". For example, two entries with key0 "Width" in groups
                        // "G1" and "G2" give "G1.Width" and "G2.Width", while a single "Height"
                        // stays "Height".
                        if (pair.Value.Count == 1)
                            descMap.Add(pair.Key, pair.Value[0].value);
                        else
                        {
                            foreach (var item in pair.Value)
                            {
                                sb.Length = 0;
                                sb.Append(item.group);
                                sb.Append('.');
                                sb.Append(item.key0);
                                // When two entries give the same qualified name the first value is
                                // kept; an entry without a group contributes ".key0", because
                                // appending a null group adds nothing.
                                if (!descMap.ContainsKey(sb.ToString()))
                                    descMap.Add(sb.ToString(), item.value);
                            }
                        }
                    }
                }
                return descMap;
            }
		}

		/// <summary>
		/// Clears only the scene and CAD binding and the relative-to-absolute transform; name,
		/// number, guid, viewports and descriptions stay.
		/// </summary>
		public void DropBinding()
		{
			sceneBindUniqueId = 0;
			cad_id = 0;
			instance_cad_part_id = 0;
			rel_to_abs = null;
		}

		public override string ToString()
		{
			return GetName();
		}
	}
	#endregion
	
	#region vim.SSheets
	/// <summary>
	/// The whole set is encoded as repeated field 1, one length-delimited SSheet per entry.
	/// </summary>
	public class SSheets
	{
	
		private List<SSheet> _sheets;
		public List<SSheet> sheets
		{
			get { return _sheets; }
			set { _sheets = value; }
		}

		public static SSheets Deserialize(Stream stream)
		{
			var instance = new SSheets();
			Deserialize(stream, instance);
			return instance;
		}

		public static SSheets DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SSheets();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SSheets DeserializeLength(Stream stream, int length)
		{
			var instance = new SSheets();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SSheets Deserialize(byte[] buffer)
		{
			var instance = new SSheets();
			using (var ms = new MemoryStream(buffer))
				Deserialize((Stream)ms, instance);
			return instance;
		}

		public static SSheets Deserialize(byte[] buffer, SSheets instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize((Stream)ms, instance);
			return instance;
		}

		/// <summary>
		/// Existing sheets are kept and read sheets are appended after them.
		/// </summary>
		public static SSheets Deserialize(Stream stream, SSheets instance)
		{
			if (instance.sheets == null) instance.sheets = new List<SSheet>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				ReadField(stream, keyByte, instance);
			}
			return instance;
		}

		public static SSheets DeserializeLengthDelimited(Stream stream, SSheets instance)
		{
			if (instance.sheets == null) instance.sheets = new List<SSheet>();
			long limit = pb.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			ReadUntil(stream, limit, instance);
			return instance;
		}

		public static SSheets DeserializeLength(Stream stream, int length, SSheets instance)
		{
			if (instance.sheets == null) instance.sheets = new List<SSheet>();
			long limit = stream.Position + length;
			ReadUntil(stream, limit, instance);
			return instance;
		}

		static void ReadUntil(Stream stream, long limit, SSheets instance)
		{
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				ReadField(stream, keyByte, instance);
			}
		}

		/// <summary>
		/// Key byte 10 is field 1, length-delimited; SSheet reads its own length prefix from the
		/// stream.
		/// </summary>
		static void ReadField(Stream stream, int keyByte, SSheets instance)
		{
			if (keyByte == 10)
			{
				instance.sheets.Add(SSheet.DeserializeLengthDelimited(stream));
				return;
			}
			var key = pb.ProtocolParser.ReadKey((byte)keyByte, stream);
			if (key.Field == 0)
				throw new IOException("Invalid field id: 0, something went wrong in the stream");
			pb.ProtocolParser.SkipKey(stream, key);
		}

		/// <summary>
		/// A null list writes nothing, which reads back as an empty list; each sheet is buffered
		/// first so its length can be written before it.
		/// </summary>
		public static void Serialize(Stream stream, SSheets instance)
		{
			if (instance.sheets == null)
				return;
			foreach (var sheet in instance.sheets)
			{
				stream.WriteByte(10);
				using (var ms = new MemoryStream())
				{
					SSheet.Serialize(ms, sheet);
					uint length = (uint)ms.Length;
					pb.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
		}

		public static byte[] SerializeToBytes(SSheets instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	#endregion
	
}
