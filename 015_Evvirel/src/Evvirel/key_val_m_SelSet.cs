using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;

namespace Evvirel
{
	/// <summary>
	/// Message pairing an integer key (field 1, varint) with a selection set (field 2, nested
	/// length-delimited).
	/// </summary>
	public class key_val_m_SelSet
	{
		/// <summary>
		/// Gets or sets the key.
		/// </summary>
		public int key { get; set; }

		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		public SerSelectionSet value { get; set; }
		/// <summary>
		/// Parses a message from the supplied stream (not length delimited and using the default format).
		/// This method will consume the supplied stream until its end.
		/// </summary>
		public static key_val_m_SelSet  Deserialize(Stream stream)
		{
			var instance = new key_val_m_SelSet ();
  			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Parses the message (must be length delimited) from the stream into the supplied instance using the default format..
		/// </summary>
		public static key_val_m_SelSet  DeserializeLengthDelimited(Stream stream)
		{
			var instance = new key_val_m_SelSet ();
  			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Parses the length from the stream and then parses the message from that.
		/// </summary>
		public static key_val_m_SelSet  DeserializeLength(Stream stream, int length)
		{
			var instance = new key_val_m_SelSet ();
 			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Parses a message from the supplied buffer into a new instance using the default format.
		/// </summary>
		public static key_val_m_SelSet  Deserialize(byte[] buffer)
		{
			var instance = new key_val_m_SelSet ();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Parses a message from the supplied buffer into a new instance using the default format.
		/// </summary>
		public static key_val_m_SelSet  Deserialize(byte[] buffer, key_val_m_SelSet instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Parses the message from the stream into the supplied instance using the default format.
		/// </summary>
		public static key_val_m_SelSet  Deserialize(Stream stream, key_val_m_SelSet instance)
		{			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					case 8:
						
						// Negative keys survive the round trip through the 64-bit varint and the
						// truncating cast back to int.
						instance.key = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						
						// A second field 2 in the same message is merged into the existing value
						// rather than replacing it.
						if (instance.value == null)
							instance.value = SerSelectionSet.DeserializeLengthDelimited(stream);
						else
							SerSelectionSet.DeserializeLengthDelimited(stream, instance.value);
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
		/// Parses the message from the stream (must be length delimited) into the supplied instance
		/// </summary>
		public static key_val_m_SelSet  DeserializeLengthDelimited(Stream stream, key_val_m_SelSet instance)
		{			long limit = ProtocolParser.ReadUInt32(stream);
			// The limit is absolute: body length plus the position just after the prefix.
			limit += stream.Position;
			
			while (true)
			{
				// Exactly reaching the limit ends parsing; overshooting means a nested value
				// claimed more bytes than this message declared.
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
					case 8:
						
						instance.key = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						
						if (instance.value == null)
							instance.value = SerSelectionSet.DeserializeLengthDelimited(stream);
						else
							SerSelectionSet.DeserializeLengthDelimited(stream, instance.value);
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
		public static key_val_m_SelSet  DeserializeLength(Stream stream, int length, key_val_m_SelSet instance)
		{			long limit = stream.Position + length;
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
					case 8:
						
						instance.key = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						
						if (instance.value == null)
							instance.value = SerSelectionSet.DeserializeLengthDelimited(stream);
						else
							SerSelectionSet.DeserializeLengthDelimited(stream, instance.value);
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
		public static void Serialize(Stream stream, key_val_m_SelSet instance)
		{
			// The key is always written, even when zero, so a deserialized pair always carries its
			// key when produced by this method.
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.key);
			if (instance.value != null)
			{
				stream.WriteByte(18);
				// The nested selection set is buffered to learn its length before writing the
				// prefix.
				using (var ms = new MemoryStream())
				{
					Evvirel.SerSelectionSet.Serialize(ms, instance.value);
					ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
					// Only ms.Length bytes of the possibly larger internal buffer are copied.
					stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
				}
			}
		}
		
		public static byte[] SerializeToBytes(key_val_m_SelSet instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
	}
	
}
