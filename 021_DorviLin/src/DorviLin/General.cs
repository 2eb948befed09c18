/*
 * Encodes AppConfig and MsgConnect in protocol-buffer format using ProtocolParser. Each type has
 * three read modes. Deserialize reads fields until the stream ends. DeserializeLengthDelimited
 * first reads a varint length, and DeserializeLength takes the length as an argument; both stop
 * exactly at the start Position plus that length and throw if a field runs past it. The byte-array
 * overloads wrap the buffer in a MemoryStream, unknown fields are skipped, MsgConnect nests
 * AppConfig as a length-prefixed message, and SerializeToBytes returns the encoded bytes.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

namespace DorviLin
{

#region Messages
public partial class AppConfig
{
	public AppType type { get; set; }
	public int major_version { get; set; }
	public int minor_version { get; set; }
	public string custom_id { get; set; }
}

public partial class AppConfig
{

	static public AppConfig Deserialize(System.IO.Stream stream)
	{
		var instance = new AppConfig();
		Deserialize(stream, instance);
		return instance;
	}

	static public AppConfig DeserializeLengthDelimited(System.IO.Stream stream)
	{
		var instance = new AppConfig();
		DeserializeLengthDelimited(stream, instance);
		return instance;
	}

	static public AppConfig DeserializeLength(System.IO.Stream stream, int length)
	{
		var instance = new AppConfig();
		DeserializeLength(stream, length, instance);
		return instance;
	}

	static public AppConfig Deserialize(byte[] buffer)
	{
		var instance = new AppConfig();
		using (var ms = new System.IO.MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}

	static public AppConfig Deserialize(byte[] buffer, AppConfig instance)
	{
		using (var ms = new System.IO.MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}

	static public AppConfig Deserialize(System.IO.Stream stream, AppConfig instance)
	{
		// Fields missing from the input keep these defaults. custom_id is not reset, so a reused
		// instance keeps its old value when that field is absent.
		instance.type = AppType.Unknown;
		instance.major_version = 1;
		instance.minor_version = 0;
		while (true)
		{
			// Here ReadByte returning -1 is the normal end of the message, because no length
			// bounds this mode.
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				break;
			// Each case is a whole one-byte key, (field << 3) | wire type: 8 is field 1 as a
			// varint and 34 is field 4 length-delimited. Keys of fields above 15 take more than
			// one byte and reach default.
			switch (keyByte)
			{
				case 8:
					instance.type = (AppType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				case 16:
					instance.major_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				case 24:
					instance.minor_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				case 34:
					instance.custom_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					continue;

				default:
					// ReadKey decodes the rest of a multi-byte key. Field 0 is not valid in
					// protobuf, so it signals a corrupt stream.
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
					continue;
			}
		}

		return instance;
	}

	static public AppConfig DeserializeLengthDelimited(System.IO.Stream stream, AppConfig instance)
	{
		instance.type = AppType.Unknown;
		instance.major_version = 1;
		instance.minor_version = 0;
		// The varint prefix sets the limit: a prefix of 5 read with Position ending at 10 gives a
		// limit of 15, and reading stops exactly there.
		long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
		long limit = stream.Position + length;
		while (true)
		{
			// A Position beyond limit means the last field overran the declared length; this
			// throws rather than reading into the following data.
			if (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Here the stream ending before limit is an error, unlike in the unbounded
				// Deserialize.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.type = (AppType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.major_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.minor_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.custom_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;

					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			else if (stream.Position == limit)
				break;
			else
				throw new System.InvalidOperationException("Read past max limit");
		}

		return instance;
	}

	static public AppConfig DeserializeLength(System.IO.Stream stream, int length, AppConfig instance)
	{
		instance.type = AppType.Unknown;
		instance.major_version = 1;
		instance.minor_version = 0;
		// Works like the length-delimited form, but the caller supplies the length, so no prefix
		// is read.
		long limit = stream.Position + length;
		while (true)
		{
			if (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.type = (AppType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.major_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.minor_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.custom_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;

					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			else if (stream.Position == limit)
				break;
			else
				throw new System.InvalidOperationException("Read past max limit");
		}

		return instance;
	}
	static public void Serialize(System.IO.Stream stream, AppConfig instance)
	{
		// type, major_version and minor_version are always written, even at their defaults.
		// custom_id is written only when non-null, as UTF-8 bytes with a varint length through
		// WriteBytes.
		stream.WriteByte(8);
		SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
		stream.WriteByte(16);
		SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.major_version);
		stream.WriteByte(24);
		SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.minor_version);
		if(instance.custom_id != null)
		{
			stream.WriteByte(34);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.custom_id));
		}
	}
	static public byte[] SerializeToBytes(AppConfig instance)
	{
		using (var ms = new System.IO.MemoryStream())
		{
			Serialize(ms, instance);
            // ToArray copies only the bytes written, not the stream's whole internal buffer.
            return ms.ToArray();
		}
	}

}

public partial class MsgConnect
{

	static public MsgConnect Deserialize(System.IO.Stream stream)
	{
		var instance = new MsgConnect();
		Deserialize(stream, instance);
		return instance;
	}

	static public MsgConnect DeserializeLengthDelimited(System.IO.Stream stream)
	{
		var instance = new MsgConnect();
		DeserializeLengthDelimited(stream, instance);
		return instance;
	}

	static public MsgConnect DeserializeLength(System.IO.Stream stream, int length)
	{
		var instance = new MsgConnect();
		DeserializeLength(stream, length, instance);
		return instance;
	}

	static public MsgConnect Deserialize(byte[] buffer)
	{
		var instance = new MsgConnect();
		using (var ms = new System.IO.MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}

	static public MsgConnect Deserialize(byte[] buffer, MsgConnect instance)
	{
		using (var ms = new System.IO.MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}

	/// <summary>
	/// Returns false for key bytes it does not handle so the caller skips them; both the unbounded
	/// reader and readUntil use it.
	/// </summary>
	static bool readField(System.IO.Stream stream, int keyByte, MsgConnect instance)
	{
		switch (keyByte)
		{
			case 10:
				// A repeated config field reuses the existing instance. Its type and versions are
				// reset to their defaults and read again, while custom_id keeps its old value
				// unless the field is present.
				if (instance.config == null)
					instance.config = AppConfig.DeserializeLengthDelimited(stream);
				else
					AppConfig.DeserializeLengthDelimited(stream, instance.config);
				return true;
			case 16:
				instance.router_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
				return true;
			case 24:
				instance.connect = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
				return true;
			case 32:
				instance.master = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
				return true;
			case 42:
				instance.environment = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
				return true;
		}
		return false;
	}

	static void skipField(System.IO.Stream stream, int keyByte)
	{
		var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
		if (key.Field == 0)
			throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
		SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
	}

	/// <summary>
	/// Unlike AppConfig, MsgConnect fields are not reset before reading, so a reused instance keeps
	/// its values for any absent field.
	/// </summary>
	static public MsgConnect Deserialize(System.IO.Stream stream, MsgConnect instance)
	{
		while (true)
		{
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				break;
			if (!readField(stream, keyByte, instance))
				skipField(stream, keyByte);
		}

		return instance;
	}

	static public MsgConnect DeserializeLengthDelimited(System.IO.Stream stream, MsgConnect instance)
	{
		long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
		return readUntil(stream, stream.Position + length, instance);
	}

	static public MsgConnect DeserializeLength(System.IO.Stream stream, int length, MsgConnect instance)
	{
		return readUntil(stream, stream.Position + length, instance);
	}

	/// <summary>
	/// Shared by both bounded readers; it stops exactly at limit and throws on an early end or an
	/// overrun.
	/// </summary>
	static MsgConnect readUntil(System.IO.Stream stream, long limit, MsgConnect instance)
	{
		while (true)
		{
			if (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				if (!readField(stream, keyByte, instance))
					skipField(stream, keyByte);
			}
			else if (stream.Position == limit)
				break;
			else
				throw new System.InvalidOperationException("Read past max limit");
		}

		return instance;
	}

	static public void Serialize(System.IO.Stream stream, MsgConnect instance)
	{
		if (instance.config != null)
		{
			stream.WriteByte(10);
			// The nested config is written to a temporary stream first because its length has to
			// be written before its bytes.
			using (var ms = new System.IO.MemoryStream())
			{
				AppConfig.Serialize(ms, instance.config);
				uint length = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
				// GetBuffer avoids a copy. Only the first length bytes are valid, which is why the
				// count is passed.
				stream.Write(ms.GetBuffer(), 0, (int)length);
			}
		}
		stream.WriteByte(16);
		SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.router_id);
		stream.WriteByte(24);
		SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.connect);
		stream.WriteByte(32);
		SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.master);
		if (instance.environment != null)
		{
			stream.WriteByte(42);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.environment));
		}
	}
	static public byte[] SerializeToBytes(MsgConnect instance)
	{
		using (var ms = new System.IO.MemoryStream())
		{
			Serialize(ms, instance);
            return ms.ToArray();
		}
	}

}
#endregion

}

#pragma warning restore 1591, 0612, 3021
#endregion Designer generated code
