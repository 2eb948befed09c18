/*
 * Reads and writes a message holding a list of planes and one integer in the protocol-buffer wire
 * format. It offers the same three read styles as ColorGroup: until end of stream, after a varint
 * length prefix, or for a caller-given length. Each plane is read and written as a
 * length-delimited nested SPlane message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{	
	public class SSections
	{
		/// <summary>
		/// Field 1 (tag 10 = 1*8+2), one length-delimited message per entry, in list order.
		/// </summary>
		public List<SPlane> planes {get;set;}

		/// <summary>
		/// Field 2 (tag 16 = 2*8+0), always written as a varint.
		/// </summary>
		public int singleSectionToUse {get;set;}

		
		public static SSections Deserialize(Stream stream)
		{
			SSections instance = new SSections();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static SSections DeserializeLengthDelimited(Stream stream)
		{
			SSections instance = new SSections();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static SSections DeserializeLength(Stream stream, int length)
		{
			SSections instance = new SSections();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static SSections Deserialize(byte[] buffer)
		{
			SSections instance = new SSections();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

    public static SSections Deserialize(byte[] buffer, SSections instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static SSections Deserialize(Stream stream, SSections instance)
		{
			// Planes already in a reused instance are kept and parsed ones are appended.
			if(instance.planes == null)
				instance.planes = new List<SPlane>();
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					case 10:
            instance.planes.Add(SPlane.DeserializeLengthDelimited(stream));
						continue;
					case 16:
						// Read as a 64-bit varint and truncated to int, so -1 written as
						// 0xFFFFFFFFFFFFFFFF comes back as -1.
						instance.singleSectionToUse = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// Unknown keys are skipped with their payload; field 0 means a corrupt
						// stream.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			return instance;
		}

		public static SSections DeserializeLengthDelimited(Stream stream, SSections instance)
		{
			if(instance.planes == null)
				instance.planes = new List<SPlane>();
			// Example: a prefix of 12 read with the stream then at position 40 gives limit 52. The
			// stream must support Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Data ending inside the declared length is an error, unlike the unbounded
				// Deserialize.
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
            instance.planes.Add(SPlane.DeserializeLengthDelimited(stream));
						continue;
					case 16:
						instance.singleSectionToUse = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			// A field that runs past the limit is rejected here instead of leaving the stream
			// misaligned.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		public static SSections DeserializeLength(Stream stream, int length, SSections instance)
		{
			if(instance.planes == null)
				instance.planes = new List<SPlane>();
      // Same parsing as the prefixed reader, with the byte count given by the caller.
      long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
            instance.planes.Add(SPlane.DeserializeLengthDelimited(stream));
						continue;
					case 16:
						instance.singleSectionToUse = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		public static void Serialize(Stream stream, SSections instance)
		{

			if(instance.planes != null)
			{
				foreach(var element in instance.planes)
				{
					stream.WriteByte(10);
					// Each plane is buffered first so its length prefix can be written ahead of
					// its bytes.
					using (var ms = new MemoryStream())
					{
						SPlane.Serialize(ms, element);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						ms.WriteTo(stream);
					}
				}
			}
			// Written even when zero; a negative value is widened to 64 bits and takes ten varint
			// bytes.
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.singleSectionToUse);
		}

    /// <summary>
    /// Produces the message without a length prefix, the form Deserialize(byte[]) reads back.
    /// </summary>
    public static byte[] SerializeToBytes(SSections instance)
    {
      using (var ms = new MemoryStream())
      {
        SSections.Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
