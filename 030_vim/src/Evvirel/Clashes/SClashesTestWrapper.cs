/*
 * Holds one clash test's status, counters, defaults and audit fields, and converts them to and
 * from the protocol buffer wire format using the SilentOrbit ProtocolParser helpers. Serialize
 * writes the properties as numbered fields. The Deserialize family reads those fields back into a
 * new instance or one the caller supplies. Deserialize(Stream) reads until the stream ends,
 * DeserializeLengthDelimited first reads a varint byte count, and DeserializeLength takes the
 * count from the caller. The byte-array overloads and SerializeToBytes wrap a MemoryStream around
 * the stream versions. All three readers repeat the same field table, so a new field must be added
 * to Serialize and to each loop.
 */
#pragma warning disable CS1591, CS0612, IDE1006

namespace Evvirel.Clashes
{

  public class SClashesTestWrapper
  {

    /// <summary>
    /// Properties map to protocol buffer fields 1 through 20 in declaration order. Strings are
    /// length-delimited and every other value is a varint. TestName is field 1, so its key byte is
    /// 1 &lt;&lt; 3 | 2 = 10.
    /// </summary>
    public string TestName { get; set; }

    /// <summary>
    /// Field 2, key byte 16 (2 &lt;&lt; 3 | 0). It is written as the ulong of the int, so a
    /// negative value is sign-extended into a ten-byte varint. The (int) cast on the read side then
    /// gives the same number back.
    /// </summary>
    public int ClashDetectionStatus { get; set; }

    public int IssueTrackerSyncStatus { get; set; }

    public string LockedBy { get; set; }

    /// <summary>
    /// Field 5, key byte 40. Like the other long counters, it passes through ulong casts both ways,
    /// so a negative value round-trips unchanged.
    /// </summary>
    public long ClashesCount { get; set; }

    public long GroupsCount { get; set; }

    public long ClashingCount { get; set; }

    public long ResolvedCount { get; set; }

    public long NewCount { get; set; }

    public long IssuesCount { get; set; }

    public string StampDefault { get; set; }

    public string AssigneeDefault { get; set; }

    public int PriorityDefault { get; set; }

    public string DeadlineDefault { get; set; }

    /// <summary>
    /// Field 15, the last one whose key fits in one byte (15 &lt;&lt; 3 = 120). It is stored as
    /// Ticks and rebuilt with new DateTime(ticks), which has DateTimeKind.Unspecified, so a Utc or
    /// Local kind set before writing is not kept.
    /// </summary>
    public System.DateTime CreatedDate { get; set; }

    /// <summary>
    /// Field 16 is the first field that needs a two-byte key. Serialize writes that key as an
    /// explicit byte pair, and the readers match it by field number after ReadKey.
    /// </summary>
    public string CreatedBy { get; set; }

    public System.DateTime LastClashRunDate { get; set; }

    public string LastClashRunBy { get; set; }

    public System.DateTime LastIssueSyncDate { get; set; }

    public string LastIssueSyncBy { get; set; }

    /// <summary>
    /// Reads until the stream ends, so the stream must hold exactly one message. Use the
    /// length-delimited reader when several messages follow each other.
    /// </summary>
    public static SClashesTestWrapper Deserialize(System.IO.Stream stream) { var instance = new SClashesTestWrapper(); Deserialize(stream, instance); return instance; }

    public static SClashesTestWrapper DeserializeLengthDelimited(System.IO.Stream stream)
    {
      var instance = new SClashesTestWrapper();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    /// <summary>
    /// Reads exactly length bytes from the current position; see the three-argument overload for
    /// the bounds checks.
    /// </summary>
    public static SClashesTestWrapper DeserializeLength(System.IO.Stream stream, int length)
    {
      var instance = new SClashesTestWrapper();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    /// <summary>
    /// The whole array is decoded as one message, and the MemoryStream is disposed afterwards.
    /// </summary>
    public static SClashesTestWrapper Deserialize(byte[] buffer)
    {
      var instance = new SClashesTestWrapper();
      using(var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Fills the given instance. Properties whose fields are absent from the buffer keep their
    /// current values instead of being reset.
    /// </summary>
    public static SClashesTestWrapper Deserialize(byte[] buffer, SClashesTestWrapper instance)
    {
      using(var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Fields may arrive in any order. A repeated field overwrites the earlier value, because every
    /// case assigns directly. The same instance is returned.
    /// </summary>
    public static SClashesTestWrapper Deserialize(System.IO.Stream stream, SClashesTestWrapper instance)
    {
      while (true)
      {
        // A clean end of stream at a key boundary ends the message. Running out of data inside a
        // value is left to the ProtocolParser read calls.
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;

        // A key byte below 128 holds a field number of 1 to 15 and its wire type, so these fields
        // are matched on the raw byte without decoding. A known field sent with another wire type
        // has a different byte (field 1 as a varint would be 8, not 10), so it drops to the
        // default branch.
        switch (keyByte)
        {
          case 10:
            instance.TestName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 16:
            instance.ClashDetectionStatus = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 24:
            instance.IssueTrackerSyncStatus = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 34:
            instance.LockedBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 40:
            instance.ClashesCount = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 48:
            instance.GroupsCount = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 56:
            instance.ClashingCount = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 64:
            instance.ResolvedCount = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 72:
            instance.NewCount = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 80:
            instance.IssuesCount = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 90:
            instance.StampDefault = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 98:
            instance.AssigneeDefault = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 104:
            instance.PriorityDefault = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 114:
            instance.DeadlineDefault = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 120:
            // new DateTime throws ArgumentOutOfRangeException if the decoded tick count is outside
            // the valid DateTime range.
            instance.CreatedDate = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
            continue;
          default:
            // ReadKey finishes decoding a multi-byte key from its first byte and returns the field
            // number and wire type.
            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              case 0:
                // Field number 0 is never valid in protocol buffers, so it signals a corrupt or
                // misaligned stream.
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              // Fields 16 to 20 are checked for the expected wire type as well as the number,
              // because their keys cannot be matched as a single byte.
              case 16:
              if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
              {
                instance.CreatedBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              }
              break;
              case 17:
              if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
              {
                instance.LastClashRunDate = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              }
              break;
              case 18:
              if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
              {
                instance.LastClashRunBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              }
              break;
              case 19:
              if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
              {
                instance.LastIssueSyncDate = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              }
              break;
              case 20:
              if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
              {
                instance.LastIssueSyncBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              }
              break;
              default:
                // Unknown field numbers are skipped according to their wire type, so data written
                // with extra fields still decodes.
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                break;
            }
            continue;
        }
      }

      return instance;
    }

    public static SClashesTestWrapper DeserializeLengthDelimited(System.IO.Stream stream, SClashesTestWrapper instance)
    {
      // The prefix is a varint count of the body bytes and does not include itself. For example,
      // prefix byte 5 read at position 0 leaves Position at 1, so endPosition is 6. The stream
      // must support Position.
      long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      long endPosition = length + stream.Position;
      // Stops at the counted end instead of the end of the stream, so any following data is left
      // for the next read.
      while(stream.Position < endPosition)
      {
        int keyByte = stream.ReadByte();
        // Here a missing byte throws instead of ending the loop, because the prefix promised more
        // data.
        if(keyByte == -1)
          throw new System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.TestName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 16:
            instance.ClashDetectionStatus = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 24:
            instance.IssueTrackerSyncStatus = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 34:
            instance.LockedBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 40:
            instance.ClashesCount = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 48:
            instance.GroupsCount = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 56:
            instance.ClashingCount = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 64:
            instance.ResolvedCount = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 72:
            instance.NewCount = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 80:
            instance.IssuesCount = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 90:
            instance.StampDefault = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 98:
            instance.AssigneeDefault = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 104:
            instance.PriorityDefault = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 114:
            instance.DeadlineDefault = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 120:
            instance.CreatedDate = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
            continue;
          default:
            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              case 0:
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              case 16:
              if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
              {
                instance.CreatedBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              }
              break;
              case 17:
              if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
              {
                instance.LastClashRunDate = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              }
              break;
              case 18:
              if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
              {
                instance.LastClashRunBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              }
              break;
              case 19:
              if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
              {
                instance.LastIssueSyncDate = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              }
              break;
              case 20:
              if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
              {
                instance.LastIssueSyncBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              }
              break;
              default:
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                break;
            }
            continue;
        }
      }

      // If a value runs past the declared end, Position lands beyond endPosition. That is caught
      // here after the loop and rejected instead of returning a partly overrun read.
      if(stream.Position != endPosition)
        throw new System.InvalidOperationException("Read past max limit");
      return instance;
    }

    public static SClashesTestWrapper DeserializeLength(System.IO.Stream stream, int length, SClashesTestWrapper instance)
    {
      // Any length prefix has already been consumed by the caller. The body starts at the current
      // Position, so the stream must support Position, and length 0 reads nothing.
      long endPosition = stream.Position + length;
      while(stream.Position < endPosition)
      {
        int keyByte = stream.ReadByte();
        if(keyByte == -1)
          throw new System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.TestName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 16:
            instance.ClashDetectionStatus = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 24:
            instance.IssueTrackerSyncStatus = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 34:
            instance.LockedBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 40:
            instance.ClashesCount = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 48:
            instance.GroupsCount = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 56:
            instance.ClashingCount = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 64:
            instance.ResolvedCount = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 72:
            instance.NewCount = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 80:
            instance.IssuesCount = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 90:
            instance.StampDefault = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 98:
            instance.AssigneeDefault = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 104:
            instance.PriorityDefault = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 114:
            instance.DeadlineDefault = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 120:
            instance.CreatedDate = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
            continue;
          default:
            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              case 0:
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              case 16:
              if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
              {
                instance.CreatedBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              }
              break;
              case 17:
              if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
              {
                instance.LastClashRunDate = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              }
              break;
              case 18:
              if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
              {
                instance.LastClashRunBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              }
              break;
              case 19:
              if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
              {
                instance.LastIssueSyncDate = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              }
              break;
              case 20:
              if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
              {
                instance.LastIssueSyncBy = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              }
              break;
              default:
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                break;
            }
            continue;
        }
      }

      // Same overrun check as the length-delimited reader: a value that crossed the given length
      // is rejected.
      if(stream.Position != endPosition)
        throw new System.InvalidOperationException("Read past max limit");
      return instance;
    }

    /// <summary>
    /// Writes fields in ascending number order and writes no length prefix of its own. Null strings
    /// are left out. Every numeric and date field is always written, even when it is zero, and a
    /// null instance throws NullReferenceException on the first property access.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, SClashesTestWrapper instance)
    {

      if(instance.TestName != null)
      {
        stream.WriteByte(10);
        // The string is encoded to UTF-8 and written by WriteBytes as a length-delimited value,
        // which is what ReadString expects on the other side.
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.TestName));
      }

      // Key byte 16 is field 2 as a varint. Numeric fields have no null check and are written even
      // when they hold 0.
      stream.WriteByte(16);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.ClashDetectionStatus);

      stream.WriteByte(24);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.IssueTrackerSyncStatus);

      if(instance.LockedBy != null)
      {
        stream.WriteByte(34);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.LockedBy));
      }

      stream.WriteByte(40);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.ClashesCount);

      stream.WriteByte(48);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.GroupsCount);

      stream.WriteByte(56);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.ClashingCount);

      stream.WriteByte(64);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.ResolvedCount);

      stream.WriteByte(72);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.NewCount);

      stream.WriteByte(80);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.IssuesCount);

      if(instance.StampDefault != null)
      {
        stream.WriteByte(90);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.StampDefault));
      }

      if(instance.AssigneeDefault != null)
      {
        stream.WriteByte(98);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.AssigneeDefault));
      }

      stream.WriteByte(104);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.PriorityDefault);

      if(instance.DeadlineDefault != null)
      {
        stream.WriteByte(114);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.DeadlineDefault));
      }

      stream.WriteByte(120);
      // Only Ticks are written, so DateTimeKind is lost. DateTime.MinValue is written as a single
      // zero byte.
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.CreatedDate.Ticks);

      if(instance.CreatedBy != null)
      {
        // Key for field 16, length-delimited: 16 << 3 | 2 = 130. As a varint that is bytes 130 and
        // 1, because the low seven bits are 2 with the continuation bit set, and the next byte
        // carries the remaining 1.
        stream.Write(new byte[]{130, 1}, 0, 2);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.CreatedBy));
      }

      // Key for field 17 as a varint: 17 << 3 = 136. It is encoded as bytes 136 and 1: the low
      // seven bits are 8, the continuation bit makes that 136, and the next byte carries 1.
      stream.Write(new byte[]{136, 1}, 0, 2);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.LastClashRunDate.Ticks);

      if(instance.LastClashRunBy != null)
      {
        // Key for field 18, length-delimited: 18 << 3 | 2 = 146, written as bytes 146 and 1.
        stream.Write(new byte[]{146, 1}, 0, 2);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.LastClashRunBy));
      }

      // Key for field 19 as a varint: 19 << 3 = 152, written as bytes 152 and 1. Like
      // LastClashRunDate, it is written even when unset.
      stream.Write(new byte[]{152, 1}, 0, 2);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.LastIssueSyncDate.Ticks);

      if(instance.LastIssueSyncBy != null)
      {
        // Key for field 20, length-delimited: 20 << 3 | 2 = 162, written as bytes 162 and 1. This
        // is the last field, matching the highest number the readers recognise.
        stream.Write(new byte[]{162, 1}, 0, 2);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.LastIssueSyncBy));
      }
    }

    /// <summary>
    /// Builds the whole message in memory and returns a copy of its bytes without a length prefix,
    /// ready for Deserialize(byte[]).
    /// </summary>
    public static byte[] SerializeToBytes(SClashesTestWrapper instance)
    {
      using (var ms = new System.IO.MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
