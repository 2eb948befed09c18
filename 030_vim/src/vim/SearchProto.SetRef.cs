/*
 * Refers to a set by a GUID and a path of strings, and converts the reference to and from protocol
 * buffer bytes. The typed GUID and the string guid are kept in step at the edges. Every reader
 * calls AfterDeserialize after the last field, parsing guid into GUID, and Serialize calls
 * BeforeSerialize first, rewriting guid from GUID. Code that changes guid directly therefore loses
 * the change on the next Serialize unless it calls update_GUID. IsEquals compares the GUIDs and
 * leaves the path comparison to Marker.IsEquals.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SearchProto
	{
		public partial class SetRef
		{
			/// <summary>
			/// Not written to the wire: it is derived from guid after reading and is the source of
			/// guid before writing. Guid.Empty maps to a null guid.
			/// </summary>
			public System.Guid GUID { get; internal set; }

			public void update_guid()
			{ 
				// A non-empty GUID becomes its default 36-character hyphenated form; Guid.Empty
				// becomes null, so field 1 is omitted.
				if(GUID != System.Guid.Empty) guid = GUID.ToString(); else guid = null;
			}

			public void update_GUID()
			{ 
				// Null or empty text gives Guid.Empty without attempting a parse.
				if(String.IsNullOrEmpty(guid)) { GUID = System.Guid.Empty; } else {
					// Text that the Guid constructor rejects also gives Guid.Empty, so a malformed
					// id reads the same as a missing one.
					try { GUID = new System.Guid(guid); }
					catch { GUID = System.Guid.Empty; }
				}
			}

			/// <summary>
			/// Two nulls are equal and a single null is not; otherwise the GUIDs must match before
			/// the paths are compared.
			/// </summary>
			public static bool IsEquals(SetRef r0, SetRef r1)
			{
				if(r0 == null) { if(r1  == null) return true; else return false; } else
				{
					if(r1 == null) return false; else
					{
						if(r0.GUID != r1.GUID) return false;
						else return Marker.IsEquals(r0.path, r1.path);
					}
				}
			}

			/// <summary>
			/// Hook run at the start of Serialize.
			/// </summary>
			public void BeforeSerialize()
			{
				update_guid();
			}

			/// <summary>
			/// Hook run at the end of every reader, once all fields are in.
			/// </summary>
			public void AfterDeserialize()
			{
				update_GUID();
			}

			/// <summary>
			/// Field 1, key byte 10; the wire form of GUID.
			/// </summary>
			public string guid { get; set; }

			/// <summary>
			/// Repeated field 2, key byte 18, one UTF-8 string per element, in order.
			/// </summary>
			public System.Collections.Generic.List<string> path { get; set; }

			public static SetRef Deserialize(Stream stream)
			{
				var instance = new SetRef();
				Deserialize(stream, instance);
				return instance;
			}

			public static SetRef DeserializeLengthDelimited(Stream stream)
			{
				var instance = new SetRef();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static SetRef DeserializeLength(Stream stream, int length)
			{
				var instance = new SetRef();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static SetRef Deserialize(byte[] buffer)
			{
				var instance = new SetRef();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static SetRef Deserialize(byte[] buffer, SetRef instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static SetRef Deserialize(Stream stream, SetRef instance)
			{
				// The path list is created before reading; a reused instance appends new segments
				// after the old ones.
				if (instance.path == null)
					instance.path = new List<string>();
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;

					if (ReadField(stream, keyByte, instance))
						continue;

					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
					}
				}
				// Runs after the loop, so GUID reflects the final guid when the field appeared
				// more than once.
				instance.AfterDeserialize();
				return instance;
			}

			public static SetRef DeserializeLengthDelimited(Stream stream, SetRef instance)
			{
				if (instance.path == null)
					instance.path = new List<string>();
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					if (ReadField(stream, keyByte, instance))
						continue;

					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
					}
				}
				if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

				instance.AfterDeserialize();
				return instance;
			}

			public static SetRef DeserializeLength(Stream stream, int length, SetRef instance)
			{
				if (instance.path == null)
					instance.path = new List<string>();
				long limit = stream.Position + length;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					if (ReadField(stream, keyByte, instance))
						continue;

					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
					}
				}
				if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

				instance.AfterDeserialize();
				return instance;
			}

			static bool ReadField(Stream stream, int keyByte, SetRef instance)
			{
				switch (keyByte)
				{
					case 10:
						instance.guid = ProtocolParser.ReadString(stream);
						return true;
					case 18:
						// Appended, since each occurrence of key 18 is one path segment.
						instance.path.Add(ProtocolParser.ReadString(stream));
						return true;
				}
				return false;
			}

			public static void Serialize(Stream stream, SetRef instance)
			{
				// Must come before the null check on guid, which it may change.
				instance.BeforeSerialize();
				if (instance.guid != null)
				{
					stream.WriteByte((byte)10);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.guid));
				}
				if (instance.path != null)
				{
					foreach (var item in instance.path)
					{
						stream.WriteByte((byte)18);
						ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(item));
					}
				}
			}

			/// <summary>
			/// Bytes without an outer prefix; calling it also updates the instance's guid through
			/// BeforeSerialize.
			/// </summary>
			public static byte[] SerializeToBytes(SetRef instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}

		}
	}
}
