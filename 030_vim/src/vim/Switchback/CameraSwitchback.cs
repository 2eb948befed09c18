/*
 * Converts a camera between an object and protocol-buffer bytes, or builds one from a
 * Marker.CameraTransform. Serialize writes eight numbered fields and nests each vector as a
 * length-prefixed sub-message. The deserializers read those fields back, in any order, into a
 * given instance. They differ only in where reading stops: at the end of the stream, at a varint
 * length prefix, or at a length the caller gives. A field missing from the input keeps the value
 * the instance already held, except Type, which is first reset to Perspective.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace vim.Switchback
{
	public class CameraSwitchback
	{
		public CameraSwitchback()
		{
		}
		/// <summary>
		/// The bound vectors are used only when the caller asks for them and the source reports a
		/// bind. Otherwise the plain vectors are taken, and Position and Target are widened through
		/// ToVector3d. The other four members are copied the same way in both cases.
		/// </summary>
		public CameraSwitchback(Marker.CameraTransform camera, bool binded = false)
		{
			var isBinde = binded && camera.IsExistBind;
			this.Type = (CameraTransform5.CameraType)camera.Type;
			this.FieldOfView = camera.Fov;
			this.ViewToWorldScale = camera.ViewToWorldScale;
			this.HasTarget = camera.IsExistTarget;
			this.Forward = isBinde ? camera.ForwardBind : camera.Forward;
			this.Up = isBinde ? camera.UpBind : camera.Up;
			this.Position = isBinde ? camera.PositionBind : camera.Position.ToVector3d();
			this.Target = isBinde ? camera.TargetBind : camera.Target.ToVector3d();
		}
		public float FieldOfView { get; set; }
		public float ViewToWorldScale { get; set; }
		public CameraTransform5.CameraType Type { get; set; }
		public bool HasTarget { get; set; }
		/// <summary>
		/// The four vectors are fields rather than properties so the deserializers can fill them in
		/// place by ref, because C# cannot pass a property by ref.
		/// </summary>
		public Vector3d Position;
		public Vector3 Forward;
		public Vector3 Up;
		public Vector3d Target;
		public static CameraSwitchback Deserialize(Stream stream)
		{ CameraSwitchback instance = new CameraSwitchback(); Deserialize(stream, instance); return instance; }
		public static CameraSwitchback DeserializeLengthDelimited(Stream stream)
		{ CameraSwitchback instance = new CameraSwitchback(); DeserializeLengthDelimited(stream, instance); return instance; }
		public static CameraSwitchback DeserializeLength(Stream stream, int length)
		{ CameraSwitchback instance = new CameraSwitchback(); DeserializeLength(stream, length, instance); return instance; }
		public static CameraSwitchback Deserialize(byte[] buffer)
		{ CameraSwitchback instance = new CameraSwitchback(); using(MemoryStream ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }
		public static CameraSwitchback Deserialize(byte[] buffer, CameraSwitchback instance)
		{ using(var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }
		public static CameraSwitchback Deserialize(Stream stream, CameraSwitchback instance)
		{ 
			BinaryReader br = new BinaryReader(stream);
			// Serialize omits field 6 when Type is Perspective, so a missing field 6 must read
			// back as Perspective, even on a reused instance.
			instance.Type = CameraTransform5.CameraType.Perspective;
			while(true)
			{
				// Reaching the end of the stream is the normal exit here, so this overload
				// consumes everything left in the stream.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
				
					
					// Each case matches a whole one-byte key, (field << 3) | wire type. Keys 10,
					// 18, 26 and 66 are fields 1, 2, 3 and 8 as length-delimited messages. Keys 37
					// and 45 are fields 4 and 5 as four-byte fixed values, which ReadSingle takes
					// little-endian. Keys 48 and 56 are varint fields 6 and 7.
					case 10:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.Position);
						continue;
					case 18:
						Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.Forward);
						continue;
					case 26:
						Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.Up);
						continue;
					case 37:
						instance.FieldOfView = br.ReadSingle();
						continue;
					case 45:
						instance.ViewToWorldScale = br.ReadSingle();
						continue;
					case 48:
						instance.Type = (CameraTransform5.CameraType)ProtocolParser.ReadUInt64(stream);
						continue;
					case 56:
						instance.HasTarget = ProtocolParser.ReadBool(stream);
						continue;
					case 66:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.Target);
						continue;
				
					default:
						// Any other key is decoded from this byte and the bytes after it, and its
						// value is skipped, so unknown fields are tolerated. Field number 0 cannot
						// occur in valid input and aborts the read.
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
		public static CameraSwitchback DeserializeLengthDelimited(Stream stream, CameraSwitchback instance)
		{ 
		BinaryReader br = new BinaryReader(stream);
		instance.Type = CameraTransform5.CameraType.Perspective;
		// The varint prefix counts the body bytes that follow it, and the stream must support
		// Position. Example: a prefix of 5 read at position 0 leaves Position at 1, so the limit
		// is 6. A lone FieldOfView entry, key 37 plus four bytes, ends exactly there.
		long limit = ProtocolParser.ReadUInt32(stream);
		limit += stream.Position;
		while(stream.Position < limit)
		{
			int keyByte = stream.ReadByte();
			// Running out of bytes before the limit means the input is truncated, so this throws
			// instead of breaking.
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();
			switch (keyByte)
			{
			
				
				case 10:
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Position);
					continue;
				case 18:
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.Forward);
					continue;
				case 26:
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.Up);
					continue;
				case 37:
					instance.FieldOfView = br.ReadSingle();
					continue;
				case 45:
					instance.ViewToWorldScale = br.ReadSingle();
					continue;
				case 48:
					instance.Type = (CameraTransform5.CameraType)ProtocolParser.ReadUInt64(stream);
					continue;
				case 56:
					instance.HasTarget = ProtocolParser.ReadBool(stream);
					continue;
				case 66:
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Target);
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
		// A field that crosses the limit leaves Position past it, so this throws after the
		// instance has already been partly filled.
		if (stream.Position != limit)
			throw new System.InvalidOperationException("Read past max limit");
		
		return instance;
		}
		public static CameraSwitchback DeserializeLength(Stream stream, int length, CameraSwitchback instance)
		{ 
		BinaryReader br = new BinaryReader(stream);
		instance.Type = CameraTransform5.CameraType.Perspective;
		long limit = stream.Position + length;
		while(stream.Position < limit)
		{
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();
			switch (keyByte)
			{
			
				
				case 10:
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Position);
					continue;
				case 18:
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.Forward);
					continue;
				case 26:
					Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.Up);
					continue;
				case 37:
					instance.FieldOfView = br.ReadSingle();
					continue;
				case 45:
					instance.ViewToWorldScale = br.ReadSingle();
					continue;
				case 48:
					instance.Type = (CameraTransform5.CameraType)ProtocolParser.ReadUInt64(stream);
					continue;
				case 56:
					instance.HasTarget = ProtocolParser.ReadBool(stream);
					continue;
				case 66:
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Target);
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
		/// <summary>
		/// Each nested vector is written to a scratch MemoryStream first, so its length is known
		/// for the varint prefix. Only pos bytes are copied because the array from GetBuffer can be
		/// larger than the data.
		/// </summary>
		public static void Serialize(Stream stream, CameraSwitchback instance)
		{
		BinaryWriter bw = new BinaryWriter(stream);
			stream.WriteByte(10);
			using (var ms = new MemoryStream())
			{
				Vector3d.Serialize(ms, instance.Position);
				uint pos = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, pos);
				stream.Write(ms.GetBuffer(), 0, (int)pos);
			}
			stream.WriteByte(18);
			using (var ms = new MemoryStream())
			{
				Vector3Serializer.Serialize(ms, instance.Forward);
				uint pos = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, pos);
				stream.Write(ms.GetBuffer(), 0, (int)pos);
			}
			stream.WriteByte(26);
			using (var ms = new MemoryStream())
			{
				Vector3Serializer.Serialize(ms, instance.Up);
				uint pos = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, pos);
				stream.Write(ms.GetBuffer(), 0, (int)pos);
			}
			stream.WriteByte(37);
			bw.Write(instance.FieldOfView);
			stream.WriteByte(45);
			bw.Write(instance.ViewToWorldScale);
			// Perspective is left out and restored by the reset in each deserializer. Every other
			// field, including a false HasTarget, is always written.
			if(instance.Type != CameraTransform5.CameraType.Perspective)
			{
				stream.WriteByte(48);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.Type);
			}
			stream.WriteByte(56);
			ProtocolParser.WriteBool(stream, instance.HasTarget);
			stream.WriteByte(66);
			using (var ms = new MemoryStream())
			{
				Vector3d.Serialize(ms, instance.Target);
				uint pos = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, pos);
				stream.Write(ms.GetBuffer(), 0, (int)pos);
			}
		}
		/// <summary>
		/// The result has no outer length prefix, which is the form Deserialize(byte[]) reads.
		/// </summary>
		public static byte[] SerializeToBytes(CameraSwitchback instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
