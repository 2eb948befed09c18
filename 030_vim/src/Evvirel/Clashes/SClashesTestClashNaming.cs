/*
 * Holds a list of SClashesNameFormatItem entries and converts it to and from protocol-buffer
 * bytes, where each entry is field 1 stored as its own length-prefixed message. The readers create
 * the list if it is null and then append to it, so reading into an instance that already has
 * entries adds to them. Each entry is read with SClashesNameFormatItem.DeserializeLengthDelimited,
 * and Serialize writes the length prefix that reader expects.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using ralveto;

namespace Evvirel.Clashes
{
	public struct SClashesTestClashNaming
	{
		/// <summary>
		/// Null and empty both serialize to nothing, and every reader leaves a non-null list, so
		/// null comes back as an empty list.
		/// </summary>
		public List<SClashesNameFormatItem> NameFormat;
        /// <summary>
        /// Members take the values 0 to 4 in order: Text is 0, GeometryA 1, ElementA 2, GeometryB
        /// 3, ElementB 4.
        /// </summary>
        public enum NameFormatKeys
        {
            Text,
            GeometryA,
            ElementA,
            GeometryB,
            ElementB,
        }
		
		public static SClashesTestClashNaming Deserialize(Stream stream)
		{
			var instance = new SClashesTestClashNaming();
			Deserialize(stream, ref instance);
			return instance;
		}
		
		public static SClashesTestClashNaming DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SClashesTestClashNaming();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}
		
		public static SClashesTestClashNaming DeserializeLength(Stream stream, int length)
		{
			var instance = new SClashesTestClashNaming();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		
		public static SClashesTestClashNaming Deserialize(byte[] buffer)
		{
			var instance = new SClashesTestClashNaming();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		public static SClashesTestClashNaming Deserialize(byte[] buffer, ref SClashesTestClashNaming instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		
		public static SClashesTestClashNaming Deserialize(Stream stream, ref SClashesTestClashNaming instance)
		{
			// The list is made on demand, and an existing list is kept and appended to, duplicates
			// included.
			if(instance.NameFormat == null)
				instance.NameFormat = new List<SClashesNameFormatItem>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					// 10 is field 1 with wire type 2. The item reader takes its own length prefix
					// and stops at its limit, so this loop resumes at the next key.
					case 10:
						instance.NameFormat.Add(SClashesNameFormatItem.DeserializeLengthDelimited(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
		
			return instance;
		}
		
		public static SClashesTestClashNaming DeserializeLengthDelimited(Stream stream, ref SClashesTestClashNaming instance)
		{
			if(instance.NameFormat == null)
				instance.NameFormat = new List<SClashesNameFormatItem>();
			// For example, a prefix of 20 read from position 0 leaves Position at 1, so the limit
			// is 21.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1) 
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						instance.NameFormat.Add(SClashesNameFormatItem.DeserializeLengthDelimited(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
		
			// A nested item that ran past the limit leaves Position beyond it, and that is
			// rejected.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static SClashesTestClashNaming DeserializeLength(Stream stream, int length, ref SClashesTestClashNaming instance)
		{
			if(instance.NameFormat == null)
				instance.NameFormat = new List<SClashesNameFormatItem>();
			// The caller gives the body length, and no prefix is read.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1) 
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						instance.NameFormat.Add(SClashesNameFormatItem.DeserializeLengthDelimited(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
		
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, SClashesTestClashNaming instance)
		{
			if(instance.NameFormat != null)
			{
				// Each item goes into a scratch stream first, because its length has to be written
				// before its bytes.
				foreach(var element in instance.NameFormat)
				{
					stream.WriteByte(10);
					using(var ms = new MemoryStream())
					{
						SClashesNameFormatItem.Serialize(ms, element);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						// GetBuffer returns the backing array, which can be longer than the data,
						// so only length bytes are copied.
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
		}
		
		/// <summary>
		/// No outer length prefix is written, which matches Deserialize(byte[]).
		/// </summary>
		public static byte[] SerializeToBytes(SClashesTestClashNaming instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
