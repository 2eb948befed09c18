/*
 * Binary protocol-buffer encoding and decoding for four plain data structs: grid models with named
 * link ids and proximity settings, a zones model holding a search-set reference, a single 2D
 * sorting rule, and an ordered list of such rules. Every struct has the same three readers over a
 * stream. One reads until the stream ends, one reads a varint length prefix first, and one takes
 * the length from the caller. All three walk key bytes in a loop and dispatch on them. Nested
 * messages are written by serializing into a scratch MemoryStream first, so their length can be
 * written ahead of their bytes. Readers of nested messages call the length-delimited reader of the
 * inner type, and that reader stops exactly at the inner message's end.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using SilentOrbit.ProtocolBuffers;
using sPermanentLinkIdNamed = Evvirel.Clashes.SPermanentLinkIdNamed;
namespace vim
{
	/// <summary>
	/// Message with repeated field 1 (named link ids), fixed 32-bit float field 3 and varint bool
	/// field 4; field number 2 is neither read nor written by name, so it goes through the
	/// unknown-key skip path.
	/// </summary>
	public struct SGridModels
	{
		/// <summary>
		/// Repeated field 1; readers append to this list rather than replacing it, and the writer
		/// skips it entirely when null.
		/// </summary>
		public List<sPermanentLinkIdNamed> linkIdNameds;
		public float ProximityOfGridIntersections { get; set; }
		public bool IsStoreGridIntersectionsInProximity { get; set; }
		/// <summary>
		/// Treats everything up to the end of the stream as one message, so the stream must contain
		/// nothing after it.
		/// </summary>
		public static SGridModels Deserialize(Stream stream)
		{
			var instance = default(SGridModels);
			Deserialize(stream, ref instance);
			return instance;
		}
		/// <summary>
		/// Expects a varint byte count before the message body, as written for nested or
		/// concatenated messages.
		/// </summary>
		public static SGridModels DeserializeLengthDelimited(Stream stream)
		{
			var instance = default(SGridModels);
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}
		/// <summary>
		/// Reads exactly length bytes from the current position; useful when the size is known from
		/// outside the stream.
		/// </summary>
		public static SGridModels DeserializeLength(Stream stream, int length)
		{
			var instance = default(SGridModels);
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		public static SGridModels Deserialize(byte[] buffer)
		{
			var instance = default(SGridModels);
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		/// <summary>
		/// Merges into the caller's instance: scalars seen in the buffer overwrite, list entries
		/// are appended, and the result is both written back through ref and returned as a copy
		/// sharing the same list.
		/// </summary>
		public static SGridModels Deserialize(byte[] buffer, ref SGridModels instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		public static SGridModels Deserialize(Stream stream, ref SGridModels instance)
		{
			// BinaryReader is needed only for the fixed 32-bit float, which it reads as four
			// little-endian bytes, matching how BinaryWriter writes it in Serialize.
			var br = new BinaryReader (stream);
			// The list is created only when absent, so deserializing twice into the same instance
			// accumulates entries from both inputs.
			if(instance.linkIdNameds == null)
				instance.linkIdNameds = new List<sPermanentLinkIdNamed>();
			while(true)
			{
				// In this unbounded reader, end of stream is the normal way to finish; the bounded
				// readers treat it as truncation and throw instead.
				var keyByte = stream.ReadByte();
				if(keyByte == -1)
				{
					break;
				}
				switch(keyByte)
				{
					// Key byte is (field << 3) | wire type: 10 = (1 << 3) | 2, field 1 as a
					// length-delimited nested message.
					case 10:
						instance.linkIdNameds.Add(sPermanentLinkIdNamed.DeserializeLengthDelimited(stream));
						continue;
					// 29 = (3 << 3) | 5, field 3 with wire type 5, four raw bytes holding a float.
					case 29:
						instance.ProximityOfGridIntersections = br.ReadSingle();
						continue;
					// 32 = (4 << 3) | 0, field 4 as a varint boolean.
					case 32:
						instance.IsStoreGridIntersectionsInProximity = ProtocolParser.ReadBool(stream);
						continue;
					default:
						// Any other byte starts a key that may span several varint bytes, so
						// ReadKey continues from this first byte; SkipKey then consumes the
						// payload according to its wire type, letting unknown fields pass without
						// breaking the parse.
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						// Field number 0 is not valid in the protobuf format, so reaching it means
						// the reader is out of step with the data.
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		public static SGridModels DeserializeLengthDelimited(Stream stream, ref SGridModels instance)
		{
			var br = new BinaryReader (stream);
			if(instance.linkIdNameds == null)
				instance.linkIdNameds = new List<sPermanentLinkIdNamed>();
			// The prefix counts bytes after itself, so the stream's Position is added once the
			// prefix has been read: a prefix of 7 read ending at position 100 gives a limit of
			// 107. The stream must support Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				// Stopping exactly at the limit is success; being past it means a field straddled
				// the declared boundary, so the data and prefix disagree.
				if(stream.Position >= limit)
				{
					if(stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				var keyByte = stream.ReadByte();
				// Running out of bytes before the limit means the message was cut short.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						instance.linkIdNameds.Add(sPermanentLinkIdNamed.DeserializeLengthDelimited(stream));
						continue;
					case 29:
						instance.ProximityOfGridIntersections = br.ReadSingle();
						continue;
					case 32:
						instance.IsStoreGridIntersectionsInProximity = ProtocolParser.ReadBool(stream);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		public static SGridModels DeserializeLength(Stream stream, int length, ref SGridModels instance)
		{
			var br = new BinaryReader (stream);
			if(instance.linkIdNameds == null)
				instance.linkIdNameds = new List<sPermanentLinkIdNamed>();
			// Unlike the length-delimited reader, nothing is read before the body; the limit is
			// simply the current position plus the supplied length.
			long limit = stream.Position + length;
			while(true)
			{
				if(stream.Position >= limit)
				{
					if(stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						instance.linkIdNameds.Add(sPermanentLinkIdNamed.DeserializeLengthDelimited(stream));
						continue;
					case 29:
						instance.ProximityOfGridIntersections = br.ReadSingle();
						continue;
					case 32:
						instance.IsStoreGridIntersectionsInProximity = ProtocolParser.ReadBool(stream);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		/// <summary>
		/// Writes list entries first, then always writes fields 3 and 4 even when they hold default
		/// values, so even a default instance yields a non-empty encoding.
		/// </summary>
		public static void Serialize(Stream stream, SGridModels instance)
		{
			var bw = new BinaryWriter (stream);
			if(instance.linkIdNameds != null)
			{
				foreach(var elem in instance.linkIdNameds)
				{
					stream.WriteByte(10);
					// Each element is encoded into a scratch stream first because its byte length
					// must precede it on the wire.
					using(var ms = new MemoryStream())
					{
						sPermanentLinkIdNamed.Serialize(ms, elem);
						// The uint cast assumes the element encodes to less than 4 GiB.
						uint msLen = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, msLen);
						// GetBuffer exposes the whole internal buffer, which can be larger than
						// the data, so only msLen bytes are copied.
						stream.Write(ms.GetBuffer(), 0, (int)msLen);
					}
				}
			}
			// Field 3 is written as four raw little-endian bytes, matching wire type 5 and the
			// ReadSingle in the readers.
			stream.WriteByte(29);
			bw.Write(instance.ProximityOfGridIntersections);
			stream.WriteByte(32);
			ProtocolParser.WriteBool(stream, instance.IsStoreGridIntersectionsInProximity);
		}
		/// <summary>
		/// ToArray copies only the written bytes, giving an exact-length result.
		/// </summary>
		public static byte[] SerializeToBytes(SGridModels instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	/// <summary>
	/// Message with a single field 1 holding a nested search-set reference, which is left null when
	/// absent from the input.
	/// </summary>
	public struct SZonesModel
	{
		public SearchProto.SetRef SearchSetRef { get; set; }
		public static SZonesModel Deserialize(Stream stream)
		{
			var instance = default(SZonesModel);
			Deserialize(stream, ref instance);
			return instance;
		}
		public static SZonesModel DeserializeLengthDelimited(Stream stream)
		{
			var instance = default(SZonesModel);
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}
		public static SZonesModel DeserializeLength(Stream stream, int length)
		{
			var instance = default(SZonesModel);
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		public static SZonesModel Deserialize(byte[] buffer)
		{
			var instance = default(SZonesModel);
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		public static SZonesModel Deserialize(byte[] buffer, ref SZonesModel instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		public static SZonesModel Deserialize(Stream stream, ref SZonesModel instance)
		{
			while(true)
			{
				var keyByte = stream.ReadByte();
				if(keyByte == -1)
				{
					break;
				}
				switch(keyByte)
				{
					case 10:
						// If the reference already exists, the nested reader merges into that
						// object instead of replacing it, so repeated field-1 entries, or a
						// pre-filled instance, combine into one reference.
						if(instance.SearchSetRef == null)
							instance.SearchSetRef = SearchProto.SetRef.DeserializeLengthDelimited(stream);
						else
							SearchProto.SetRef.DeserializeLengthDelimited(stream, instance.SearchSetRef);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		public static SZonesModel DeserializeLengthDelimited(Stream stream, ref SZonesModel instance)
		{
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				if(stream.Position >= limit)
				{
					if(stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						if(instance.SearchSetRef == null)
							instance.SearchSetRef = SearchProto.SetRef.DeserializeLengthDelimited(stream);
						else
							SearchProto.SetRef.DeserializeLengthDelimited(stream, instance.SearchSetRef);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		public static SZonesModel DeserializeLength(Stream stream, int length, ref SZonesModel instance)
		{
			long limit = stream.Position + length;
			while(true)
			{
				if(stream.Position >= limit)
				{
					if(stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						if(instance.SearchSetRef == null)
							instance.SearchSetRef = SearchProto.SetRef.DeserializeLengthDelimited(stream);
						else
							SearchProto.SetRef.DeserializeLengthDelimited(stream, instance.SearchSetRef);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		/// <summary>
		/// Writes nothing when the reference is null, so a default instance encodes to zero bytes
		/// and reads back with the reference still null.
		/// </summary>
		public static void Serialize(Stream stream, SZonesModel instance)
		{
			{
				var instanceSearchSetRef = instance.SearchSetRef;
				if(instanceSearchSetRef != null)
				{
					stream.WriteByte(10);
					using(var ms = new MemoryStream())
					{
						SearchProto.SetRef.Serialize(ms, instanceSearchSetRef);
						uint msLen = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, msLen);
						stream.Write(ms.GetBuffer(), 0, (int)msLen);
					}
				}
			}
		}
		public static byte[] SerializeToBytes(SZonesModel instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	/// <summary>
	/// One sort rule: field 1 is the parameter name as a length-delimited string and field 2 is the
	/// direction as a varint boolean.
	/// </summary>
	public struct SSorting2dRule
	{
		public string parameterName { get; set; }
		public bool ascending { get; set; }
		public static SSorting2dRule Deserialize(Stream stream)
		{
			var instance = default(SSorting2dRule);
			Deserialize(stream, ref instance);
			return instance;
		}
		public static SSorting2dRule DeserializeLengthDelimited(Stream stream)
		{
			var instance = default(SSorting2dRule);
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}
		public static SSorting2dRule DeserializeLength(Stream stream, int length)
		{
			var instance = default(SSorting2dRule);
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		public static SSorting2dRule Deserialize(byte[] buffer)
		{
			var instance = default(SSorting2dRule);
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		public static SSorting2dRule Deserialize(byte[] buffer, ref SSorting2dRule instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		public static SSorting2dRule Deserialize(Stream stream, ref SSorting2dRule instance)
		{
			while(true)
			{
				var keyByte = stream.ReadByte();
				if(keyByte == -1)
				{
					break;
				}
				switch(keyByte)
				{
					case 10:
						// The string is read as a length prefix followed by that many bytes,
						// decoded by ProtocolParser.
						instance.parameterName = ProtocolParser.ReadString(stream);
						continue;
					// 16 = (2 << 3) | 0, field 2 as a varint.
					case 16:
						instance.ascending = ProtocolParser.ReadBool(stream);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		public static SSorting2dRule DeserializeLengthDelimited(Stream stream, ref SSorting2dRule instance)
		{
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				if(stream.Position >= limit)
				{
					if(stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						instance.parameterName = ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.ascending = ProtocolParser.ReadBool(stream);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		public static SSorting2dRule DeserializeLength(Stream stream, int length, ref SSorting2dRule instance)
		{
			long limit = stream.Position + length;
			while(true)
			{
				if(stream.Position >= limit)
				{
					if(stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						instance.parameterName = ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.ascending = ProtocolParser.ReadBool(stream);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		public static void Serialize(Stream stream, SSorting2dRule instance)
		{
			{
				// The name is copied to a local so the null check and the encoding use the same
				// value.
				var instanceparameterName = instance.parameterName;
				if(instanceparameterName != null)
				{
					stream.WriteByte(10);
					// UTF-8 bytes are written with a length prefix by WriteBytes. For example, a
					// five-character ASCII name with ascending true encodes as 10, 5, the five
					// bytes, 16, 1, which is nine bytes in all.
					var bytesInParameterName = Encoding.UTF8.GetBytes(instanceparameterName);
					ProtocolParser.WriteBytes(stream, bytesInParameterName);
				}
			}
			// The direction is always written, even when false, while a null name is omitted
			// entirely.
			stream.WriteByte(16);
			ProtocolParser.WriteBool(stream, instance.ascending);
		}
		public static byte[] SerializeToBytes(SSorting2dRule instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	/// <summary>
	/// Ordered list of sort rules carried as repeated field 1; the order on the wire is the order
	/// in the list.
	/// </summary>
	public struct SSorting2dRules
	{
		public List<SSorting2dRule> rules;
		public static SSorting2dRules Deserialize(Stream stream)
		{
			var instance = default(SSorting2dRules);
			Deserialize(stream, ref instance);
			return instance;
		}
		public static SSorting2dRules DeserializeLengthDelimited(Stream stream)
		{
			var instance = default(SSorting2dRules);
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}
		public static SSorting2dRules DeserializeLength(Stream stream, int length)
		{
			var instance = default(SSorting2dRules);
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		public static SSorting2dRules Deserialize(byte[] buffer)
		{
			var instance = default(SSorting2dRules);
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		public static SSorting2dRules Deserialize(byte[] buffer, ref SSorting2dRules instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		public static SSorting2dRules Deserialize(Stream stream, ref SSorting2dRules instance)
		{
			// As in the other list readers, an existing list is kept, so new rules are appended
			// after any already present.
			if(instance.rules == null)
				instance.rules = new List<SSorting2dRule>();
			while(true)
			{
				var keyByte = stream.ReadByte();
				if(keyByte == -1)
				{
					break;
				}
				switch(keyByte)
				{
					case 10:
						// Each field-1 entry is one rule; its nested reader is bounded by the
						// rule's own length prefix, so unknown keys inside a rule cannot spill
						// into the next one.
						instance.rules.Add(SSorting2dRule.DeserializeLengthDelimited(stream));
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		public static SSorting2dRules DeserializeLengthDelimited(Stream stream, ref SSorting2dRules instance)
		{
			if(instance.rules == null)
				instance.rules = new List<SSorting2dRule>();
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				if(stream.Position >= limit)
				{
					if(stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						instance.rules.Add(SSorting2dRule.DeserializeLengthDelimited(stream));
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		public static SSorting2dRules DeserializeLength(Stream stream, int length, ref SSorting2dRules instance)
		{
			if(instance.rules == null)
				instance.rules = new List<SSorting2dRule>();
			long limit = stream.Position + length;
			while(true)
			{
				if(stream.Position >= limit)
				{
					if(stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						instance.rules.Add(SSorting2dRule.DeserializeLengthDelimited(stream));
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		/// <summary>
		/// Each rule is wrapped as tag 10, length and body: the nine-byte rule from the example
		/// above becomes 10, 9, then those nine bytes, eleven bytes per rule. A null list writes
		/// nothing.
		/// </summary>
		public static void Serialize(Stream stream, SSorting2dRules instance)
		{
			if(instance.rules != null)
			{
				foreach(var elem in instance.rules)
				{
					stream.WriteByte(10);
					using(var ms = new MemoryStream())
					{
						SSorting2dRule.Serialize(ms, elem);
						uint msLen = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, msLen);
						stream.Write(ms.GetBuffer(), 0, (int)msLen);
					}
				}
			}
		}
		/// <summary>
		/// Returns an empty array when the list is null or empty, since Serialize writes no bytes
		/// in that case.
		/// </summary>
		public static byte[] SerializeToBytes(SSorting2dRules instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
