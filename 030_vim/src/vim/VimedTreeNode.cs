/*
 * Encodes and decodes a scene tree node and a coordinate-system description in the protocol
 * buffers wire format, and adds helpers that walk the node tree and turn a coordinate system into
 * a basis transform. Each type has three readers that fill a caller-given instance: one reads to
 * the end of the stream, one reads a length prefix first for embedded messages, and one takes a
 * byte count from the caller. The byte-array and single-argument overloads only create the
 * instance or stream and delegate to them. Nested messages, including child nodes, are first
 * serialized into a temporary memory stream so their length can be written ahead of them.
 * BuildTransform relies on GetForward to snap the forward vector onto an axis before it builds the
 * basis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using amazon;
using ralveto.scene;
using ralveto;
using vim;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// One node of a recursive tree. childs holds sub-nodes encoded as nested messages of the same
	/// type, so a whole tree round-trips through one Serialize call. Properties marked Hidden, and
	/// those declared after the traversal methods, are not read or written by the serializers here.
	/// </summary>
	public class VimedTreeNode
	{
				// Properties start
		[Hidden] public System.Collections.Generic.HashSet<string> nestedLinks;
		[Hidden] public object userData;

		public int index { get; set; }
		public Transform_d transform { get; set; }
		public System.Collections.Generic.List<VimedTreeNode> childs { get; set; }
		public string vimed_id { get; set; }
		public string source_id { get; set; }
		public string source_name { get; set; }
		public BoundingBoxXYZ aabb { get; set; }
		/// <summary>
		/// Field 10 with wire type 1, key byte 81. Its value is eight raw little-endian bytes
		/// handled by BinaryReader and BinaryWriter, not a varint.
		/// </summary>
		public ulong unique_id { get; set; }
		public string cad_model_id { get; set; }
		public string display_name { get; set; }
		public SceneStats stats { get; set; }
		public bool invisible { get; set; }
		public enum IfcGuidAttribs {
			Default = 0, 
			BATId = 1, 
		}

		/// <summary>
		/// Holds an IfcGuidAttribs value as a plain int. It is field 16, whose key does not fit in
		/// one byte and is encoded as the two bytes 128, 1.
		/// </summary>
		public int ifcGuidAttrib { get; set; }
		public enum IfcGuidFormat {
			Default = 0, 
			Guid = 1, 
		}

		/// <summary>
		/// Holds an IfcGuidFormat value as a plain int. It is field 17, whose two-byte key is 136,
		/// 1.
		/// </summary>
		public int ifcGuidFormat { get; set; }
		// Properties end

		/// <summary>
		/// Deserialize 'VimedTreeNode'
		/// </summary>
		public static VimedTreeNode Deserialize(Stream stream)
		{
			var param = new VimedTreeNode();
			Deserialize(stream, param);
			return param;
		}

		/// <summary>
		/// Deserializes 'VimedTreeNode', then reads an unsigned variant length value before the actual data.
		/// </summary>
		public static VimedTreeNode DeserializeLengthDelimited(Stream stream)
		{
			var param = new VimedTreeNode();
			DeserializeLengthDelimited(stream, param);
			return param;
		}

		/// <summary>
		/// Deserializes 'VimedTreeNode', reads the supplied number of bytes from the stream.
		/// </summary>
		public static VimedTreeNode DeserializeLength(Stream stream, int length)
		{
			var param = new VimedTreeNode();
			DeserializeLength(stream, length, param);
			return param;
		}

		/// <summary>
		/// Treats the whole buffer as one top-level message, because the stream reader keeps going
		/// until the stream ends.
		/// </summary>
		public static VimedTreeNode Deserialize(byte[] buffer)
		{
			var instance = new VimedTreeNode();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static VimedTreeNode Deserialize(byte[] buffer, VimedTreeNode instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merges a top-level message into instance, reading key after key until ReadByte reports
		/// the end of the stream, so the message must fill the rest of the stream. Scalars and
		/// strings are overwritten and nested messages are merged into existing objects. Each field
		/// 3 entry appends a child, so reusing an instance keeps its earlier children.
		/// </summary>
		public static VimedTreeNode Deserialize(Stream stream, VimedTreeNode instance)
		{
			// Used only for the fixed64 unique_id. It is not disposed, since disposing a
			// BinaryReader also closes the underlying stream.
			BinaryReader br = new BinaryReader(stream);
			if(instance.childs == null)
				instance.childs = new List<VimedTreeNode>();
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// A single-byte key is (field << 3) | wire type. For example, 8 is field 1 varint,
				// 18 is field 2 length-delimited, 81 is field 10 fixed64 and 120 is field 15
				// varint. Any other byte, including values of 128 or more that begin a multi-byte
				// key, goes through ReadKey.
				switch(keyByte)
				{
				default:
					// Unknown fields are skipped according to their wire type. Field number 0 is
					// never valid in protobuf, so it signals a corrupt stream.
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
					case 0:
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					// Fields 16 and 17 land in this inner switch because their keys take two
					// bytes. They are read only when the wire type is varint.
					case 16:
						if(key.WireType != Wire.Varint)
							break;
						instance.ifcGuidAttrib = (int)ProtocolParser.ReadUInt64(stream);
						break;
					case 17:
						if(key.WireType != Wire.Varint)
							break;
						instance.ifcGuidFormat = (int)ProtocolParser.ReadUInt64(stream);
						break;
					}
					break;
				case 8:
					// The varint is cast to int. A negative index, which Serialize writes as its
					// 64-bit two's complement (-1 takes ten bytes), therefore comes back as the
					// same negative value.
					instance.index = (int)ProtocolParser.ReadUInt64(stream);
					break;
				case 18:
					if(instance.transform == null)
						instance.transform = Transform_d.DeserializeLengthDelimited(stream);
					else
						Transform_d.DeserializeLengthDelimited(stream, instance.transform);
					break;
				case 26:
					// Each child is length-prefixed and is decoded recursively into a new node.
					instance.childs.Add(VimedTreeNode.DeserializeLengthDelimited(stream));
					break;
				case 34:
					instance.vimed_id = ProtocolParser.ReadString(stream);
					break;
				case 42:
					instance.source_id = ProtocolParser.ReadString(stream);
					break;
				case 50:
					instance.source_name = ProtocolParser.ReadString(stream);
					break;
				case 66:
					if(instance.aabb == null)
						instance.aabb = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
					else
						BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.aabb);
					break;
				case 81:
					instance.unique_id = br.ReadUInt64();
					break;
				case 90:
					instance.cad_model_id = ProtocolParser.ReadString(stream);
					break;
				case 106:
					instance.display_name = ProtocolParser.ReadString(stream);
					break;
				case 114:
					if(instance.stats == null)
						instance.stats = SceneStats.DeserializeLengthDelimited(stream);
					else
						SceneStats.DeserializeLengthDelimited(stream, instance.stats);
					break;
				case 120:
					instance.invisible = ProtocolParser.ReadBool(stream);
					break;
				}
			}

			return instance;
		}

		/// <summary>
		/// Reads an unsigned variant length value before the actual data, then deserializes into the passed instance.
		/// </summary>
		public static VimedTreeNode DeserializeLengthDelimited(Stream stream, VimedTreeNode instance)
		{
			BinaryReader br = new BinaryReader(stream);
			if(instance.childs == null)
				instance.childs = new List<VimedTreeNode>();
			// limit is an absolute offset because the prefix counts the bytes after itself. A
			// prefix of 20 read when the position then stands at 100 stops the loop at 120.
			// Reading Position requires a seekable stream.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Unlike the whole-stream reader, reaching the end of the stream inside the
				// declared length is an error.
				if (keyByte == -1) throw new EndOfStreamException();
				switch(keyByte)
				{
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
					case 0:
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					case 16:
						if(key.WireType != Wire.Varint)
							break;
						instance.ifcGuidAttrib = (int)ProtocolParser.ReadUInt64(stream);
						break;
					case 17:
						if(key.WireType != Wire.Varint)
							break;
						instance.ifcGuidFormat = (int)ProtocolParser.ReadUInt64(stream);
						break;
					}
					break;
				case 8:
					instance.index = (int)ProtocolParser.ReadUInt64(stream);
					break;
				case 18:
					if(instance.transform == null)
						instance.transform = Transform_d.DeserializeLengthDelimited(stream);
					else
						Transform_d.DeserializeLengthDelimited(stream, instance.transform);
					break;
				case 26:
					instance.childs.Add(VimedTreeNode.DeserializeLengthDelimited(stream));
					break;
				case 34:
					instance.vimed_id = ProtocolParser.ReadString(stream);
					break;
				case 42:
					instance.source_id = ProtocolParser.ReadString(stream);
					break;
				case 50:
					instance.source_name = ProtocolParser.ReadString(stream);
					break;
				case 66:
					if(instance.aabb == null)
						instance.aabb = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
					else
						BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.aabb);
					break;
				case 81:
					instance.unique_id = br.ReadUInt64();
					break;
				case 90:
					instance.cad_model_id = ProtocolParser.ReadString(stream);
					break;
				case 106:
					instance.display_name = ProtocolParser.ReadString(stream);
					break;
				case 114:
					if(instance.stats == null)
						instance.stats = SceneStats.DeserializeLengthDelimited(stream);
					else
						SceneStats.DeserializeLengthDelimited(stream, instance.stats);
					break;
				case 120:
					instance.invisible = ProtocolParser.ReadBool(stream);
					break;
				}
			}
			// A field whose value runs past limit leaves Position beyond it, and that case is
			// rejected here.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Deserializes 'VimedTreeNode', reads the supplied number of bytes from the stream.
		/// </summary>
		public static VimedTreeNode DeserializeLength(Stream stream, int length, VimedTreeNode instance)
		{
			BinaryReader br = new BinaryReader(stream);
			if(instance.childs == null)
				instance.childs = new List<VimedTreeNode>();
			// Same loop as the length-delimited reader, but the caller supplies the byte count and
			// no prefix is read.
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1) throw new EndOfStreamException();
				switch(keyByte)
				{
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
					case 0:
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					case 16:
						if(key.WireType != Wire.Varint)
							break;
						instance.ifcGuidAttrib = (int)ProtocolParser.ReadUInt64(stream);
						break;
					case 17:
						if(key.WireType != Wire.Varint)
							break;
						instance.ifcGuidFormat = (int)ProtocolParser.ReadUInt64(stream);
						break;
					}
					break;
				case 8:
					instance.index = (int)ProtocolParser.ReadUInt64(stream);
					break;
				case 18:
					if(instance.transform == null)
						instance.transform = Transform_d.DeserializeLengthDelimited(stream);
					else
						Transform_d.DeserializeLengthDelimited(stream, instance.transform);
					break;
				case 26:
					instance.childs.Add(VimedTreeNode.DeserializeLengthDelimited(stream));
					break;
				case 34:
					instance.vimed_id = ProtocolParser.ReadString(stream);
					break;
				case 42:
					instance.source_id = ProtocolParser.ReadString(stream);
					break;
				case 50:
					instance.source_name = ProtocolParser.ReadString(stream);
					break;
				case 66:
					if(instance.aabb == null)
						instance.aabb = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
					else
						BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.aabb);
					break;
				case 81:
					instance.unique_id = br.ReadUInt64();
					break;
				case 90:
					instance.cad_model_id = ProtocolParser.ReadString(stream);
					break;
				case 106:
					instance.display_name = ProtocolParser.ReadString(stream);
					break;
				case 114:
					if(instance.stats == null)
						instance.stats = SceneStats.DeserializeLengthDelimited(stream);
					else
						SceneStats.DeserializeLengthDelimited(stream, instance.stats);
					break;
				case 120:
					instance.invisible = ProtocolParser.ReadBool(stream);
					break;
				}
			}
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		/// <summary>
		/// Writes fields in field-number order. index, unique_id, invisible, ifcGuidAttrib and
		/// ifcGuidFormat are written even when zero or false. Strings and nested messages are
		/// written only when non-null, and an empty string is still written with length 0.
		/// </summary>
		public static void Serialize(Stream stream, VimedTreeNode instance)
		{
			BinaryWriter bw = new BinaryWriter(stream);
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.index);
			if(instance.transform != null)
			{
				stream.WriteByte(18);
				// The nested message is built in a scratch stream so its byte length is known for
				// the prefix. GetBuffer can return a buffer longer than the data, so only Length
				// bytes are copied.
				using (var ms = new MemoryStream())
				{
					Transform_d.Serialize(ms, instance.transform);
					uint transformSize = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, transformSize);
					stream.Write(ms.GetBuffer(), 0, (int)transformSize);
				}
			}
			if(instance.childs != null)
				foreach(var child in instance.childs)
				{
					stream.WriteByte(26);
					using (var ms = new MemoryStream())
					{
						// Recurses through the whole subtree, so each level of depth adds one
						// scratch stream alive at a time.
						Serialize(ms, child);
						uint childSize = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, childSize);
						stream.Write(ms.GetBuffer(), 0, (int)childSize);
					}
				}
			if(instance.vimed_id != null)
			{
				stream.WriteByte(34);
				// Written as UTF-8 bytes through WriteBytes, the counterpart of ReadString on the
				// read side.
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.vimed_id));
			}
			if(instance.source_id != null)
			{
				stream.WriteByte(42);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.source_id));
			}
			if(instance.source_name != null)
			{
				stream.WriteByte(50);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.source_name));
			}

			if(instance.aabb != null)
			{
				stream.WriteByte(66);
				using (var ms = new MemoryStream())
				{
					BoundingBoxXYZ.Serialize(ms, instance.aabb);
					uint aabbSize = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, aabbSize);
					stream.Write(ms.GetBuffer(), 0, (int)aabbSize);
				}
			}
			// Key 81 followed by exactly eight bytes, matching br.ReadUInt64 in the readers.
			stream.WriteByte(81);
			bw.Write(instance.unique_id);
			if(instance.cad_model_id != null)
			{
				stream.WriteByte(90);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.cad_model_id));
			}
			if(instance.display_name != null)
			{
				stream.WriteByte(106);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.display_name));
			}
			if(instance.stats != null)
			{
				stream.WriteByte(114);
				using (var ms = new MemoryStream())
				{
					SceneStats.Serialize(ms, instance.stats);
					uint statsSize = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, statsSize);
					stream.Write(ms.GetBuffer(), 0, (int)statsSize);
				}
			}
			stream.WriteByte(120);
			ProtocolParser.WriteBool(stream, instance.invisible);
			// Two-byte varint key for field 16: 16 << 3 = 128, which encodes as 0x80 0x01.
			stream.Write(new byte[] {128, 1}, 0, 2);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.ifcGuidAttrib);
			// Field 17: 17 << 3 = 136, which encodes as 136, 1.
			stream.Write(new byte[] {136, 1}, 0, 2);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.ifcGuidFormat);
		}

		/// <summary>
		/// ToArray returns exactly the written bytes, not the larger internal buffer.
		/// </summary>
		public static byte[] SerializeToBytes(VimedTreeNode instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Uses source_id when source_name is null or empty, and keeps only the file-name part. For
		/// example, models/site/a.nwd gives a.nwd. If both are null the result is null.
		/// </summary>
		public string SceneName => Path.GetFileName(string.IsNullOrEmpty(source_name) ? source_id : source_name);
		public string DisplayName => string.IsNullOrEmpty(display_name) ? SceneName : display_name;

		/// <summary>
		/// Visits every node depth-first, parent before children. The wrapper always returns true,
		/// so the walk never stops early.
		/// </summary>
		public void traverseChilds(Action<VimedTreeNode> action, int max_depth = 99999)
		{
			traverseChilds((node) => { action(node); return true; }, max_depth);
		}
		/// <summary>
		/// Pre-order walk: action runs on this node before its children, and a false result stops
		/// the whole walk, returning false through every ancestor call. Nodes at max_depth are
		/// visited but their children are not, so max_depth 0 visits only this node and 1 adds its
		/// direct children. depth is the depth of this node and is normally left at 0.
		/// </summary>
		public bool traverseChilds(Func<VimedTreeNode, bool> action, int max_depth = 99999, int depth = 0, Func<VimedTreeNode, string> getLogNodeText = null)
		{
			// When getLogNodeText is given, one stopwatch scope covers this node and its whole
			// subtree. A null using target is allowed in C# and does nothing.
			using ((getLogNodeText == null) ? null : Utils.LogStopwatch.New(getLogNodeText(this), null))
			{
				if (!action(this))
					return false;

				if (depth >= max_depth)
					return true;

				if (childs != null)
					foreach (var child in childs)
					{
						if (!child.traverseChilds(action, max_depth, depth + 1, getLogNodeText))
							return false;
					}
			}
			return true;
		}

		/// <summary>
		/// Same walk, but it also passes each node's depth to action, with this node at depth 0 by
		/// default.
		/// </summary>
		public bool traverseChilds(Func<VimedTreeNode, int, bool> action, int max_depth = 99999, int depth = 0)
		{
			if (!action(this, depth))
				return false;

			if (depth >= max_depth)
				return true;

			if (childs != null)
				foreach (var child in childs)
					if (!child.traverseChilds(action, max_depth, depth + 1))
						return false;

			return true;
		}

		/// <summary>
		/// Each node's action result becomes the parent value handed to every one of its children.
		/// All siblings therefore receive the value returned for their common parent.
		/// </summary>
		internal bool traverseChilds(Func<VimedTreeNode, object, object> action, object parent, int max_depth = 99999, int depth = 0)
		{
			parent = action(this, parent);

			if (depth >= max_depth)
				return true;

			if (childs != null)
				foreach (var child in childs)
					if (!child.traverseChilds(action, parent, max_depth, depth + 1))
						return false;

			return true;
		}

		[Hidden] public Transform_d worldTransform { get; set; }
		/// <summary>
		/// Computed once when the type initializes, as the ToString of HashV4.Long applied to a
		/// fixed name.
		/// </summary>
		[Hidden] public static readonly string NavisRootNodeId = HashV4.Long("NavisRootNode").ToString();

		public ulong EvvirelId { get; set; }
		public string ExternalUuid { get; set; }

		/// <summary>
		/// Throws on both get and set unless a derived class overrides it.
		/// </summary>
		[Hidden] public virtual string UserName { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
	}

	/// <summary>
	/// Describes an axis frame with up, forward and north vectors and a handedness flag. The three
	/// vectors are public fields rather than properties so the readers can pass them by ref to
	/// Vector3Serializer.
	/// </summary>
	public class CoordinateSystem
	{
		// Properties start
		public Vector3 up;

		public Vector3 forward;

		public bool right_handled { get; set; }

		public Vector3 north;
		// Properties end

		/// <summary>
		/// Deserialize 'CoordinateSystem'
		/// </summary>
		public static CoordinateSystem Deserialize(Stream stream)
		{
			var param = new CoordinateSystem();
			Deserialize(stream, param);
			return param;
		}

		/// <summary>
		/// Deserializes 'CoordinateSystem', then reads an unsigned variant length value before the actual data.
		/// </summary>
		public static CoordinateSystem DeserializeLengthDelimited(Stream stream)
		{
			var param = new CoordinateSystem();
			DeserializeLengthDelimited(stream, param);
			return param;
		}

		/// <summary>
		/// Deserializes 'CoordinateSystem', reads the supplied number of bytes from the stream.
		/// </summary>
		public static CoordinateSystem DeserializeLength(Stream stream, int length)
		{
			var param = new CoordinateSystem();
			DeserializeLength(stream, length, param);
			return param;
		}

		public static CoordinateSystem Deserialize(byte[] buffer)
		{
			var instance = new CoordinateSystem();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static CoordinateSystem Deserialize(byte[] buffer, CoordinateSystem instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Same whole-stream loop as the node reader. Keys 10, 18 and 34 are the length-delimited
		/// up, forward and north vectors (fields 1, 2 and 4), and 24 is the varint bool in field 3.
		/// </summary>
		public static CoordinateSystem Deserialize(Stream stream, CoordinateSystem instance)
		{
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch(keyByte)
				{
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
					case 0:
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					}
					break;
				case 10:
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up);
					break;
				case 18:
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward);
					break;
				case 24:
					instance.right_handled = ProtocolParser.ReadBool(stream);
					break;
				case 34:
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.north);
					break;
				}
			}

			return instance;
		}

		/// <summary>
		/// Reads an unsigned variant length value before the actual data, then deserializes into the passed instance.
		/// </summary>
		public static CoordinateSystem DeserializeLengthDelimited(Stream stream, CoordinateSystem instance)
		{
			// Absolute end offset, computed the same way as in the node reader.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1) throw new EndOfStreamException();
				switch(keyByte)
				{
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
					case 0:
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					}
					break;
				case 10:
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up);
					break;
				case 18:
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward);
					break;
				case 24:
					instance.right_handled = ProtocolParser.ReadBool(stream);
					break;
				case 34:
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.north);
					break;
				}
			}
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Deserializes 'CoordinateSystem', reads the supplied number of bytes from the stream.
		/// </summary>
		public static CoordinateSystem DeserializeLength(Stream stream, int length, CoordinateSystem instance)
		{
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1) throw new EndOfStreamException();
				switch(keyByte)
				{
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
					case 0:
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					}
					break;
				case 10:
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up);
					break;
				case 18:
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward);
					break;
				case 24:
					instance.right_handled = ProtocolParser.ReadBool(stream);
					break;
				case 34:
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.north);
					break;
				}
			}
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		/// <summary>
		/// Always writes all four fields, including vectors still at their default value. Each
		/// vector is length-prefixed after being serialized to a scratch stream.
		/// </summary>
		public static void Serialize(Stream stream, CoordinateSystem instance)
		{
			stream.WriteByte(10);
			using (var ms = new MemoryStream())
			{
				Vector3Serializer.Serialize(ms, instance.up);
				uint upSize = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, upSize);
				stream.Write(ms.GetBuffer(), 0, (int)upSize);
			}
			stream.WriteByte(18);
			using (var ms = new MemoryStream())
			{
				Vector3Serializer.Serialize(ms, instance.forward);
				uint forwardSize = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, forwardSize);
				stream.Write(ms.GetBuffer(), 0, (int)forwardSize);
			}
			stream.WriteByte(24);
			ProtocolParser.WriteBool(stream, instance.right_handled);
			stream.WriteByte(34);
			using (var ms = new MemoryStream())
			{
				Vector3Serializer.Serialize(ms, instance.north);
				uint northSize = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, northSize);
				stream.Write(ms.GetBuffer(), 0, (int)northSize);
			}
		}

		public static byte[] SerializeToBytes(CoordinateSystem instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Basis used when no coordinate system is given. BuildTransform returns this shared
		/// instance itself, so a change made through that result alters the default for every
		/// caller.
		/// </summary>
		public static readonly Transform_d navisDefault = new Transform_d { 
			BasisX = new Vector3d(-1, 0, 0), 
			BasisY = new Vector3d(0, 0, 1), 
			BasisZ = new Vector3d(0, -1, 0), 
		};

		public static bool IsNavisDefault(Transform_d tr)
		{
			// The 1e-09 tolerance passed to transformsEqual absorbs rounding in computed bases.
			return Transform_d.transformsEqual(tr, CoordinateSystem.navisDefault, 1e-09);
		}

		/// <summary>
		/// Tolerance for treating a component's magnitude as exactly 1.
		/// </summary>
		const float AxisValueEps = 0.00001f;

		/// <summary>
		/// Returns the component with the largest magnitude and its index (0 is x, 1 is y, 2 is z),
		/// keeping its sign. The comparisons are strict, so ties go to the later axis: (0.6, 0.6,
		/// 0.5) yields (0.6, 1) and (0.5, 0.5, 0.5) yields (0.5, 2).
		/// </summary>
		static (float axisValue, int axisIndex) GetMainAxisValue(Vector3 forward)
		{
			if (Math.Abs(forward.x) > Math.Abs(forward.y))
			{
				if (Math.Abs(forward.x) > Math.Abs(forward.z))
					return (forward.x, 0);
				else
					return (forward.z, 2);
			}
			else
			{
				if (Math.Abs(forward.y) > Math.Abs(forward.z))
					return (forward.y, 1);
				else
					return (forward.z, 2);
			}
		}
		/// <summary>
		/// True when the magnitude is within AxisValueEps of 1. For example, -0.999995 passes and
		/// 0.9999 does not.
		/// </summary>
		static bool IsAxisValue(float maxAsis)
		{
			return Math.Abs(Math.Abs(maxAsis) - 1.0f) < AxisValueEps;
		}
		/// <summary>
		/// Applies the same test to the vector's largest component. It only looks at that one
		/// component.
		/// </summary>
		public static bool IsAxisVector(Vector3 forward)
		{
			var val = GetMainAxisValue(forward);

			return Math.Abs(Math.Abs(val.axisValue) - 1.0f) < AxisValueEps;
		}

		/// <summary>
		/// When the largest component is ±1 within tolerance, zeroes the other two and leaves that
		/// component unchanged. For example, (0.000003, 1.0, -0.000002) becomes (0, 1, 0).
		/// Otherwise v is left as it is.
		/// </summary>
		static void NormalizeAxisVector(ref Vector3 v)
		{
			var (axisValue, axisIndex) = GetMainAxisValue(v);
			if (IsAxisValue(axisValue))
			{
				if (axisIndex == 0)
					v.z = v.y = 0;
				else
				if (axisIndex == 1)
					v.z = v.x = 0;
				else
				if (axisIndex == 2)
					v.y = v.x = 0;
			}
		}

		/// <summary>
		/// Produces an axis-aligned forward vector. It returns true only when the stored forward
		/// was not already axis-aligned and had to be replaced, which tells BuildTransform to
		/// compute a rotation. An axis-aligned forward only has its small components zeroed.
		/// </summary>
		bool GetForward(out Vector3d newForward)
		{
			var val = GetMainAxisValue(forward);

			if (IsAxisValue(val.axisValue))
			{
				var v = forward;
				NormalizeAxisVector(ref v);
				newForward = new Vector3d(v.x, v.y, v.z);
				return false;
			}

			newForward = forward.ToVector3d();

			amazon.lib.Log.Write($"CoordinateSystem:");
			amazon.lib.Log.Write($"  forward vector has free rotation");

			// A non-zero, axis-aligned north replaces forward unchanged, without zeroing its small
			// components.
			if (north.LengthSquared() != 0)
			{
				if (IsAxisVector(north))
				{
					amazon.lib.Log.Write($"  set forward from north ({north})");
					newForward = north.ToVector3d();
					return true;
				}
				else
					amazon.lib.Log.Write($"  north vector has free rotation");
			}
			else
				amazon.lib.Log.Write($"  no north vector");


			// Otherwise snaps to the sign of the largest component, so (0.3, -0.9, 0.1) becomes
			// (0, -1, 0). Components are checked in x, y, z order against the chosen value, so
			// when two components are equal the earlier axis wins.
			if (forward.x == val.axisValue)
			{
				newForward.x = Math.Sign(val.axisValue);
				newForward.y = 0;
				newForward.z = 0;
			}
			else
			if (forward.y == val.axisValue)
			{
				newForward.x = 0;
				newForward.y = Math.Sign(val.axisValue);
				newForward.z = 0;
			}
			else
			if (forward.z == val.axisValue)
			{
				newForward.x = 0;
				newForward.y = 0;
				newForward.z = Math.Sign(val.axisValue);
			}

			amazon.lib.Log.Write($"  set forward to: {newForward}");

			return true;
		}

		/// <summary>
		/// Builds the basis as follows: BasisZ is the negated snapped forward, BasisY is up taken
		/// as is, and BasisX is BasisZ.Cross(BasisY), negated for a left-handed frame. A null cs
		/// gives navisDefault, or null when nullForDefault is set. In that case right_handled stays
		/// true and rot stays null.
		/// </summary>
		public static Transform_d BuildTransform(CoordinateSystem cs, out Matrix4 rot, out bool right_handled, bool nullForDefault = false)
		{
			right_handled = true;			rot = null;

			if (cs == null)
				return (nullForDefault ? null : navisDefault);

			right_handled = cs.right_handled;

			// rot is set only when forward had to be snapped, and it rotates the original forward
			// onto the snapped one.
			if (cs.GetForward(out Vector3d newForward))
				rot = Matrix4.BuildRotation(cs.forward.ToVector3d(), newForward);

			var transform = new Transform_d()
			{
				BasisZ = new Vector3d(
					-newForward.x, 
					-newForward.y, 
					-newForward.z
				),
				BasisY = new Vector3d(
					cs.up.x, 
					cs.up.y, 
					cs.up.z
				),
			};
			transform.BasisX = transform.BasisZ.Cross(transform.BasisY);
			if ( ! cs.right_handled)
				transform.BasisX = -transform.BasisX;

			// With forward (0, 1, 0) and up (0, 0, 1), BasisZ is (0, -1, 0) and BasisY is (0, 0,
			// 1), the same two axes as navisDefault. If BasisX also matches and nullForDefault is
			// set, null is returned.
			bool isDefault = IsNavisDefault(transform);

			if (nullForDefault && isDefault)
				return null;

			return transform;
		}
		/// <summary>
		/// Convenience overload that discards the rotation.
		/// </summary>
		public static Transform_d BuildTransform(CoordinateSystem cs, out bool right_handled, bool nullForDefault = false)
		{
			return BuildTransform(cs, out var rot, out right_handled, nullForDefault);
		}
		/// <summary>
		/// Convenience overload that discards both the rotation and the handedness.
		/// </summary>
		public static Transform_d BuildTransform(CoordinateSystem cs, bool nullForDefault = false)
		{
			return BuildTransform(cs, out var rot, out var right_handled, nullForDefault);
		}
	}
}
