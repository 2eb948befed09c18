using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Evvirel
{
	/// <summary>
	/// Message for one model tree node: field 1 name, field 2 id, field 3 selection hash as a
	/// varint, field 4 repeated child nodes, each nested length-delimited.
	/// </summary>
	public class serHierarchy_Nodes
	{
		/// <summary>
		/// Gets or sets the m_name.
		/// </summary>
		public string m_name { get; set; }

		/// <summary>
		/// Gets or sets the m_id.
		/// </summary>
		public string m_id { get; set; }

		/// <summary>
		/// Gets or sets the m_select_hash.
		/// </summary>
		public int m_select_hash { get; set; }

		/// <summary>
		/// Gets or sets the m_children.
		/// </summary>
		public List<serHierarchy_Nodes> m_children { get; set; }
		/// <summary>
		/// Parses a message from the supplied stream (not length delimited and using the default format).
		/// This method will consume the supplied stream until its end.
		/// </summary>
		public static serHierarchy_Nodes  Deserialize(Stream stream)
		{
			var instance = new serHierarchy_Nodes ();
  			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Parses the message (must be length delimited) from the stream into the supplied instance using the default format..
		/// </summary>
		public static serHierarchy_Nodes  DeserializeLengthDelimited(Stream stream)
		{
			var instance = new serHierarchy_Nodes ();
  			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Parses the length from the stream and then parses the message from that.
		/// </summary>
		public static serHierarchy_Nodes  DeserializeLength(Stream stream, int length)
		{
			var instance = new serHierarchy_Nodes ();
 			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Parses a message from the supplied buffer into a new instance using the default format.
		/// </summary>
		public static serHierarchy_Nodes  Deserialize(byte[] buffer)
		{
			var instance = new serHierarchy_Nodes ();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Parses a message from the supplied buffer into a new instance using the default format.
		/// </summary>
		public static serHierarchy_Nodes  Deserialize(byte[] buffer, serHierarchy_Nodes instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Parses the message from the stream into the supplied instance using the default format.
		/// </summary>
		public static serHierarchy_Nodes  Deserialize(Stream stream, serHierarchy_Nodes instance)
		{
			if (instance.m_children == null)
				instance.m_children = new List<serHierarchy_Nodes>();
			while (true)
			{
				// A key byte is (field number << 3) | wire type, so 10 = field 1 length-delimited,
				// 18 = field 2 length-delimited, 24 = field 3 varint, 34 = field 4
				// length-delimited.
				int keyByte = stream.ReadByte();
				// End of stream is the only normal exit here, so the stream must hold exactly one
				// message and nothing after it.
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					case 10:
						
						instance.m_name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						
						instance.m_id = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						
						// The varint is read as 64 bits and truncated to int, which round-trips
						// the sign extension that Serialize writes for negative hashes.
						instance.m_select_hash = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						
						// Each child is parsed recursively and appended, so repeated field 4
						// entries keep their wire order.
						instance.m_children.Add(Evvirel.serHierarchy_Nodes.DeserializeLengthDelimited(stream));
						continue;
					
				}

				
				// Key bytes not matched above, including multi-byte keys for field numbers of 16
				// and up, are decoded fully here and then skipped, so unknown fields are
				// tolerated.
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				uint fieldId = key.Field;
				if (fieldId == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				
				ProtocolParser.SkipKey(stream, key);
			}
			
			return instance;
		}
		/// <summary>
		/// Parses the message from the stream (must be length delimited) into the supplied instance
		/// </summary>
		public static serHierarchy_Nodes  DeserializeLengthDelimited(Stream stream, serHierarchy_Nodes instance)
		{
			if (instance.m_children == null)
				instance.m_children = new List<serHierarchy_Nodes>();
			// The length prefix counts only the body bytes after it; for example a prefix of 12
			// read when Position becomes 5 gives limit 17.
			long limit = ProtocolParser.ReadUInt32(stream);
			// This relies on the stream supporting Position, so non-seekable streams cannot use
			// this path.
			limit += stream.Position;
			
			while (true)
			{
				// Landing exactly on the limit ends the message; going past it means a field
				// overran the declared length, which is an error rather than a silent stop.
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
					
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
	
				
				switch (keyByte)
				{
					case 10:
						
						instance.m_name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						
						instance.m_id = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						
						instance.m_select_hash = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						
						instance.m_children.Add(Evvirel.serHierarchy_Nodes.DeserializeLengthDelimited(stream));
						continue;
					
				}

				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				uint fieldId = key.Field;
				if (fieldId == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				
				ProtocolParser.SkipKey(stream, key);
			}
			
			return instance;
		}

		/// <summary>
		/// Parses the message of length from the stream and merges it with the instance
		/// </summary>
		public static serHierarchy_Nodes  DeserializeLength(Stream stream, int length, serHierarchy_Nodes instance)
		{
			if (instance.m_children == null)
				instance.m_children = new List<serHierarchy_Nodes>();
			// The caller supplies the body length directly, so no prefix is read; the same
			// exact-limit rule applies.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
					
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
	
				
				switch (keyByte)
				{
					case 10:
						
						instance.m_name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						
						instance.m_id = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						
						instance.m_select_hash = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						
						instance.m_children.Add(Evvirel.serHierarchy_Nodes.DeserializeLengthDelimited(stream));
						continue;
					
				}

				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				uint fieldId = key.Field;
				if (fieldId == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				
				ProtocolParser.SkipKey(stream, key);
			}
			
			return instance;
		}
		
		
		/// <summary>
		/// Serializes the instance into the stream
		/// </summary>
		public static void Serialize(Stream stream, serHierarchy_Nodes instance)
		{if (instance.m_name != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.m_name));
			}
			if (instance.m_id != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.m_id));
			}
				
			// Field 3 is written even when the hash is zero, so it is always present on the wire;
			// a negative int becomes a 10-byte varint after the ulong cast.
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.m_select_hash);
	if (instance.m_children != null)
			{
				foreach (Evvirel.serHierarchy_Nodes m_childrenItem in instance.m_children)
				{	stream.WriteByte(34);
					// Each child is serialized into a scratch buffer first because its length
					// prefix must be written before its bytes.
					using (var ms = new MemoryStream())
					{
						Serialize(ms, m_childrenItem);
						ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
						// GetBuffer avoids a copy, but its array can be longer than the data, so
						// only ms.Length bytes are written.
						stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
					}
				}
			}
		}
		
		public static byte[] SerializeToBytes(Evvirel.serHierarchy_Nodes instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
	}
	
}
