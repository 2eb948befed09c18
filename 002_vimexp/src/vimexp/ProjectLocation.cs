/*
 * Stores a project's location as four doubles: east-west and north-south offsets, angle and
 * elevation. It converts to and from `vim.SProjectLocation` and reads and writes the
 * protocol-buffer wire format directly. Each field is written as a fixed 64-bit double under a
 * one-byte key. The three readers differ only in where they stop: at the end of the stream, after
 * a length prefix read from the stream, or after a caller-given byte count. Unknown fields are
 * skipped through `ProtocolParser`.
 */
using System;
using System.Linq;
using System.IO;

using SilentOrbit.ProtocolBuffers;

namespace vimexp
{	
	public class ProjectLocation
	{
        /// <summary>
        /// Copies all four values from the `vim.SProjectLocation` message; `ToSProjectLocation`
        /// does the reverse.
        /// </summary>
        public ProjectLocation(vim.SProjectLocation s_pl) {
            Angle = s_pl.Angle;
            EastWest = s_pl.EastWest;
            Elevation = s_pl.Elevation;
            NorthSouth = s_pl.NorthSouth;
        }

        public ProjectLocation() {
        }

        public double EastWest { get; set; }

        public double NorthSouth { get; set; }

        public double Angle { get; set; }

        public double Elevation { get; set; }

        public vim.SProjectLocation ToSProjectLocation() {
            return new vim.SProjectLocation() {
                Angle = Angle,
                EastWest = EastWest,
                Elevation = Elevation,
                NorthSouth = NorthSouth
            };
        }
		/// <summary>
		/// Reads fields until `ReadByte` reports end of stream, so the message must fill the rest
		/// of the stream.
		/// </summary>
		public static ProjectLocation Deserialize(System.IO.Stream stream)
		{
			ProjectLocation instance = new ProjectLocation();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static ProjectLocation DeserializeLengthDelimited(System.IO.Stream stream)
		{
			ProjectLocation instance = new ProjectLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static ProjectLocation DeserializeLength(System.IO.Stream stream, int length)
		{
			ProjectLocation instance = new ProjectLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// The byte-array overloads wrap the buffer in a `MemoryStream` and read it to its end.
		/// </summary>
		public static ProjectLocation Deserialize(byte[] buffer)
		{
			ProjectLocation instance = new ProjectLocation();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ProjectLocation Deserialize(byte[] buffer, ProjectLocation instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Keys 9, 17, 25 and 33 are fields 1 to 4 with wire type 1, computed as (field &lt;&lt; 3)
		/// | 1. Each is followed by 8 bytes, which `BinaryReader.ReadDouble` reads as a
		/// little-endian double. Fields missing from the input keep the values `instance` already
		/// had.
		/// </summary>
		public static ProjectLocation Deserialize(System.IO.Stream stream, ProjectLocation instance)
		{
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					case 9:
						instance.EastWest = br.ReadDouble();
						continue;
					case 17:
						instance.NorthSouth = br.ReadDouble();
						continue;
					case 25:
						instance.Angle = br.ReadDouble();
						continue;
					case 33:
						instance.Elevation = br.ReadDouble();
						continue;
					// Any other key is decoded in full and its value skipped, so unknown fields
					// are tolerated. Only a field id of 0 is rejected.
					default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint fieldId = key.Field;
                        if (fieldId == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			
			
			return instance;
		}
		
		public static ProjectLocation DeserializeLengthDelimited(System.IO.Stream stream, ProjectLocation instance)
		{
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			// The length prefix is turned into an absolute end position, so the stream must
			// support `Position`.
			long length = ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 9:
						instance.EastWest = br.ReadDouble();
						continue;
					case 17:
						instance.NorthSouth = br.ReadDouble();
						continue;
					case 25:
						instance.Angle = br.ReadDouble();
						continue;
					case 33:
						instance.Elevation = br.ReadDouble();
						continue;
					default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint fieldId = key.Field;
                        if (fieldId == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			
			// A field whose value runs over the end position leaves `Position` beyond it, and that
			// case is reported here instead of being returned silently.
			if (stream.Position != length)
				throw new System.InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		public static ProjectLocation DeserializeLength(System.IO.Stream stream, int length, ProjectLocation instance)
		{
			
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 9:
						instance.EastWest = br.ReadDouble();
						continue;
					case 17:
						instance.NorthSouth = br.ReadDouble();
						continue;
					case 25:
						instance.Angle = br.ReadDouble();
						continue;
					case 33:
						instance.Elevation = br.ReadDouble();
						continue;
					default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint fieldId = key.Field;
                        if (fieldId == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		/// <summary>
		/// Writes all four fields every time, including zeros, so the output is always 4 × (1 key
		/// byte + 8 bytes) = 36 bytes.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, ProjectLocation instance)
		{
			System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
			stream.WriteByte((byte)9);
			bw.Write(instance.EastWest);
			
			stream.WriteByte((byte)17);
			bw.Write(instance.NorthSouth);
			
			stream.WriteByte((byte)25);
			bw.Write(instance.Angle);
			
			stream.WriteByte((byte)33);
			bw.Write(instance.Elevation);
		}
		
		public static byte[] SerializeToBytes(ProjectLocation instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
}
