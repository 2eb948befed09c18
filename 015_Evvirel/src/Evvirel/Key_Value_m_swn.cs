using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Evvirel
{
	/// <summary>
	/// Message for a named list of strings: field 1 is the name, field 2 repeats once per list
	/// entry.
	/// </summary>
	public class Key_Value_m_swn
	{
		/// <summary>
		/// Gets or sets the m_key.
		/// </summary>
		public string m_key { get; set; }

		/// <summary>
		/// Gets or sets the m_val.
		/// </summary>
		public List<string> m_val { get; set; }
		/// <summary>
		/// Parses a message from the supplied stream (not length delimited and using the default format).
		/// This method will consume the supplied stream until its end.
		/// </summary>
		public static Key_Value_m_swn  Deserialize(Stream stream)
		{
			var instance = new Key_Value_m_swn ();
  			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Parses the message (must be length delimited) from the stream into the supplied instance using the default format..
		/// </summary>
		public static Key_Value_m_swn  DeserializeLengthDelimited(Stream stream)
		{
			var instance = new Key_Value_m_swn ();
  			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Parses the length from the stream and then parses the message from that.
		/// </summary>
		public static Key_Value_m_swn  DeserializeLength(Stream stream, int length)
		{
			var instance = new Key_Value_m_swn ();
 			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Parses a message from the supplied buffer into a new instance using the default format.
		/// </summary>
		public static Key_Value_m_swn  Deserialize(byte[] buffer)
		{
			var instance = new Key_Value_m_swn ();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Parses a message from the supplied buffer into a new instance using the default format.
		/// </summary>
		public static Key_Value_m_swn  Deserialize(byte[] buffer, Key_Value_m_swn instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Parses the message from the stream into the supplied instance using the default format.
		/// </summary>
		public static Key_Value_m_swn  Deserialize(Stream stream, Key_Value_m_swn instance)
		{
			// The list is created before parsing so that an input with no field 2 yields an empty
			// list rather than null.
			if (instance.m_val == null)
				instance.m_val = new List<string>();
			while (true)
			{
				// Reading stops only at end of stream, so the whole remaining stream is taken as
				// one message.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					case 10:
						
						instance.m_key = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						
						// Each field 2 occurrence appends one entry, so duplicates and order are
						// kept as on the wire.
						instance.m_val.Add(ProtocolParser.ReadString(stream));
						continue;
					
				}

				
				// Unrecognised keys are decoded and skipped; field number 0 is rejected since it
				// is not a valid field.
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
		public static Key_Value_m_swn  DeserializeLengthDelimited(Stream stream, Key_Value_m_swn instance)
		{
			if (instance.m_val == null)
				instance.m_val = new List<string>();
			// The prefix gives the body length; adding the current position turns it into an
			// absolute end offset.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			
			while (true)
			{
				// Stopping exactly at the limit is required; passing it signals a malformed length
				// or field.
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
						
						instance.m_key = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						
						instance.m_val.Add(ProtocolParser.ReadString(stream));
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
		public static Key_Value_m_swn  DeserializeLength(Stream stream, int length, Key_Value_m_swn instance)
		{
			if (instance.m_val == null)
				instance.m_val = new List<string>();
			// The caller-supplied length sets the end offset directly without reading a prefix.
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
						
						instance.m_key = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						
						instance.m_val.Add(ProtocolParser.ReadString(stream));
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
		public static void Serialize(Stream stream, Key_Value_m_swn instance)
		{	if (instance.m_key != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.m_key));
			}
			if (instance.m_val != null)
			{
				// Each entry gets its own tag and length; an empty list writes nothing and reads
				// back as an empty list.
				foreach (string m_valItem in instance.m_val)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(m_valItem));
				}
			}
		}
		
		public static byte[] SerializeToBytes(Key_Value_m_swn instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
	}
	
}
