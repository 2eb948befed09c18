/*
 * Holds a list of SPermanentLinkIdNamed entries, a float and a bool, and converts them to and from
 * protocol-buffer bytes. Field 1 holds the repeated length-prefixed entries, field 3 the float as
 * fixed 32 bits, and field 4 the bool as a varint. The float is read and written by a BinaryReader
 * or BinaryWriter wrapped around the same stream, because it is four raw bytes and not a varint.
 * The readers create the list if it is null and then append to it. The three readers stop at end
 * of stream, at a varint length prefix, or at a length the caller gives.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
	public struct SClashesTestGridModels
	{
		/// <summary>
		/// Null and empty both write no field-1 entries, and every reader leaves a non-null list.
		/// </summary>
		public List<SPermanentLinkIdNamed> linkIdNameds;
		/// <summary>
		/// Field 3, written as four raw bytes even when it is 0.
		/// </summary>
		public float ProximityOfGridIntersections { get; set; }
		public bool IsStoreGridIntersectionsInProximity { get; set; }
		
		public static SClashesTestGridModels Deserialize(Stream stream)
		{
			var instance = new SClashesTestGridModels();
			Deserialize(stream, ref instance);
			return instance;
		}
		
		public static SClashesTestGridModels DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SClashesTestGridModels();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}
		
		public static SClashesTestGridModels DeserializeLength(Stream stream, int length)
		{
			var instance = new SClashesTestGridModels();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		
		public static SClashesTestGridModels Deserialize(byte[] buffer)
		{
			var instance = new SClashesTestGridModels();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		public static SClashesTestGridModels Deserialize(byte[] buffer, ref SClashesTestGridModels instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		
		public static SClashesTestGridModels Deserialize(Stream stream, ref SClashesTestGridModels instance)
		{
			// Not disposed, because disposing a BinaryReader also closes the stream it wraps.
			BinaryReader br = new BinaryReader(stream);
			if(instance.linkIdNameds == null)
				instance.linkIdNameds = new List<SPermanentLinkIdNamed>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					// 10 is field 1 with wire type 2. Each entry reads its own length prefix.
					case 10:
						instance.linkIdNameds.Add(SPermanentLinkIdNamed.DeserializeLengthDelimited(stream));
						continue;
					// 29 is field 3 with wire type 5, fixed 32-bit. ReadSingle takes four
					// little-endian bytes, which matches BinaryWriter.Write(float).
					case 29:
						instance.ProximityOfGridIntersections = br.ReadSingle();
						continue;
					// 32 is field 4 with wire type 0.
					case 32:
						instance.IsStoreGridIntersectionsInProximity = ProtocolParser.ReadBool(stream);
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
		
		public static SClashesTestGridModels DeserializeLengthDelimited(Stream stream, ref SClashesTestGridModels instance)
		{
			BinaryReader br = new BinaryReader(stream);
			if(instance.linkIdNameds == null)
				instance.linkIdNameds = new List<SPermanentLinkIdNamed>();
			// A prefix of 12 read from position 0 leaves Position at 1, so the limit is 13.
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
						instance.linkIdNameds.Add(SPermanentLinkIdNamed.DeserializeLengthDelimited(stream));
						continue;
					case 29:
						instance.ProximityOfGridIntersections = br.ReadSingle();
						continue;
					case 32:
						instance.IsStoreGridIntersectionsInProximity = ProtocolParser.ReadBool(stream);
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
		
			// A value that straddles the limit leaves Position past it, and that is an error.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static SClashesTestGridModels DeserializeLength(Stream stream, int length, ref SClashesTestGridModels instance)
		{
			BinaryReader br = new BinaryReader(stream);
			if(instance.linkIdNameds == null)
				instance.linkIdNameds = new List<SPermanentLinkIdNamed>();
			// The caller supplies the body length instead of a prefix.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1) 
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						instance.linkIdNameds.Add(SPermanentLinkIdNamed.DeserializeLengthDelimited(stream));
						continue;
					case 29:
						instance.ProximityOfGridIntersections = br.ReadSingle();
						continue;
					case 32:
						instance.IsStoreGridIntersectionsInProximity = ProtocolParser.ReadBool(stream);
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

		/// <summary>
		/// With an empty list the output is 7 bytes: key 29 plus four float bytes, then key 32 plus
		/// one bool byte.
		/// </summary>
		public static void Serialize(Stream stream, SClashesTestGridModels instance)
		{
			// Left undisposed for the same reason as the reader: disposing it would close the
			// caller's stream.
			BinaryWriter bw = new BinaryWriter(stream);
			if(instance.linkIdNameds != null)
			{
				// Each entry is staged in a scratch stream so its length can go in front of it,
				// and only ms.Length bytes of the backing buffer are copied out.
				foreach(var element in instance.linkIdNameds)
				{
					stream.WriteByte(10);
					using(var ms = new MemoryStream())
					{
						SPermanentLinkIdNamed.Serialize(ms, element);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
		
			stream.WriteByte(29);
			bw.Write(instance.ProximityOfGridIntersections);
		
			stream.WriteByte(32);
			ProtocolParser.WriteBool(stream, instance.IsStoreGridIntersectionsInProximity);
		}
		
		/// <summary>
		/// The result has no outer length prefix, which matches Deserialize(byte[]).
		/// </summary>
		public static byte[] SerializeToBytes(SClashesTestGridModels instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
