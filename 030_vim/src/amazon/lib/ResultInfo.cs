/*
 * Carries an operation's outcome code, a message, a user-facing message and an optional exception,
 * and reads and writes the code and both messages in protocol buffer wire format through the
 * ProtocolParser helpers. Negative codes count as errors and non-negative codes as success, and
 * the predicates look only at res. Every Deserialize entry point first resets res to Result.Ok,
 * then hands each key byte to ReadField and skips any field it does not recognise. The stream and
 * byte-array forms read to the end of input, while the length forms stop at a computed position.
 * Serialize writes only set values, and the exception is never written.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.IO;
using System.Text;

namespace amazon.lib
{
  public static class VibExtensions
  {
    /// <summary>
    /// Empties the builder by setting Length to zero and returns the same instance so calls can be
    /// chained.
    /// </summary>
    public static StringBuilder Clear(this StringBuilder builder)
    {
      builder.Length = 0;
      return builder;
    }
  }
}

namespace amazon.lib
{
	public struct ResultInfo
	{

		/// <summary>
		/// Built with an initializer rather than the constructor, so info and user_info stay null
		/// and Serialize writes neither string.
		/// </summary>
		public static readonly ResultInfo Ok = new ResultInfo { res = Result.Ok };
		// 009: a project update that could not be applied
		public static ResultInfo ErrorApplyProjectUpdates => new ResultInfo(Result.Error, "Error applying project updates");
  /// <summary>
  /// The message falls back to the exception's Message and then to an empty string, and user_info
  /// starts as a copy of it; e.g. (Result.Error, null, an exception with Message "timeout") gives
  /// info and user_info both "timeout".
  /// </summary>
  public ResultInfo(Result _res, string info = null, Exception ex = null)
    : this()
  {
    res = _res;
    this.info = info ?? (ex?.Message) ?? string.Empty;
    this.user_info = this.info;
    this.ex = ex;
  }
  public Exception ex;

  public Result res { get; set; }
  public string info { get; set; }
  public string user_info { get; set; }

  /// <summary>
  /// Returns info when user_info is null or empty.
  /// </summary>
  public string UserInfo { get => string.IsNullOrEmpty(user_info) ? info : user_info; }
  /// <summary>
  /// Example: res Error, info "Disk full" and user_info equal to info give "res=Error, msg=Disk
  /// full"; the user text is appended only when it differs from info.
  /// </summary>
  public override string ToString() {
    string s = $"res={res}";
    if (!string.IsNullOrEmpty(info)) s += ", msg="+info;
    if (!string.IsNullOrEmpty(user_info) && user_info != info) s += ", user_info="+user_info;
    return s;
  }

  public bool IsOk => res == Result.Ok;
  /// <summary>A failure (a negative code; 009).</summary>
  public bool IsError => (int)res < 0;
  /// <summary>The result of a request that found no internet connection (009 compares its res).</summary>
  public static readonly ResultInfo Error_NoInternet = new ResultInfo(Result.Offline);
  public bool IsSucceeded => (int)res >= 0;
  public bool IsOkOrNoChanges => (int)res == 0 || res == Result.NoChanges;
  public bool IsUserCancel => res == Result.UserCancel;
  /// <summary>A user's cancel (the clash sync process records it for a stopped test).</summary>
  public static ResultInfo CreateCanceled() => new ResultInfo(Result.UserCancel);
  public static ResultInfo CreateOk() => new ResultInfo(Result.Ok);
  /// <summary>An error whose text is format filled with args.</summary>
  public static ResultInfo Err(string format, params object[] args) => new ResultInfo(Result.Error, string.Format(format, args));
  /// <summary>An operation stopped before its end (009 logs it).</summary>
  public bool IsInterrupt => res == Result.Interrupted;
  /// <summary>The user's access to the project was taken away (009 stops syncing its issues).</summary>
  public bool IsRepiningAccess => res == Result.AccessDenied || res == Result.NoAccess || res == Result.Forbidden;
  public static ResultInfo FromException(System.Exception e, string text = null) {
    return ralveto.Utils.parseException(e, text);
  }

  public static ResultInfo Deserialize(Stream stream) {
    var instance = new ResultInfo();
    Deserialize(stream, ref instance);
    return instance;
  }

  public static ResultInfo DeserializeLengthDelimited(Stream stream) {
    var instance = new ResultInfo();
    DeserializeLengthDelimited(stream, ref instance);
    return instance;
  }

  public static ResultInfo DeserializeLength(Stream stream, int length) {
    var instance = new ResultInfo();
    DeserializeLength(stream, length, ref instance);
    return instance;
  }

  public static ResultInfo Deserialize(byte[] buffer) {
    var instance = new ResultInfo();
    using (var ms = new MemoryStream(buffer))
      Deserialize(ms, ref instance);
    return instance;
  }

  /// <summary>
  /// Fills the caller's instance, so its fields absent from the buffer keep their earlier values,
  /// except res.
  /// </summary>
  public static ResultInfo Deserialize(byte[] buffer, ref ResultInfo instance) {
    using (var ms = new MemoryStream(buffer))
      Deserialize(ms, ref instance);
    return instance;
  }

  public static ResultInfo Deserialize(Stream stream, ref ResultInfo instance) {
    // Only res is reset; info and user_info of a passed-in instance survive unless the stream
    // carries fields 2 or 3.
    instance.res = Result.Ok;
    while (true) {
      int keyByte = stream.ReadByte();
      if (keyByte == -1)
        break;
      if (!ReadField(stream, keyByte, ref instance)) {
        // An unrecognised first byte is re-read as a full key with field number and wire type so
        // the whole field can be skipped; field number 0 cannot occur in valid data.
        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        ProtocolParser.SkipKey(stream, key);
      }
    }
    return instance;
  }

  public static ResultInfo DeserializeLengthDelimited(Stream stream, ref ResultInfo instance) {
    instance.res = Result.Ok;
    // The varint length prefix is turned into an absolute end position, so the stream must support
    // Position.
    long limit = ProtocolParser.ReadUInt32(stream);
    limit += stream.Position;
    return ReadUntil(stream, limit, ref instance);
  }

  public static ResultInfo DeserializeLength(Stream stream, int length, ref ResultInfo instance) {
    instance.res = Result.Ok;
    long limit = stream.Position + length;
    return ReadUntil(stream, limit, ref instance);
  }

  static ResultInfo ReadUntil(Stream stream, long limit, ref ResultInfo instance) {
    while (true) {
      // Reading must land exactly on the limit; overshooting means a field ran across the
      // boundary, and input ending before it raises EndOfStreamException.
      if (stream.Position >= limit) {
        if (stream.Position == limit)
          break;
        throw new InvalidOperationException("Read past max limit");
      }
      int keyByte = stream.ReadByte();
      if (keyByte == -1)
        throw new EndOfStreamException();
      if (!ReadField(stream, keyByte, ref instance)) {
        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        ProtocolParser.SkipKey(stream, key);
      }
    }
    return instance;
  }

  static bool ReadField(Stream stream, int keyByte, ref ResultInfo instance) {
    // Key bytes follow the protocol buffer rule (field << 3) | wire type: 8 is field 1 as a
    // varint, 18 and 26 are fields 2 and 3 as length-delimited strings. Keys longer than one byte
    // fall to default and the caller skips them.
    switch (keyByte) {
      case 8:
        instance.res = (Result)ProtocolParser.ReadUInt64(stream);
        return true;
      case 18:
        instance.info = ProtocolParser.ReadString(stream);
        return true;
      case 26:
        instance.user_info = ProtocolParser.ReadString(stream);
        return true;
      default:
        return false;
    }
  }

  public static void Serialize(Stream stream, ResultInfo instance) {
    // A zero code is left out of the output.
    if ((int)instance.res != 0) {
      stream.WriteByte(8);
      ProtocolParser.WriteUInt64(stream, (ulong)instance.res);
    }
    // A null string is left out while an empty one is still written, so a round trip keeps null
    // and empty apart.
    if (instance.info != null) {
      stream.WriteByte(18);
      ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.info));
    }
    if (instance.user_info != null) {
      stream.WriteByte(26);
      ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.user_info));
    }
  }

  public static byte[] SerializeToBytes(ResultInfo instance) {
    using (var ms = new MemoryStream()) {
      Serialize(ms, instance);
      return ms.ToArray();
    }
  }
	}
}
