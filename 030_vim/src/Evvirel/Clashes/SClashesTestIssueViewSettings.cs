/*
 * Defines clash-issue view settings as three nested value types, each with protocol buffer wire
 * format encoders and decoders built on SilentOrbit's ProtocolParser. The outer struct holds
 * colour, zoom, box, camera and sync values plus a ScreenshotSettings, which in turn holds an
 * AppearenceStruct. Serialize writes each field as a one-byte key followed by its value. It embeds
 * a child by serializing it into a MemoryStream and writing a varint length before the child's
 * bytes. On the way back, each Deserialize dispatches on the key byte and hands the nested field
 * to the child's DeserializeLengthDelimited, which reads exactly the prefixed length from the
 * shared stream. Every decoder takes the instance by ref and only overwrites fields it finds, so
 * decoding into an existing value merges into it rather than resetting it.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace Evvirel.Clashes
{
  /// <summary>
  /// Being a struct, every assignment, return or by-value argument copies all fields, including the
  /// nested ScreenshotSettings and its AppearenceStruct, so editing a copy leaves the original
  /// unchanged.
  /// </summary>
  public struct SClashesTestIssueViewSettings
  {
    /// <summary>
    /// Each member has an explicit value from 0 to 3, so casting to or from int gives the same
    /// number even if the members are reordered.
    /// </summary>
    public enum UpdateScreenshotEnum
    {
      Changed = 0,
      All = 1,
      ChangedExceptManual = 2,
      None = 3
    }
    /// <summary>
    /// Wire layout used by the encoders below: field 1 is Appearence (length-delimited), fields 2
    /// to 7 are varints, field 8 is MapZoomFactor as fixed 32-bit, and fields 9 and 10 are varints.
    /// </summary>
    public struct ScreenshotSettings
    {
      /// <summary>
      /// Wire layout: field 1 is Type as a varint, field 2 is the GUID as a length-delimited byte
      /// run, and field 3 is AtName as a UTF-8 string.
      /// </summary>
      public struct AppearenceStruct
      {
        /// <summary>
        /// Hidden from the debugger so that only the Type property shows in watch windows, not the
        /// field and the property twice.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private int _type;
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private string _at_name;
        /// <summary>
        /// AtGUID is the only stored form of the identifier. Atguid below is a byte view computed
        /// from it on each access, so wire field 2 always reads and writes through this field.
        /// </summary>
        public System.Guid AtGUID;
        public int Type
        {
          get => _type;
          set => _type = value;
        }

        public string AtName
        {
          get => _at_name;
          set => _at_name = value;
        }

        /// <summary>
        /// No array is kept. The getter converts AtGUID with Utils.toBytes on every call, and the
        /// setter replaces AtGUID with Utils.fromBytes of the given bytes, so the encoders see a
        /// fresh conversion each time.
        /// </summary>
        public byte[] Atguid
        {
          get => global::Evvirel.Clashes.Utils.toBytes(AtGUID);
          set => AtGUID = global::Evvirel.Clashes.Utils.fromBytes(value);
        }
        /// <summary>
        /// Starts from default (Type 0, AtName null) and reads fields until the stream reports end
        /// of data, so the stream must hold this message and nothing after it.
        /// </summary>
        public static global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct Deserialize(global::System.IO.Stream stream) {
          global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct instance = default;
          Deserialize(stream, ref instance);
          return instance;
        }

        /// <summary>
        /// Starts from default and expects a varint byte count before the fields, as written when
        /// this struct is embedded in ScreenshotSettings.
        /// </summary>
        public static global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct DeserializeLengthDelimited(global::System.IO.Stream stream) {
          global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct instance = default;
          DeserializeLengthDelimited(stream, ref instance);
          return instance;
        }

        /// <summary>
        /// For a caller that already knows the byte count of the fields, which here is not read
        /// from the stream.
        /// </summary>
        public static global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct DeserializeLength(global::System.IO.Stream stream, int length)
        {
          global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct instance = default;
          DeserializeLength(stream, length, ref instance);
          return instance;
        }

        /// <summary>
        /// Wraps the buffer in a MemoryStream and reads to its end, so the whole array must be one
        /// message.
        /// </summary>
        public static global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct Deserialize(byte[] buffer) {
          global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct instance = default;
          using (var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, ref instance);
          return instance;
        }

        /// <summary>
        /// Merges the buffer into the caller's instance: fields present in the bytes overwrite,
        /// others keep their current values. The returned struct is a copy of the updated instance.
        /// </summary>
        public static global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct Deserialize(byte[] buffer, ref global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct instance) {
          using (var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, ref instance);
          return instance;
        }

        /// <summary>
        /// Reads key bytes until ReadByte returns -1. A field that appears twice ends up with the
        /// last value read.
        /// </summary>
        public static global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct Deserialize(global::System.IO.Stream stream, ref global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct instance) {
            while (true)
            {
                // Only one byte is read here. Keys for the known fields all fit in one byte
                // (values below 128), so they match the cases directly, and longer keys are
                // completed in the default branch.
                int keyByte = stream.ReadByte();
                // Running out of data between fields is the normal way this overload stops. The
                // bounded overloads below treat the same event as an error.
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // 8 is (1 << 3) | 0: field 1 with varint wire type.
                    case 8:
                      // The unchecked cast keeps the low 32 bits. A negative Type written as a
                      // sign-extended 64-bit value, such as -1 sent as 0xFFFFFFFFFFFFFFFF, comes
                      // back as -1, while 4294967297 would come back as 1.
                      instance.Type = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                      break;
                    // 18 is (2 << 3) | 2: field 2, length-delimited. The bytes pass through the
                    // Atguid setter into AtGUID.
                    case 18:
                      instance.Atguid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                      break;
                    // 26 is (3 << 3) | 2: field 3, length-delimited, decoded as a string.
                    case 26:
                      instance.AtName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                      break;
                    // Reached for unknown fields, for keys longer than one byte, and for a known
                    // field number sent with another wire type (for example 9, field 1 as fixed
                    // 64-bit). All of these are read as a full key and then skipped.
                    default:
                      var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                      // Field number 0 is never valid in this format, so seeing it means the
                      // reader has lost its place in the byte stream.
                      if (key.Field == 0)
                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                      // Skips the value according to the key's wire type, so later fields are
                      // still read correctly.
                      global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                      break;
                }
            }
          // Returns a copy; the caller's ref variable already holds the same values.
          return instance;
        }

        public static global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct DeserializeLengthDelimited(global::System.IO.Stream stream, ref global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct instance) {
          // The varint byte count comes first. Adding stream.Position turns it into an absolute
          // end offset, so the stream must support Position.
          long length = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
          // Example: the bytes 03 08 05 … read from offset 10 give count 3. After the varint
          // Position is 11, so the limit is 14, and the three bytes 08 05 … at offsets 11 to 13
          // are parsed.
          length += stream.Position;
          while (true) {
            // The limit is checked only before each key. A value that runs past it is read whole
            // and then caught by the check below.
            if (stream.Position < length) {
              int keyByte = stream.ReadByte();
              // The stream ended before the declared count was consumed, so the data is truncated.
              if (keyByte == -1)
                throw new global::System.IO.EndOfStreamException();
              switch (keyByte) {
                    case 8:
                      instance.Type = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                      break;
                    case 18:
                      instance.Atguid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                      break;
                    case 26:
                      instance.AtName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                      break;
                    default:
                      var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                      if (key.Field == 0)
                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                      global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                      break;
              }
            } else {
              // Landing exactly on the limit is the only successful exit, which leaves the stream
              // positioned on the parent's next key.
              if (stream.Position == length)
                break;

              // Position went past the limit, meaning a field's value crossed the declared
              // boundary; the count and the content disagree.
              throw new global::System.InvalidOperationException("Read past max limit");
            }
          }
          return instance;
        }

        public static global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct DeserializeLength(global::System.IO.Stream stream, int length, ref global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct instance) {
          // Same bounded loop as the length-prefixed overload, but the count comes from the caller
          // instead of the stream.
          long endPosition = stream.Position + length;
          while (true) {
            if (stream.Position < endPosition) {
              int keyByte = stream.ReadByte();
              if (keyByte == -1)
                throw new global::System.IO.EndOfStreamException();
              switch (keyByte) {
                    case 8:
                      instance.Type = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                      break;
                    case 18:
                      instance.Atguid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                      break;
                    case 26:
                      instance.AtName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                      break;
                    default:
                      var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                      if (key.Field == 0)
                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                      global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                      break;
              }
            } else {
              if (stream.Position == endPosition)
                break;

              throw new global::System.InvalidOperationException("Read past max limit");
            }
          }
          return instance;
        }

        /// <summary>
        /// Fields are written in order 1, 2, 3. Type is always written, even when it is 0, so the
        /// output is never empty.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct instance)
        {
          // Key 8 for field 1 as a varint. The int is sign-extended to ulong, so a negative Type
          // takes ten bytes and decodes back to the same int.
          stream.WriteByte(8);
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.Type);
          // Field 2 is written only when the getter returns non-null. When present, it carries
          // whatever bytes Utils.toBytes produced from AtGUID.
          if (instance.Atguid != null)
          {
            stream.WriteByte(18);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.Atguid);
          }
          // A null AtName writes nothing, so decoding gives null again; an empty name still writes
          // key 26 with a zero length.
          if (instance.AtName != null)
          {
            stream.WriteByte(26);
            // Encoded to UTF-8 and written as a length-delimited byte run, which ReadString in the
            // decoders reads back.
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.AtName));
          }
        }

        /// <summary>
        /// ToArray returns exactly the bytes written, without the spare capacity of the
        /// MemoryStream's buffer.
        /// </summary>
        public static byte[] SerializeToBytes(global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct instance) {
          using (var ms = new global::System.IO.MemoryStream())
          {
            Serialize(ms, instance);
            return ms.ToArray();
          }
        }
      }
      /// <summary>
      /// A public field rather than a property so the decoders can pass it by ref to
      /// AppearenceStruct.DeserializeLengthDelimited; a property cannot be passed by ref in C#.
      /// </summary>
      public AppearenceStruct Appearence;

      /// <summary>
      /// Wire field 2, varint. Negative values round-trip through the same sign-extension and
      /// truncating cast as Type.
      /// </summary>
      public int ClashColors { get; set; }

      public bool TransparentA { get; set; }

      public bool TransparentB { get; set; }

      public int View { get; set; }

      public bool Grids { get; set; }

      public bool MapRooms { get; set; }

      /// <summary>
      /// Wire field 8 with fixed 32-bit wire type: four bytes read and written by BinaryReader and
      /// BinaryWriter rather than by a varint.
      /// </summary>
      public float MapZoomFactor { get; set; }

      public int Isolation { get; set; }

      public bool IsApplySectionBox { get; set; }
      /// <summary>
      /// Starts from default and reads to end of stream; Appearence starts from its default and is
      /// filled by the nested decoder.
      /// </summary>
      public static global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings Deserialize(global::System.IO.Stream stream) {
        global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings instance = default;
        Deserialize(stream, ref instance);
        return instance;
      }

      /// <summary>
      /// Expects a varint byte count first. The outer struct uses this form when it decodes its
      /// field 8.
      /// </summary>
      public static global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings DeserializeLengthDelimited(global::System.IO.Stream stream) {
        global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings instance = default;
        DeserializeLengthDelimited(stream, ref instance);
        return instance;
      }

      public static global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings DeserializeLength(global::System.IO.Stream stream, int length)
      {
        global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings instance = default;
        DeserializeLength(stream, length, ref instance);
        return instance;
      }

      public static global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings Deserialize(byte[] buffer) {
        global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings instance = default;
        using (var ms = new global::System.IO.MemoryStream(buffer))
          Deserialize(ms, ref instance);
        return instance;
      }

      /// <summary>
      /// Merges the buffer's fields into the given instance. Appearence is merged too, not
      /// replaced, because the nested decoder receives it by ref.
      /// </summary>
      public static global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings Deserialize(byte[] buffer, ref global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings instance) {
        using (var ms = new global::System.IO.MemoryStream(buffer))
          Deserialize(ms, ref instance);
        return instance;
      }

      /// <summary>
      /// The loop ends at end of stream, as in AppearenceStruct.Deserialize. Here a BinaryReader
      /// over the same stream handles the float field.
      /// </summary>
      public static global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings Deserialize(global::System.IO.Stream stream, ref global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings instance) {
        // The reader is never disposed, since disposing it would also close the caller's stream.
        // It is used only for ReadSingle on the shared stream.
        System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(stream);
        while (true)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            break;
          switch (keyByte)
          {
            // 10 is (1 << 3) | 2: field 1, length-delimited. The nested decoder reads its own
            // length prefix and stops exactly at the end of the embedded bytes.
            case 10:
              // Passing instance.Appearence by ref means repeated field 1 entries merge into one
              // AppearenceStruct instead of the last one replacing the rest.
              instance.Appearence = global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct.DeserializeLengthDelimited(stream, ref instance.Appearence);
              break;
            case 16:
              // 16 is field 2, varint. The ReadUInt64 result is truncated to int.
              instance.ClashColors = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              break;
            case 24:
              // 24, 32, 48 and 56 are fields 3, 4, 6 and 7 with varint wire type, read as
              // booleans.
              instance.TransparentA = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              break;
            case 32:
              instance.TransparentB = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              break;
            case 40:
              instance.View = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              break;
            case 48:
              instance.Grids = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              break;
            case 56:
              instance.MapRooms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              break;
            // 69 is (8 << 3) | 5: field 8, fixed 32-bit. The four bytes that follow are read as a
            // little-endian float.
            case 69:
              instance.MapZoomFactor = binaryReader.ReadSingle();
              break;
            // 72 and 80 are fields 9 and 10 with varint wire type.
            case 72:
              instance.Isolation = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              break;
            case 80:
              instance.IsApplySectionBox = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              break;
            default:
              // Unknown, multi-byte or mismatched-wire-type keys are skipped after the field-0
              // check, so extra fields in newer data do not stop parsing.
              var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
              if (key.Field == 0)
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

              global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              break;
          }
        }
        return instance;
      }

      /// <summary>
      /// Bounded decoder used by the outer struct for field 8. It reads the varint count, adds the
      /// current position, and must end exactly at that offset.
      /// </summary>
      public static global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings DeserializeLengthDelimited(global::System.IO.Stream stream, ref global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings instance) {
        System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(stream);
        long length = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
        // Example: a count of 20 read so that Position is 50 afterwards gives a limit of 70;
        // Appearence and the scalar fields must together end at offset 70.
        length += stream.Position;
        while (true) {
          if (stream.Position < length) {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
              throw new global::System.IO.EndOfStreamException();
            switch (keyByte) {
              case 10:
                // The nested AppearenceStruct decoder has its own inner limit, which must lie
                // within this outer one; otherwise the outer check below fails after it returns.
                instance.Appearence = global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct.DeserializeLengthDelimited(stream, ref instance.Appearence);
                break;
              case 16:
                instance.ClashColors = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
              case 24:
                instance.TransparentA = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                break;
              case 32:
                instance.TransparentB = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                break;
              case 40:
                instance.View = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
              case 48:
                instance.Grids = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                break;
              case 56:
                instance.MapRooms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                break;
              case 69:
                // ReadSingle consumes exactly four bytes, so Position stays consistent with the
                // limit check.
                instance.MapZoomFactor = binaryReader.ReadSingle();
                break;
              case 72:
                instance.Isolation = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
              case 80:
                instance.IsApplySectionBox = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                break;
              default:
                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                if (key.Field == 0)
                  throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                break;
            }
          } else {
            // An exact match ends the loop normally. Anything past it means a field crossed the
            // declared boundary.
            if (stream.Position == length)
              break;

            throw new global::System.InvalidOperationException("Read past max limit");
          }
        }
        return instance;
      }

      /// <summary>
      /// Same as DeserializeLengthDelimited but with the byte count supplied by the caller, so no
      /// prefix is read from the stream.
      /// </summary>
      public static global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings DeserializeLength(global::System.IO.Stream stream, int length, ref global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings instance) {
        System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(stream);
        // endPosition is absolute. With Position 100 and length 12 the loop must stop at offset
        // 112.
        long endPosition = stream.Position + length;
        while (true) {
          if (stream.Position < endPosition) {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
              throw new global::System.IO.EndOfStreamException();
            switch (keyByte) {
              case 10:
                instance.Appearence = global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct.DeserializeLengthDelimited(stream, ref instance.Appearence);
                break;
              case 16:
                instance.ClashColors = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
              case 24:
                instance.TransparentA = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                break;
              case 32:
                instance.TransparentB = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                break;
              case 40:
                instance.View = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
              case 48:
                instance.Grids = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                break;
              case 56:
                instance.MapRooms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                break;
              case 69:
                instance.MapZoomFactor = binaryReader.ReadSingle();
                break;
              case 72:
                instance.Isolation = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
              case 80:
                instance.IsApplySectionBox = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                break;
              default:
                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                if (key.Field == 0)
                  throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                break;
            }
          } else {
            if (stream.Position == endPosition)
              break;

            throw new global::System.InvalidOperationException("Read past max limit");
          }
        }
        return instance;
      }

      /// <summary>
      /// Writes fields 1 to 10 in order. Every field is written even when it holds its default
      /// value, so decoding gives back the same values.
      /// </summary>
      public static void Serialize(global::System.IO.Stream stream, global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings instance)
      {
        // BinaryWriter is used only for the float field and is not disposed, since disposing it
        // would close the caller's stream.
        System.IO.BinaryWriter binaryWriter = new System.IO.BinaryWriter(stream);
        // Key 10 for field 1, length-delimited, followed by the varint length and then the bytes.
        stream.WriteByte(10);
        // The child is serialized into a scratch MemoryStream first, because its length must be
        // written before its bytes.
        using (var msAppearence = new global::System.IO.MemoryStream())
        {
          global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct.Serialize(msAppearence, instance.Appearence);
          // Example: if Appearence serializes to 23 bytes, the varint 23 is written, then those 23
          // bytes.
          uint lengthAppearence = (uint) msAppearence.Length;
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthAppearence);
          // GetBuffer returns the whole internal array, which can be longer than the data, so only
          // the first lengthAppearence bytes are copied.
          stream.Write(msAppearence.GetBuffer(), 0, (int) lengthAppearence);
        }
        stream.WriteByte(16);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.ClashColors);
        stream.WriteByte(24);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.TransparentA);
        stream.WriteByte(32);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.TransparentB);
        stream.WriteByte(40);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.View);
        stream.WriteByte(48);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.Grids);
        stream.WriteByte(56);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.MapRooms);
        // Key 69 for field 8, fixed 32-bit. The writer emits four bytes, matching ReadSingle in
        // the decoders.
        stream.WriteByte(69);
        binaryWriter.Write(instance.MapZoomFactor);
        stream.WriteByte(72);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.Isolation);
        stream.WriteByte(80);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.IsApplySectionBox);
      }

      public static byte[] SerializeToBytes(global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings instance) {
        using (var ms = new global::System.IO.MemoryStream())
        {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
    }
    /// <summary>
    /// Backing fields are hidden from the debugger so that only the public properties below show.
    /// </summary>
    [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private int _clash_color_selection_a;
    [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private int _clash_color_selection_b;
    [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private int _clash_color_resolved_ignored;
    /// <summary>
    /// Wire field 4, fixed 32-bit float.
    /// </summary>
    [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private float _default_zoom_factor;
    /// <summary>
    /// Wire field 5, fixed 32-bit float.
    /// </summary>
    [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private float _default_box_size;
    [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private bool _height_is_defined_by_neigboring_levels;
    [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private int _default_camera_angle;
    /// <summary>
    /// A public field so the decoders can pass it by ref to
    /// ScreenshotSettings.DeserializeLengthDelimited and merge into it.
    /// </summary>
    public global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings IssueScreenshotSettings;
    [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private int _sync_update_screenshot;
    [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private int _sync_update_view;
    public int ClashColorSelectionA
    {
      get => _clash_color_selection_a;
      set => _clash_color_selection_a = value;
    }

    public int ClashColorSelectionB
    {
      get => _clash_color_selection_b;
      set => _clash_color_selection_b = value;
    }

    public int ClashColorResolvedIgnored
    {
      get => _clash_color_resolved_ignored;
      set => _clash_color_resolved_ignored = value;
    }

    public float DefaultZoomFactor
    {
      get => _default_zoom_factor;
      set => _default_zoom_factor = value;
    }

    public float DefaultBoxSize
    {
      get => _default_box_size;
      set => _default_box_size = value;
    }

    public bool HeightIsDefinedByNeigboringLevels
    {
      get => _height_is_defined_by_neigboring_levels;
      set => _height_is_defined_by_neigboring_levels = value;
    }

    public int DefaultCameraAngle
    {
      get => _default_camera_angle;
      set => _default_camera_angle = value;
    }

    /// <summary>
    /// A plain int: any value read from the wire is stored as is, with no check against a range.
    /// </summary>
    public int SyncUpdateScreenshot
    {
      get => _sync_update_screenshot;
      set => _sync_update_screenshot = value;
    }

    public int SyncUpdateView
    {
      get => _sync_update_view;
      set => _sync_update_view = value;
    }
    /// <summary>
    /// Starts from default and reads to end of stream. The stream must contain only this message.
    /// </summary>
    public static global::Evvirel.Clashes.SClashesTestIssueViewSettings Deserialize(global::System.IO.Stream stream) {
      global::Evvirel.Clashes.SClashesTestIssueViewSettings instance = default;
      Deserialize(stream, ref instance);
      return instance;
    }

    /// <summary>
    /// Expects a varint byte count first and stops exactly at it, so several framed messages can
    /// follow one another in a stream.
    /// </summary>
    public static global::Evvirel.Clashes.SClashesTestIssueViewSettings DeserializeLengthDelimited(global::System.IO.Stream stream) {
      global::Evvirel.Clashes.SClashesTestIssueViewSettings instance = default;
      DeserializeLengthDelimited(stream, ref instance);
      return instance;
    }

    public static global::Evvirel.Clashes.SClashesTestIssueViewSettings DeserializeLength(global::System.IO.Stream stream, int length)
    {
      global::Evvirel.Clashes.SClashesTestIssueViewSettings instance = default;
      DeserializeLength(stream, length, ref instance);
      return instance;
    }

    public static global::Evvirel.Clashes.SClashesTestIssueViewSettings Deserialize(byte[] buffer) {
      global::Evvirel.Clashes.SClashesTestIssueViewSettings instance = default;
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, ref instance);
      return instance;
    }

    /// <summary>
    /// Merges the buffer into the caller's instance, including a by-ref merge of
    /// IssueScreenshotSettings and its nested Appearence.
    /// </summary>
    public static global::Evvirel.Clashes.SClashesTestIssueViewSettings Deserialize(byte[] buffer, ref global::Evvirel.Clashes.SClashesTestIssueViewSettings instance) {
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, ref instance);
      return instance;
    }

    /// <summary>
    /// Top-level decoder: it dispatches each key byte and ends when the stream has no more bytes.
    /// Fields missing from the data keep their previous values.
    /// </summary>
    public static global::Evvirel.Clashes.SClashesTestIssueViewSettings Deserialize(global::System.IO.Stream stream, ref global::Evvirel.Clashes.SClashesTestIssueViewSettings instance) {
      System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(stream);
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        switch (keyByte)
        {
          case 8:
            // Fields 1, 2 and 3 are varints truncated to int. A sign-extended negative colour
            // decodes back to the same int.
            instance.ClashColorSelectionA = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            break;
          case 16:
            instance.ClashColorSelectionB = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            break;
          case 24:
            instance.ClashColorResolvedIgnored = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            break;
          // 37 is (4 << 3) | 5: field 4, fixed 32-bit float.
          case 37:
            instance.DefaultZoomFactor = binaryReader.ReadSingle();
            break;
          // 45 is (5 << 3) | 5: field 5, fixed 32-bit float.
          case 45:
            instance.DefaultBoxSize = binaryReader.ReadSingle();
            break;
          case 48:
            // 48 is field 6, varint, read as a boolean.
            instance.HeightIsDefinedByNeigboringLevels = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            break;
          case 56:
            // 56 is field 7, varint.
            instance.DefaultCameraAngle = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            break;
          // 66 is (8 << 3) | 2: field 8, length-delimited. The nested decoder reads the length and
          // stops exactly at it.
          case 66:
            // The nested ScreenshotSettings decoder in turn hands its field 1 to AppearenceStruct,
            // so one key here can consume three levels of data.
            instance.IssueScreenshotSettings = global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.DeserializeLengthDelimited(stream, ref instance.IssueScreenshotSettings);
            break;
          case 72:
            instance.SyncUpdateScreenshot = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            break;
          case 80:
            instance.SyncUpdateView = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            break;
          default:
            // Unknown fields and multi-byte keys are skipped after checking that the field number
            // is not 0.
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
            if (key.Field == 0)
              throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            break;
        }
      }
      return instance;
    }

    /// <summary>
    /// Same dispatch as Deserialize, bounded by a varint byte count read first.
    /// </summary>
    public static global::Evvirel.Clashes.SClashesTestIssueViewSettings DeserializeLengthDelimited(global::System.IO.Stream stream, ref global::Evvirel.Clashes.SClashesTestIssueViewSettings instance) {
      System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(stream);
      long length = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      // Turns the count into an absolute offset. The stream must support Position, so a
      // non-seekable network stream fails here.
      length += stream.Position;
      while (true) {
        if (stream.Position < length) {
          int keyByte = stream.ReadByte();
          // Data ran out inside the declared range, so the message is incomplete.
          if (keyByte == -1)
            throw new global::System.IO.EndOfStreamException();
          switch (keyByte) {
              case 8:
                instance.ClashColorSelectionA = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
              case 16:
                instance.ClashColorSelectionB = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
              case 24:
                instance.ClashColorResolvedIgnored = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
              case 37:
                instance.DefaultZoomFactor = binaryReader.ReadSingle();
                break;
              case 45:
                instance.DefaultBoxSize = binaryReader.ReadSingle();
                break;
              case 48:
                instance.HeightIsDefinedByNeigboringLevels = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                break;
              case 56:
                instance.DefaultCameraAngle = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
              case 66:
                instance.IssueScreenshotSettings = global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.DeserializeLengthDelimited(stream, ref instance.IssueScreenshotSettings);
                break;
              case 72:
                instance.SyncUpdateScreenshot = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
              case 80:
                instance.SyncUpdateView = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
              default:
                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                if (key.Field == 0)
                  throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                break;
          }
        } else {
          // Ending exactly on the limit is the only normal exit; overshooting throws below.
          if (stream.Position == length)
            break;

          throw new global::System.InvalidOperationException("Read past max limit");
        }
      }
      return instance;
    }

    /// <summary>
    /// The caller supplies the byte count, so no prefix is read. Otherwise it behaves like
    /// DeserializeLengthDelimited.
    /// </summary>
    public static global::Evvirel.Clashes.SClashesTestIssueViewSettings DeserializeLength(global::System.IO.Stream stream, int length, ref global::Evvirel.Clashes.SClashesTestIssueViewSettings instance) {
      System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(stream);
      // endPosition is absolute: for example, Position 0 and length 40 parse bytes 0 to 39.
      long endPosition = stream.Position + length;
      while (true) {
        if (stream.Position < endPosition) {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new global::System.IO.EndOfStreamException();
          switch (keyByte) {
              case 8:
                instance.ClashColorSelectionA = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
              case 16:
                instance.ClashColorSelectionB = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
              case 24:
                instance.ClashColorResolvedIgnored = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
              case 37:
                instance.DefaultZoomFactor = binaryReader.ReadSingle();
                break;
              case 45:
                instance.DefaultBoxSize = binaryReader.ReadSingle();
                break;
              case 48:
                instance.HeightIsDefinedByNeigboringLevels = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                break;
              case 56:
                instance.DefaultCameraAngle = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
              case 66:
                instance.IssueScreenshotSettings = global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.DeserializeLengthDelimited(stream, ref instance.IssueScreenshotSettings);
                break;
              case 72:
                instance.SyncUpdateScreenshot = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
              case 80:
                instance.SyncUpdateView = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
              default:
                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                if (key.Field == 0)
                  throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                break;
          }
        } else {
          if (stream.Position == endPosition)
            break;

          throw new global::System.InvalidOperationException("Read past max limit");
        }
      }
      return instance;
    }

    /// <summary>
    /// Writes all ten fields in order with no outer length prefix, matching Deserialize(stream),
    /// which reads to end of stream. To put several messages in one stream, the caller must add the
    /// varint length that DeserializeLengthDelimited expects.
    /// </summary>
    public static void Serialize(global::System.IO.Stream stream, global::Evvirel.Clashes.SClashesTestIssueViewSettings instance)
    {
      System.IO.BinaryWriter binaryWriter = new System.IO.BinaryWriter(stream);
      // Key 8 for field 1. Casting a negative int to ulong sign-extends it, giving a ten-byte
      // varint.
      stream.WriteByte(8);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.ClashColorSelectionA);
      stream.WriteByte(16);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.ClashColorSelectionB);
      stream.WriteByte(24);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.ClashColorResolvedIgnored);
      // Key 37 for field 4. BinaryWriter writes the float as four little-endian bytes, with no
      // varint.
      stream.WriteByte(37);
      binaryWriter.Write(instance.DefaultZoomFactor);
      stream.WriteByte(45);
      binaryWriter.Write(instance.DefaultBoxSize);
      stream.WriteByte(48);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.HeightIsDefinedByNeigboringLevels);
      stream.WriteByte(56);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.DefaultCameraAngle);
      // Key 66 for field 8, length-delimited. The nested settings go to a scratch stream first so
      // their length is known.
      stream.WriteByte(66);
      using (var msIssueScreenshotSettings = new global::System.IO.MemoryStream())
      {
        global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.Serialize(msIssueScreenshotSettings, instance.IssueScreenshotSettings);
        // The nested length includes Appearence with its own prefix, so this outer length covers
        // the whole subtree.
        uint lengthIssueScreenshotSettings = (uint) msIssueScreenshotSettings.Length;
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthIssueScreenshotSettings);
        // Only the used part of GetBuffer's array is written; the rest is spare capacity.
        stream.Write(msIssueScreenshotSettings.GetBuffer(), 0, (int) lengthIssueScreenshotSettings);
      }
      stream.WriteByte(72);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.SyncUpdateScreenshot);
      stream.WriteByte(80);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.SyncUpdateView);
    }

    /// <summary>
    /// Returns a right-sized array of one unframed message, which Deserialize(byte[]) reads back.
    /// </summary>
    public static byte[] SerializeToBytes(global::Evvirel.Clashes.SClashesTestIssueViewSettings instance) {
      using (var ms = new global::System.IO.MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
#pragma warning restore CS1591, CS0612, CS3021, IDE1006
