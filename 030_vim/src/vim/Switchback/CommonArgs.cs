/*
 * Holds a camera, a list of section planes, a BCF flag and a marker version, and converts them to
 * and from protocol-buffer bytes. Because this is a struct, the deserializers take it by ref and
 * the returning overloads hand back a copy. That copy shares its Camera and SectionCuts objects
 * with the original. A read merges into existing data: a camera entry updates the existing
 * CameraSwitchback, and each plane entry is appended to the list.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using System.Collections.Generic;
namespace vim.Switchback
{
	public struct CommonArgs
	{
		public CameraSwitchback Camera { get; set; }
		public List<SPlane5> SectionCuts { get; set; }
		public bool IsBcf { get; set; }
		public MarkerVersion Version { get; set; }
		/// <summary>
		/// The new struct starts with a null Camera and a null SectionCuts. The ref call fills
		/// them, and the filled copy is returned.
		/// </summary>
		public static CommonArgs Deserialize(Stream stream)
		{ CommonArgs instance = new CommonArgs(); Deserialize(stream, ref instance); return instance; }
		public static CommonArgs DeserializeLengthDelimited(Stream stream)
		{ CommonArgs instance = new CommonArgs(); DeserializeLengthDelimited(stream, ref instance); return instance; }
		public static CommonArgs DeserializeLength(Stream stream, int length)
		{ CommonArgs instance = new CommonArgs(); DeserializeLength(stream, length, ref instance); return instance; }
		public static CommonArgs Deserialize(byte[] buffer)
		{ CommonArgs instance = new CommonArgs(); using(MemoryStream ms = new MemoryStream(buffer)) Deserialize(ms, ref instance); return instance; }
		public static CommonArgs Deserialize(byte[] buffer, ref CommonArgs instance)
		{ using(var ms = new MemoryStream(buffer)) Deserialize(ms, ref instance); return instance; }
		public static CommonArgs Deserialize(Stream stream, ref CommonArgs instance)
		{ 
			// The list is created only when it is missing and is never cleared, so a reused
			// instance keeps its earlier cuts and gains the new ones.
			if(instance.SectionCuts == null)
				instance.SectionCuts = new List<SPlane5>();
			// Input without field 5 reads as Old.
			instance.Version = MarkerVersion.Old;
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
				
					
					// Key 10 is field 1, the camera as a length-prefixed message. Key 18 is field
					// 2, with one plane per entry. Keys 32 and 40 are varint fields 4 and 5. Any
					// field 3 goes to the default branch and is skipped.
					case 10:
						// A repeated camera field updates the same object instead of replacing it,
						// and each nested read resets that camera's Type to Perspective first.
						if(instance.Camera == null)
							instance.Camera = CameraSwitchback.DeserializeLengthDelimited(stream);
						else
							CameraSwitchback.DeserializeLengthDelimited(stream, instance.Camera);
						continue;
					case 18:
						instance.SectionCuts.Add(SPlane5.DeserializeLengthDelimited(stream));
						continue;
					case 32:
						instance.IsBcf = ProtocolParser.ReadBool(stream);
						continue;
					case 40:
						instance.Version = (MarkerVersion)ProtocolParser.ReadUInt64(stream);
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
		public static CommonArgs DeserializeLengthDelimited(Stream stream, ref CommonArgs instance)
		{ 
		if(instance.SectionCuts == null)
			instance.SectionCuts = new List<SPlane5>();
		instance.Version = MarkerVersion.Old;
		// Example: the bytes 2, 32, 1 form a two-byte body that sets IsBcf to true. Camera stays
		// null, SectionCuts is empty and Version is Old.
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
					if(instance.Camera == null)
						instance.Camera = CameraSwitchback.DeserializeLengthDelimited(stream);
					else
						CameraSwitchback.DeserializeLengthDelimited(stream, instance.Camera);
					continue;
				case 18:
					instance.SectionCuts.Add(SPlane5.DeserializeLengthDelimited(stream));
					continue;
				case 32:
					instance.IsBcf = ProtocolParser.ReadBool(stream);
					continue;
				case 40:
					instance.Version = (MarkerVersion)ProtocolParser.ReadUInt64(stream);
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
		// This is checked only after the loop, so a nested message that ran past the limit has
		// already been applied when it throws.
		if (stream.Position != limit)
			throw new System.InvalidOperationException("Read past max limit");
		
		return instance;
		}
		public static CommonArgs DeserializeLength(Stream stream, int length, ref CommonArgs instance)
		{ 
		if(instance.SectionCuts == null)
			instance.SectionCuts = new List<SPlane5>();
		instance.Version = MarkerVersion.Old;
		long limit = stream.Position + length;
		while(stream.Position < limit)
		{
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();
			switch (keyByte)
			{
			
				
				case 10:
					if(instance.Camera == null)
						instance.Camera = CameraSwitchback.DeserializeLengthDelimited(stream);
					else
						CameraSwitchback.DeserializeLengthDelimited(stream, instance.Camera);
					continue;
				case 18:
					instance.SectionCuts.Add(SPlane5.DeserializeLengthDelimited(stream));
					continue;
				case 32:
					instance.IsBcf = ProtocolParser.ReadBool(stream);
					continue;
				case 40:
					instance.Version = (MarkerVersion)ProtocolParser.ReadUInt64(stream);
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
		public static void Serialize(Stream stream, CommonArgs instance)
		{
			CameraSwitchback camera = instance.Camera;
			// A null Camera writes nothing, and it reads back as null because a camera is created
			// only when field 1 is present.
			if(camera != null)
			{
				stream.WriteByte(10);
				using (var ms = new MemoryStream())
				{
					CameraSwitchback.Serialize(ms, camera);
					uint pos = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, pos);
					stream.Write(ms.GetBuffer(), 0, (int)pos);
				}
			}
			// A null list and an empty list both write nothing, and either one reads back as an
			// empty list.
			if(instance.SectionCuts != null)
			{
				foreach(SPlane5 item in instance.SectionCuts)
				{
					stream.WriteByte(18);
					using (var ms = new MemoryStream())
					{
						SPlane5.Serialize(ms, item);
						uint pos = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, pos);
						stream.Write(ms.GetBuffer(), 0, (int)pos);
					}
				}
			}
			// IsBcf and Version are always written, so even a default struct produces these two
			// fields.
			stream.WriteByte(32);
			ProtocolParser.WriteBool(stream, instance.IsBcf);
			stream.WriteByte(40);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Version);
		}
		public static byte[] SerializeToBytes(CommonArgs instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
