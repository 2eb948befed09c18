/*
 * Reads and writes four message types in the protocol buffer wire format: SceneInfo,
 * ObjectDescripData, ObjectDescripDef and SurfaceColliderDef. Each type has the same set of
 * Deserialize overloads, and they all funnel into one of three loops. One loop reads to the end of
 * the stream, one reads a varint length prefix first, and one is given the length by the caller.
 * Each loop matches whole key bytes for known fields and passes any other key to ProtocolParser to
 * be skipped. Serialize writes nested messages into a temporary MemoryStream first, so their byte
 * length can be written before their bytes. ObjectDescripData also gets key/value helpers over its
 * descriptions list and conversions to and from a Dictionary.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// Wire message whose only field is center, stored as field 1 with length-delimited wire type.
	/// </summary>
	public class SceneInfo
	{
		/// <summary>
		/// Public field rather than a property, because the deserializers pass it by ref so Vector3
		/// can fill it in place.
		/// </summary>
		public Vector3 center;

		#region  Instance methods
		
		/// <summary>
		/// Creates a new instance and consumes the whole stream, so the stream must hold this
		/// message and nothing after it.
		/// </summary>
		public static SceneInfo Deserialize(Stream stream)
		{
            SceneInfo instance = new SceneInfo();
            Deserialize(stream, instance);
            return instance;
        }

		/// <summary>
		/// Reads a varint length prefix and then exactly that many bytes, so further data may
		/// follow in the stream.
		/// </summary>
		public static SceneInfo DeserializeLengthDelimited(Stream stream)
		{
			SceneInfo instance = new SceneInfo();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Like the length-delimited form, but the caller supplies the byte count instead of
		/// reading a prefix.
		/// </summary>
		public static SceneInfo DeserializeLength(Stream stream, int length)
		{
			SceneInfo instance = new SceneInfo();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Wraps the buffer in a MemoryStream and treats the entire buffer as one message.
		/// </summary>
		public static SceneInfo Deserialize(byte[] buffer)
		{
			SceneInfo instance = new SceneInfo();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads into an existing instance, so fields not present in the buffer keep their current
		/// values.
		/// </summary>
		public static SceneInfo Deserialize(byte[] buffer, SceneInfo instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Top-level loop with no length bound: a clean end of stream (ReadByte returning -1) at a
		/// key boundary ends the message.
		/// </summary>
		public static SceneInfo Deserialize(Stream stream, SceneInfo instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					// 10 is the one-byte key (field 1 << 3) | wire type 2 = 8 | 2 = 10, which
					// means field 1 holding a length-delimited value.
					case 10:
					{Vector3.DeserializeLengthDelimited(stream, ref instance.center); 
						continue;
					}
				}

				
				// Any other byte is the first byte of a varint key, so ReadKey may read more bytes
				// to decode the full field number and wire type.
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				// Field number 0 is not allowed in the wire format, so here it is treated as
				// corrupt data instead of being skipped.
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				// Unknown fields are discarded by skipping their payload according to the wire
				// type, which lets newer writers add fields.
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static SceneInfo DeserializeLengthDelimited(Stream stream, SceneInfo instance)

		{
			// The prefix is read as a varint, and stored in a long so that adding the current
			// position cannot overflow int.
			long length = ProtocolParser.ReadUInt32(stream);
			// Turns the relative length into an absolute end offset; this requires a stream whose
			// Position can be read. Example: prefix 5 read at position 12 gives an end of 17.
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				// Inside a bounded message, running out of bytes before the end offset is an
				// error, unlike in the unbounded loop.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 10:
					{Vector3.DeserializeLengthDelimited(stream, ref instance.center); 
						continue;
					}
				}

				
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}

			// A nested read or a skipped field can move past the end offset. With end 17, a final
			// field that leaves Position at 19 makes this throw.
			if (stream.Position != length)
				throw new System.InvalidOperationException("Read past max limit");

			return instance;
		}
				
		public static SceneInfo DeserializeLength(Stream stream, int length, SceneInfo instance)
		{
			// The end offset is computed from the position at entry; the caller must already have
			// consumed any length prefix.
			long endPosition = stream.Position + length;
			while (stream.Position < endPosition)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 10:
					{Vector3.DeserializeLengthDelimited(stream, ref instance.center); 
						continue;
					}
				}

				
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}

			if (stream.Position != endPosition)
				throw new System.InvalidOperationException("Read past max limit");

			return instance;
		}

		/// <summary>
		/// Always writes center, with no null or default check, so the output is never empty.
		/// </summary>
		public static void Serialize(Stream stream, SceneInfo instance)
		{
			stream.WriteByte(10);
			// The nested message goes into a scratch buffer first, because its length prefix has
			// to come before its bytes.
			using (var ms = new MemoryStream())
			{
				Vector3.Serialize(ms, instance.center);
				
				// Example: a nested body of 15 bytes writes the varint 15 (a single byte) and then
				// those 15 bytes.
				uint pbcblobtempcenter = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, pbcblobtempcenter);
				// GetBuffer returns the internal array, which can be larger than the data, so the
				// count is limited to the measured length.
				stream.Write(ms.GetBuffer(), 0, (int)pbcblobtempcenter);
			}
		}

		/// <summary>
		/// Returns a standalone array sized exactly to the serialized bytes, suitable for
		/// Deserialize(byte[]).
		/// </summary>
		public static byte[] SerializeToBytes(SceneInfo instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		#endregion		
		#region  Nested Types
		#endregion
	}
}
namespace vim
{
    public partial class ObjectDescripData
    {
        /// <summary>
        /// Inserts or updates a description if the value is not null. 
        /// If value is null, removes the description via the key
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void SetDesc (string key, string value)
        {
            if (value != null)
            {
                // Creates the list only when something is stored, so an instance with no
                // descriptions can keep a null list.
                if (this.descriptions == null) this.descriptions = new List<EntryStringString>();
                // Only the first entry with a matching key is updated; if the list already holds
                // duplicates (for example, after deserializing), the later ones are left
                // unchanged.
                var entry = this.descriptions.Find(item => item.key == key) as EntryStringString;
                if (entry != null) entry.value = value;
                else this.descriptions.Add(new EntryStringString { key = key, value = value });
            }
            else
            {
                if (this.descriptions != null)
                {
                    // Removes just the first match. With two "a" entries, one call leaves the
                    // second one in place.
                    var index = this.descriptions.FindIndex(item => item.key == key);
                    if (index >= 0) this.descriptions.RemoveAt(index);
                }
            }
        }
        /// <summary>
        /// Returns the value for the given key.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetDesc (string key)
        {
            // Returns null for a missing list, a null or empty key, or no match, so callers cannot
            // tell an absent key from a stored null value.
            if (this.descriptions == null || string.IsNullOrEmpty(key))
                return null;

            // Linear search through the list; the first entry with a matching key wins.
            var entry = this.descriptions.Find(item => item.key == key);
            return entry?.value;
        }
        /// <summary>
        /// Converts the ObjectDescripData to a dictionary of string key value pairs
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Dictionary<string, string> ToDictionary (ObjectDescripData data)
        {
            Dictionary<string, string> map = null;
            // Null input, or input with a null list, gives null rather than an empty dictionary;
            // an empty list gives an empty dictionary.
            if (data?.descriptions != null)
            {
                map = new Dictionary<string, string>();
                // The indexer overwrites, so with duplicate keys the last entry in list order
                // wins, which is the reverse of GetDesc.
                foreach (var d in data.descriptions)
                    map[d.key] = d.value;
            }
            return map;
        }
        /// <summary>
        /// Converts the dictionary of strings to an ObjectDescripData
        /// </summary>
        /// <param name="map"></param>
        /// <returns></returns>
        public static ObjectDescripData FromDictionary (Dictionary<string, string> map)
        {
            ObjectDescripData data = null;
            // A null map gives a null result. An empty map gives an instance with an empty,
            // non-null list and a null sceneInfo.
            if (map != null)
            {
                data = new ObjectDescripData();
                data.descriptions = new List<EntryStringString>();
                // Entries are added in the dictionary's enumeration order; since dictionary keys
                // are unique, the list starts out with no duplicate keys.
                foreach (var kvp in map)
                {
                    data.descriptions.Add(new EntryStringString
                    {
                        key = kvp.Key,
                        value = kvp.Value
                    });
                }
            }
            return data;
        }
    }
}
namespace vim
{
	public partial class ObjectDescripData
	{
		/// <summary>
		/// Starts as null; each deserializer replaces a null list with an empty one before reading.
		/// </summary>
		public List<vim.EntryStringString> descriptions { get; set; } = null;
		/// <summary>
		/// Stays null unless field 2 is present in the data or it is assigned directly.
		/// </summary>
		public vim.SceneInfo sceneInfo { get; set; } = null;

		#region  Instance methods
		
		/// <summary>
		/// Creates a new instance and reads to the end of the stream; the list is always non-null
		/// afterwards, even for empty input.
		/// </summary>
		public static ObjectDescripData Deserialize(Stream stream)
		{
            ObjectDescripData instance = new ObjectDescripData();
            Deserialize(stream, instance);
            return instance;
        }

		public static ObjectDescripData DeserializeLengthDelimited(Stream stream)
		{
			ObjectDescripData instance = new ObjectDescripData();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ObjectDescripData DeserializeLength(Stream stream, int length)
		{
			ObjectDescripData instance = new ObjectDescripData();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ObjectDescripData Deserialize(byte[] buffer)
		{
			ObjectDescripData instance = new ObjectDescripData();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ObjectDescripData Deserialize(byte[] buffer, ObjectDescripData instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Used by both the Stream and byte[] overloads; on an existing instance, new entries are
		/// appended and not replaced.
		/// </summary>
		public static ObjectDescripData Deserialize(Stream stream, ObjectDescripData instance)
		{
			// The list must exist before the loop, because each field 1 occurrence adds to it.
			if (instance.descriptions == null)
				instance.descriptions = new List<vim.EntryStringString>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					case 10:
						// Field 1 repeats: each occurrence of key 10 carries one length-prefixed
						// EntryStringString and adds one list item.
						instance.descriptions.Add(EntryStringString.DeserializeLengthDelimited(stream));
						continue;
					// 18 is (field 2 << 3) | wire type 2 = 16 | 2, the key for the
					// length-delimited sceneInfo.
					case 18:

						// The first occurrence creates the object. Later occurrences are read into
						// the existing one, so their fields merge into it instead of replacing it.
						if (instance.sceneInfo == null)
							instance.sceneInfo = vim.SceneInfo.DeserializeLengthDelimited(stream);
						else
							vim.SceneInfo.DeserializeLengthDelimited(stream, instance.sceneInfo);

						continue;
				}

				
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static ObjectDescripData DeserializeLengthDelimited(Stream stream, ObjectDescripData instance)
		{
			if (instance.descriptions == null)
				instance.descriptions = new List<vim.EntryStringString>();
			// Same steps as the unbounded loop, except that reading stops at the prefixed end
			// offset and a mismatch there throws.
			long length = ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.descriptions.Add(EntryStringString.DeserializeLengthDelimited(stream));
						continue;
					case 18:

						if (instance.sceneInfo == null)
							instance.sceneInfo = vim.SceneInfo.DeserializeLengthDelimited(stream);
						else
							vim.SceneInfo.DeserializeLengthDelimited(stream, instance.sceneInfo);

						continue;
				}

				
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}

			if (stream.Position != length)
				throw new System.InvalidOperationException("Read past max limit");

			return instance;
		}
				
		public static ObjectDescripData DeserializeLength(Stream stream, int length, ObjectDescripData instance)
		{
			if (instance.descriptions == null)
				instance.descriptions = new List<vim.EntryStringString>();
			// Uses the caller-supplied byte count; the list is still initialized first so field 1
			// can append to it.
			long endPosition = stream.Position + length;
			while (stream.Position < endPosition)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.descriptions.Add(EntryStringString.DeserializeLengthDelimited(stream));
						continue;
					case 18:

						if (instance.sceneInfo == null)
							instance.sceneInfo = vim.SceneInfo.DeserializeLengthDelimited(stream);
						else
							vim.SceneInfo.DeserializeLengthDelimited(stream, instance.sceneInfo);

						continue;
				}

				
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}

			if (stream.Position != endPosition)
				throw new System.InvalidOperationException("Read past max limit");

			return instance;
		}

		/// <summary>
		/// Writes every description and then sceneInfo. A null list or a null sceneInfo writes no
		/// bytes for that field.
		/// </summary>
		public static void Serialize(Stream stream, ObjectDescripData instance)
		{
			if (instance.descriptions != null)
			{
				foreach (var instanceitem in instance.descriptions)
				{
					// Each entry gets its own key and length prefix, which is how a repeated
					// message field is encoded.
					stream.WriteByte(10);
					using (var ms = new MemoryStream())
					{
						EntryStringString.Serialize(ms, instanceitem);
						uint pbcblobtemp = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, pbcblobtemp);
						// As in SceneInfo, the write is limited to the measured length because
						// GetBuffer can return extra capacity.
						stream.Write(ms.GetBuffer(), 0, (int)pbcblobtemp);
					}
				}
			}
			if (instance.sceneInfo != null)
			{
				// The sceneInfo key byte comes after all description entries, matching the read
				// order; the readers would also accept the fields in any order.
				stream.WriteByte(18);
				using (var ms = new MemoryStream())
				{
					vim.SceneInfo.Serialize(ms, instance.sceneInfo);
					uint pbcblobtempsceneInfo = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, pbcblobtempsceneInfo);
					stream.Write(ms.GetBuffer(), 0, (int)pbcblobtempsceneInfo);
				}
			}
		}

		public static byte[] SerializeToBytes(ObjectDescripData instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		#endregion		
		#region  Nested Types
		#endregion
	}
}
namespace vim
{
	/// <summary>
	/// Wire message holding one optional StorageDef as field 1 with length-delimited wire type.
	/// </summary>
	public class ObjectDescripDef
	{
		/// <summary>
		/// Null means the field is left out when serializing.
		/// </summary>
		public vim.StorageDef storage { get; set; } = null;

		#region  Instance methods
		
		public static ObjectDescripDef Deserialize(Stream stream)
		{
            ObjectDescripDef instance = new ObjectDescripDef();
            Deserialize(stream, instance);
            return instance;
        }

		public static ObjectDescripDef DeserializeLengthDelimited(Stream stream)
		{
			ObjectDescripDef instance = new ObjectDescripDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ObjectDescripDef DeserializeLength(Stream stream, int length)
		{
			ObjectDescripDef instance = new ObjectDescripDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ObjectDescripDef Deserialize(byte[] buffer)
		{
			ObjectDescripDef instance = new ObjectDescripDef();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ObjectDescripDef Deserialize(byte[] buffer, ObjectDescripDef instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads to the end of the stream. A storage key on an instance that already has storage
		/// merges into that object.
		/// </summary>
		public static ObjectDescripDef Deserialize(Stream stream, ObjectDescripDef instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					case 10:

						// Same merge rule as sceneInfo: create the object on the first occurrence,
						// fill the existing one after that.
						if (instance.storage == null)
							instance.storage = vim.StorageDef.DeserializeLengthDelimited(stream);
						else
							vim.StorageDef.DeserializeLengthDelimited(stream, instance.storage);

						continue;
				}

				
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static ObjectDescripDef DeserializeLengthDelimited(Stream stream, ObjectDescripDef instance)
		{
			// Reads a varint length prefix and stops at the end offset; an overrun by the nested
			// StorageDef read throws after the loop.
			long length = ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 10:

						if (instance.storage == null)
							instance.storage = vim.StorageDef.DeserializeLengthDelimited(stream);
						else
							vim.StorageDef.DeserializeLengthDelimited(stream, instance.storage);

						continue;
				}

				
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}

			if (stream.Position != length)
				throw new System.InvalidOperationException("Read past max limit");

			return instance;
		}
				
		/// <summary>
		/// Bounded by a caller-supplied length, with the same overrun check at the end.
		/// </summary>
		public static ObjectDescripDef DeserializeLength(Stream stream, int length, ObjectDescripDef instance)
		{
			long endPosition = stream.Position + length;
			while (stream.Position < endPosition)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 10:

						if (instance.storage == null)
							instance.storage = vim.StorageDef.DeserializeLengthDelimited(stream);
						else
							vim.StorageDef.DeserializeLengthDelimited(stream, instance.storage);

						continue;
				}

				
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}

			if (stream.Position != endPosition)
				throw new System.InvalidOperationException("Read past max limit");

			return instance;
		}

		/// <summary>
		/// Writes nothing at all when storage is null, so that message serializes to zero bytes.
		/// </summary>
		public static void Serialize(Stream stream, ObjectDescripDef instance)
		{
			if (instance.storage != null)
			{
				stream.WriteByte(10);
				using (var ms = new MemoryStream())
				{
					vim.StorageDef.Serialize(ms, instance.storage);
					uint pbcblobtempstorage = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, pbcblobtempstorage);
					stream.Write(ms.GetBuffer(), 0, (int)pbcblobtempstorage);
				}
			}
		}

		public static byte[] SerializeToBytes(ObjectDescripDef instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		#endregion		
		#region  Nested Types
		#endregion
	}
}
namespace vim
{
	/// <summary>
	/// Wire message with two varint fields: a format code and an index count.
	/// </summary>
	public class SurfaceColliderDef
	{
		/// <summary>
		/// Defaults to the zero member, which is also the value that Serialize leaves out.
		/// </summary>
		public vim.SurfaceColliderDef.Format format { get; set; } = Format.UNCOMPRESSED16;
		/// <summary>
		/// Stored as a signed int but written as an unsigned 64-bit varint.
		/// </summary>
		public int indicesCount { get; set; } = 0;

		#region  Instance methods
		
		public static SurfaceColliderDef Deserialize(Stream stream)
		{
            SurfaceColliderDef instance = new SurfaceColliderDef();
            Deserialize(stream, instance);
            return instance;
        }

		public static SurfaceColliderDef DeserializeLengthDelimited(Stream stream)
		{
			SurfaceColliderDef instance = new SurfaceColliderDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SurfaceColliderDef DeserializeLength(Stream stream, int length)
		{
			SurfaceColliderDef instance = new SurfaceColliderDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SurfaceColliderDef Deserialize(byte[] buffer)
		{
			SurfaceColliderDef instance = new SurfaceColliderDef();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SurfaceColliderDef Deserialize(byte[] buffer, SurfaceColliderDef instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads to the end of the stream and returns the instance with both fields set from the
		/// data or left at their defaults.
		/// </summary>
		public static SurfaceColliderDef Deserialize(Stream stream, SurfaceColliderDef instance)
		{
			// Resets format before reading, so a message with no format key still comes back with
			// the default. indicesCount is not reset, so an existing instance keeps its old value
			// when that key is absent.
			instance.format = Format.UNCOMPRESSED16;
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					// 8 is (field 1 << 3) | wire type 0, the key for the varint format field.
					case 8:

					{instance.format = (vim.SurfaceColliderDef.Format) ProtocolParser.ReadUInt64(stream); continue;}



					// 16 is (field 2 << 3) | wire type 0, the key for the varint indicesCount.
					case 16:

					{instance.indicesCount = (int) ProtocolParser.ReadUInt64(stream); continue;}
				}

				
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static SurfaceColliderDef DeserializeLengthDelimited(Stream stream, SurfaceColliderDef instance)
		{
			// Same reset of format as the unbounded reader, done before the length prefix is read.
			instance.format = Format.UNCOMPRESSED16;
			long length = ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 8:

					{instance.format = (vim.SurfaceColliderDef.Format) ProtocolParser.ReadUInt64(stream); continue;}



					case 16:

					{instance.indicesCount = (int) ProtocolParser.ReadUInt64(stream); continue;}
				}

				
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}

			if (stream.Position != length)
				throw new System.InvalidOperationException("Read past max limit");

			return instance;
		}
				
		public static SurfaceColliderDef DeserializeLength(Stream stream, int length, SurfaceColliderDef instance)
		{
			// Same reset of format, and the same limit to the caller-supplied length.
			instance.format = Format.UNCOMPRESSED16;
			long endPosition = stream.Position + length;
			while (stream.Position < endPosition)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 8:

					{instance.format = (vim.SurfaceColliderDef.Format) ProtocolParser.ReadUInt64(stream); continue;}



					case 16:

					{instance.indicesCount = (int) ProtocolParser.ReadUInt64(stream); continue;}
				}

				
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}

			if (stream.Position != endPosition)
				throw new System.InvalidOperationException("Read past max limit");

			return instance;
		}

		public static void Serialize(Stream stream, SurfaceColliderDef instance)
		{
			// Leaves format out when it is zero; the readers reset format to that value, so a
			// round trip still restores it.
			if(instance.format != 0)
			{
				stream.WriteByte(8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
			}
			// Writes indicesCount every time, including 0, so the output is never empty.
			stream.WriteByte(16);
			// Sign extension on the cast: -1 becomes 0xFFFFFFFFFFFFFFFF, written as a 10-byte
			// varint, and the (int) cast in the readers turns it back into -1.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.indicesCount);
		}

		public static byte[] SerializeToBytes(SurfaceColliderDef instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		#endregion		
		#region  Nested Types

		/// <summary>
		/// Has a single member, so any nonzero value read from the wire matches no named member.
		/// </summary>
		public enum Format
		{
			UNCOMPRESSED16 = 0,
		}

		#endregion
	}
}
