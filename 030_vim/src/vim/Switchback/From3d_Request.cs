/*
 * Holds a request made of an identifier string, lists of selected and isolated entities, an
 * isolate flag, a visual operation and a CommonArgs. It converts the request to and from
 * protocol-buffer bytes. Serialize writes six fields and nests each Entity and the CommonArgs as
 * length-prefixed sub-messages. The deserializers read those fields back, in any order, into a
 * given instance, passing entity bodies to Entity and the CommonArgs body to its own
 * length-delimited reader. VisualOperation is reset to Pass before each read.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using System.Collections.Generic;
namespace vim.Switchback
{
	public class From3d_Request
	{
		public From3d_Request()
		{
		}
		public string Guid { get; set; }
		/// <summary>
		/// CommonArgs is a field, not a property, so the deserializers can pass it by ref and fill
		/// the struct in place, which a property would not allow.
		/// </summary>
		public CommonArgs CommonArgs;
		public List<Entity> Selected { get; set; }
		public List<Entity> Isolated { get; set; }
		public bool IsolateSelected { get; set; }
		public VisualOperation VisualOperation { get; set; }
		public static From3d_Request Deserialize(Stream stream)
		{ From3d_Request instance = new From3d_Request(); Deserialize(stream, instance); return instance; }
		public static From3d_Request DeserializeLengthDelimited(Stream stream)
		{ From3d_Request instance = new From3d_Request(); DeserializeLengthDelimited(stream, instance); return instance; }
		public static From3d_Request DeserializeLength(Stream stream, int length)
		{ From3d_Request instance = new From3d_Request(); DeserializeLength(stream, length, instance); return instance; }
		public static From3d_Request Deserialize(byte[] buffer)
		{ From3d_Request instance = new From3d_Request(); using(MemoryStream ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }
		public static From3d_Request Deserialize(byte[] buffer, From3d_Request instance)
		{ using(var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }
		public static From3d_Request Deserialize(Stream stream, From3d_Request instance)
		{ 
			// Both lists are created only when they are missing and are never cleared, so each key
			// 18 or 26 appends to whatever a reused instance already holds.
			if(instance.Selected == null)
				instance.Selected = new List<Entity>();
			if(instance.Isolated == null)
				instance.Isolated = new List<Entity>();
			// Pass is the value used when field 5 is missing, and it replaces any value left from
			// an earlier read.
			instance.VisualOperation = VisualOperation.Pass;
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
				
					
					// Key 10 is field 1, a string. Keys 18 and 26 are fields 2 and 3, with one
					// Entity per entry. Keys 32 and 40 are varint fields 4 and 5. Key 50 is field
					// 6, a length-prefixed CommonArgs.
					case 10:
						instance.Guid = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.Selected.Add(Entity.DeserializeLengthDelimited(stream));
						continue;
					case 26:
						instance.Isolated.Add(Entity.DeserializeLengthDelimited(stream));
						continue;
					case 32:
						instance.IsolateSelected = ProtocolParser.ReadBool(stream);
						continue;
					case 40:
						instance.VisualOperation = (VisualOperation)ProtocolParser.ReadUInt64(stream);
						continue;
					case 50:
						// Because the field is passed by ref, a repeated field 6 merges into the
						// same struct: cuts accumulate, the camera is updated, and Version is
						// reset to Old before its own value is read.
						vim.Switchback.CommonArgs.DeserializeLengthDelimited(stream, ref instance.CommonArgs);
						continue;
				
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						continue;
				}
			}
			
			return instance;
		}
		public static From3d_Request DeserializeLengthDelimited(Stream stream, From3d_Request instance)
		{ 
		if(instance.Selected == null)
			instance.Selected = new List<Entity>();
		if(instance.Isolated == null)
			instance.Isolated = new List<Entity>();
		instance.VisualOperation = VisualOperation.Pass;
		// Example: a prefix of 3 at position 0 gives a limit of 4. The body 10, 1, 65 then sets
		// Guid to "A" and ends exactly at that limit.
		long limit = ProtocolParser.ReadUInt32(stream);
		limit += stream.Position;
		while(stream.Position < limit)
		{
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();
			switch (keyByte)
			{
			
				
				case 10:
					instance.Guid = ProtocolParser.ReadString(stream);
					continue;
				case 18:
					instance.Selected.Add(Entity.DeserializeLengthDelimited(stream));
					continue;
				case 26:
					instance.Isolated.Add(Entity.DeserializeLengthDelimited(stream));
					continue;
				case 32:
					instance.IsolateSelected = ProtocolParser.ReadBool(stream);
					continue;
				case 40:
					instance.VisualOperation = (VisualOperation)ProtocolParser.ReadUInt64(stream);
					continue;
				case 50:
					vim.Switchback.CommonArgs.DeserializeLengthDelimited(stream, ref instance.CommonArgs);
					continue;
			
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
						case 0:
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					continue;
			}
		}
		// This is checked only after the loop, so an entry that runs past the limit has already
		// been applied when it throws.
		if (stream.Position != limit)
			throw new System.InvalidOperationException("Read past max limit");
		
		return instance;
		}
		public static From3d_Request DeserializeLength(Stream stream, int length, From3d_Request instance)
		{ 
		if(instance.Selected == null)
			instance.Selected = new List<Entity>();
		if(instance.Isolated == null)
			instance.Isolated = new List<Entity>();
		instance.VisualOperation = VisualOperation.Pass;
		// The caller supplies the body length in place of a prefix, and the rest matches
		// DeserializeLengthDelimited.
		long limit = stream.Position + length;
		while(stream.Position < limit)
		{
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();
			switch (keyByte)
			{
			
				
				case 10:
					instance.Guid = ProtocolParser.ReadString(stream);
					continue;
				case 18:
					instance.Selected.Add(Entity.DeserializeLengthDelimited(stream));
					continue;
				case 26:
					instance.Isolated.Add(Entity.DeserializeLengthDelimited(stream));
					continue;
				case 32:
					instance.IsolateSelected = ProtocolParser.ReadBool(stream);
					continue;
				case 40:
					instance.VisualOperation = (VisualOperation)ProtocolParser.ReadUInt64(stream);
					continue;
				case 50:
					vim.Switchback.CommonArgs.DeserializeLengthDelimited(stream, ref instance.CommonArgs);
					continue;
			
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
						case 0:
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					continue;
			}
		}
		if (stream.Position != limit)
			throw new System.InvalidOperationException("Read past max limit");
		
		return instance;
		}
		public static void Serialize(Stream stream, From3d_Request instance)
		{
			string guid = instance.Guid;
			// A null Guid writes nothing and reads back as null. Otherwise the UTF-8 bytes follow
			// a varint byte count, which is what ReadString reads.
			if(guid != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(guid));
			}
			if(instance.Selected != null)
			{
				foreach(Entity item in instance.Selected)
				{
					stream.WriteByte(18);
					// Each entity is written to a scratch stream so its length can go in front of
					// it. Only pos bytes of GetBuffer are copied because the array can be longer
					// than the data.
					using (var ms = new MemoryStream())
					{
						Entity.Serialize(ms, item);
						uint pos = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, pos);
						stream.Write(ms.GetBuffer(), 0, (int)pos);
					}
				}
			}
			if(instance.Isolated != null)
			{
				foreach(Entity item in instance.Isolated)
				{
					stream.WriteByte(26);
					using (var ms = new MemoryStream())
					{
						Entity.Serialize(ms, item);
						uint pos = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, pos);
						stream.Write(ms.GetBuffer(), 0, (int)pos);
					}
				}
			}
			stream.WriteByte(32);
			ProtocolParser.WriteBool(stream, instance.IsolateSelected);
			stream.WriteByte(40);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.VisualOperation);
			// CommonArgs is always written because a struct cannot be null, and a default one
			// still produces its IsBcf and Version fields.
			stream.WriteByte(50);
			using (var ms = new MemoryStream())
			{
					vim.Switchback.CommonArgs.Serialize(ms, instance.CommonArgs);
				uint pos = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, pos);
				stream.Write(ms.GetBuffer(), 0, (int)pos);
			}
		}
		/// <summary>
		/// The result has no outer length prefix, which is the form Deserialize(byte[]) reads.
		/// </summary>
		public static byte[] SerializeToBytes(From3d_Request instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
