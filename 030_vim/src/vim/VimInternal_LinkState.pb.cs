/*
 * Converts LinkState between objects and protocol-buffer bytes: an id, a parent flag and parent
 * id, a name, two flags, and a nested LinkData message as field 7. The three Deserialize bodies
 * share one key switch and differ only in where they stop. Nested LinkData is read through
 * LinkData's length-delimited reader. It is written through LinkData.Serialize into a temporary
 * MemoryStream so its length can be written first. ToString gives a short summary of the name and
 * flags.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.IO;
using System.Text;

namespace vim
{
	public class LinkState
	{
		public static LinkState Deserialize(System.IO.Stream stream)
		{
			LinkState instance = new LinkState();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static LinkState DeserializeLengthDelimited(System.IO.Stream stream)
		{
			LinkState instance = new LinkState();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static LinkState DeserializeLength(System.IO.Stream stream, int length)
		{
			LinkState instance = new LinkState();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static LinkState Deserialize(byte[] buffer)
		{
			LinkState instance = new LinkState();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static LinkState Deserialize(byte[] buffer, LinkState instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads until ReadByte returns -1, overwriting each field present in the input. Fields
		/// absent from the input keep whatever the passed instance already held.
		/// </summary>
		public static LinkState Deserialize(System.IO.Stream stream, LinkState instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch(keyByte)
				{
					case 8:
						// The 64-bit varint is truncated to int. Serialize sign-extends negatives,
						// so -1 is written as 0xFFFFFFFFFFFFFFFF and this cast brings back -1.
						instance.Id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						// HasParent and ParentId are separate fields and the reader does not tie
						// them together, so ParentId is stored even when HasParent is false.
						instance.HasParent = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.ParentId = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					case 40:
						instance.IsHidden = ProtocolParser.ReadBool(stream);
						continue;
					case 48:
						instance.IsSelected = ProtocolParser.ReadBool(stream);
						continue;
					case 58:
					{
						// When LinkData already exists, the new bytes are merged into it rather
						// than replacing it. Repeated field 7 entries, or a reused instance,
						// therefore combine their fields, with later values winning.
						if(instance.LinkData == null)
							instance.LinkData = vim.LinkData.DeserializeLengthDelimited(stream);
						else
							vim.LinkData.DeserializeLengthDelimited(stream, instance.LinkData);
						continue;
					}
					default:
					    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		
		/// <summary>
		/// Bounds the read by a varint byte count taken from the stream. Reaching the end of the
		/// stream early, or overrunning the limit, throws.
		/// </summary>
		public static LinkState DeserializeLengthDelimited(System.IO.Stream stream, LinkState instance)
		{
			long length = ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + length;
			while (true)
			{
				if(stream.Position == limit)
					break;
				
				if(stream.Position > limit)
					throw new System.InvalidOperationException("Read past max limit");
				//Read the next field header
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch(keyByte){
					case 8:
						instance.Id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.HasParent = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.ParentId = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					case 40:
						instance.IsHidden = ProtocolParser.ReadBool(stream);
						continue;
					case 48:
						instance.IsSelected = ProtocolParser.ReadBool(stream);
						continue;
					case 58:
					{
						if(instance.LinkData == null)
							instance.LinkData = vim.LinkData.DeserializeLengthDelimited(stream);
						else
							vim.LinkData.DeserializeLengthDelimited(stream, instance.LinkData);
						continue;
					}
					default:
					    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		/// <summary>
		/// Same loop, with the byte count supplied by the caller; length 0 leaves the instance
		/// untouched.
		/// </summary>
		public static LinkState DeserializeLength(System.IO.Stream stream, int length, LinkState instance)
		{
			long limit = stream.Position + length;
			while (true)
			{
				if(stream.Position == limit)
					break;
				
				if(stream.Position > limit)
					throw new System.InvalidOperationException("Read past max limit");
				//Read the next field header
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch(keyByte){
					case 8:
						instance.Id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.HasParent = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.ParentId = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					case 40:
						instance.IsHidden = ProtocolParser.ReadBool(stream);
						continue;
					case 48:
						instance.IsSelected = ProtocolParser.ReadBool(stream);
						continue;
					case 58:
					{
						if(instance.LinkData == null)
							instance.LinkData = vim.LinkData.DeserializeLengthDelimited(stream);
						else
							vim.LinkData.DeserializeLengthDelimited(stream, instance.LinkData);
						continue;
					}
					default:
					    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		
		
		/// <summary>
		/// Id, HasParent, ParentId and both flags are written on every call. Name and LinkData are
		/// written only when not null.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, LinkState instance)
		{
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Id);
			stream.WriteByte(16);
			ProtocolParser.WriteBool(stream, instance.HasParent);
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.ParentId);
			if(instance.Name != null)
			{
				stream.WriteByte(34);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Name));
			}
			stream.WriteByte(40);
			ProtocolParser.WriteBool(stream, instance.IsHidden);
			stream.WriteByte(48);
			ProtocolParser.WriteBool(stream, instance.IsSelected);
			if(instance.LinkData != null)
			{
				stream.WriteByte(58);
				// The nested message goes into its own MemoryStream so its size is known. The size
				// is written as a varint, followed by exactly that many bytes from GetBuffer,
				// whose array may be longer than the data.
				using (var msSubMessage = new MemoryStream())
				{
					vim.LinkData.Serialize(msSubMessage, instance.LinkData);
					uint size = (uint)msSubMessage.Length;
					ProtocolParser.WriteUInt32(stream, size);
					stream.Write(msSubMessage.GetBuffer(), 0, (int)size);
				}
			}
		}
		public static byte[] SerializeToBytes(LinkState instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
        public int Id { get; set; }

        public bool HasParent { get; set; }

        public int ParentId { get; set; }

        public string Name { get; set; }

        public bool IsHidden { get; set; }

        public bool IsSelected { get; set; }

		public vim.LinkData LinkData { get; set; }
		
		/// <summary>
		/// Leaves out Id, the parent fields and LinkData. A null Name shows as an empty string
		/// before the colon.
		/// </summary>
		public override string ToString()
		{
			return $"{Name}: IsHidden={IsHidden}, IsSelected={IsSelected}";
		}
	}
	
}
#pragma warning restore 0612, 1591
