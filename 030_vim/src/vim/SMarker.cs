/*
 * Parses a protocol buffers message into an SMarker, a flat record of ints, strings, enums, lists
 * and nested messages, many of them paired with a DateTime read from a field of its own. The
 * byte-array and plain-stream overloads create an instance or take one, then call
 * Deserialize(Stream, SMarker). That method creates any missing lists, presets three enums, and
 * then reads keys until the stream ends. Fields 1 to 15 are matched on their single key byte.
 * Larger field numbers are decoded with ReadKey and matched on field number, and unknown fields
 * are skipped. Nested messages are merged into an object that is already present, and
 * AfterDeserialize runs once the stream is exhausted.
 */
#pragma warning disable 1591

namespace vim {

  public partial class SMarker {
    /// <summary>
    /// Set from field 1, a varint narrowed to int.
    /// </summary>
    public int id {
      get;
      set;
    }
    /// <summary>
    /// Set from field 2, a length-delimited string.
    /// </summary>
    public string author {
      get;
      set;
    }
    /// <summary>
    /// Set from field 3, a string. The System.Guid field GUID further down is not filled by
    /// Deserialize.
    /// </summary>
    public string guid {
      get;
      set;
    }
    /// <summary>
    /// Set from field 4, with the varint used as a DateTime tick count, so 0 yields
    /// DateTime.MinValue.
    /// </summary>
    public System.DateTime created {
      get;
      set;
    }
    /// <summary>
    /// Nested message from field 5. If the object already exists, a later occurrence is merged into
    /// it instead of replacing it.
    /// </summary>
    public CameraTransform camera {
      get;
      set;
    }
    /// <summary>
    /// DateTime ticks from field 42. That field needs a two-byte key, so it is matched in the inner
    /// switch.
    /// </summary>
    public System.DateTime _t_camera {
      get;
      set;
    }
    /// <summary>
    /// Nested message from field 6, merged the same way as camera.
    /// </summary>
    public Snapshot snapshot {
      get;
      set;
    }
    /// <summary>
    /// DateTime ticks from field 43.
    /// </summary>
    public System.DateTime _t_snapshot {
      get;
      set;
    }
    /// <summary>
    /// Field 7, read with ReadBool.
    /// </summary>
    public bool unread {
      get;
      set;
    }
    /// <summary>
    /// Field 8, a varint narrowed to int.
    /// </summary>
    public int unread_comments {
      get;
      set;
    }
    /// <summary>
    /// Field 9, a string.
    /// </summary>
    public string reporter {
      get;
      set;
    }
    /// <summary>
    /// Field 10, DateTime ticks.
    /// </summary>
    public System.DateTime t_reporter {
      get;
      set;
    }
    /// <summary>
    /// Repeated field 11. Each occurrence appends one Line, so the list keeps wire order.
    /// </summary>
    public System.Collections.Generic.List<Line> lines {
      get;
      set;
    }
    /// <summary>
    /// Field 12, DateTime ticks.
    /// </summary>
    public System.DateTime t_lines {
      get;
      set;
    }
    /// <summary>
    /// Field 13, a string.
    /// </summary>
    public string title {
      get;
      set;
    }
    /// <summary>
    /// Field 14, DateTime ticks.
    /// </summary>
    public System.DateTime t_title {
      get;
      set;
    }
    /// <summary>
    /// Field 15, the highest field number reachable with a one-byte key. It is read as a varint and
    /// cast to StatusEnum.
    /// </summary>
    public StatusEnum status {
      get;
      set;
    }
    /// <summary>
    /// Field 16, the first field whose key takes two bytes, because 16 &lt;&lt; 3 = 128 does not
    /// fit in seven bits.
    /// </summary>
    public System.DateTime t_status {
      get;
      set;
    }
    /// <summary>
    /// Field 17, a string.
    /// </summary>
    public string assigned {
      get;
      set;
    }
    /// <summary>
    /// Field 18, DateTime ticks.
    /// </summary>
    public System.DateTime t_assigned {
      get;
      set;
    }
    /// <summary>
    /// Repeated field 19, with one string appended per occurrence.
    /// </summary>
    public System.Collections.Generic.List<string> watchers {
      get;
      set;
    }
    /// <summary>
    /// Field 20, DateTime ticks.
    /// </summary>
    public System.DateTime t_watchers {
      get;
      set;
    }
    /// <summary>
    /// Field 21, a varint cast to VisibilityEnum.
    /// </summary>
    public VisibilityEnum visibility {
      get;
      set;
    }
    /// <summary>
    /// Field 22, DateTime ticks.
    /// </summary>
    public System.DateTime t_visibility {
      get;
      set;
    }
    /// <summary>
    /// Repeated field 23, with one string appended per occurrence.
    /// </summary>
    public System.Collections.Generic.List<string> tags {
      get;
      set;
    }
    /// <summary>
    /// Field 24, DateTime ticks.
    /// </summary>
    public System.DateTime t_tags {
      get;
      set;
    }
    /// <summary>
    /// Field 25, DateTime ticks.
    /// </summary>
    public System.DateTime deadline {
      get;
      set;
    }
    /// <summary>
    /// Field 26, DateTime ticks.
    /// </summary>
    public System.DateTime t_deadline {
      get;
      set;
    }
    /// <summary>
    /// Repeated field 27, with one Comment appended per occurrence. No paired DateTime is read for
    /// it.
    /// </summary>
    public System.Collections.Generic.List<Comment> comments {
      get;
      set;
    }
    /// <summary>
    /// Field 28, DateTime ticks.
    /// </summary>
    public System.DateTime last_changes {
      get;
      set;
    }
    /// <summary>
    /// Field 29, a varint narrowed to int.
    /// </summary>
    public int last_order_comments {
      get;
      set;
    }
    /// <summary>
    /// Field 30, a varint narrowed to int.
    /// </summary>
    public int last_request_order_comments {
      get;
      set;
    }
    /// <summary>
    /// Repeated field 31, with one Selection per occurrence.
    /// </summary>
    public System.Collections.Generic.List<Selection> selections {
      get;
      set;
    }
    /// <summary>
    /// Field 44, DateTime ticks.
    /// </summary>
    public System.DateTime _t_selections {
      get;
      set;
    }
    /// <summary>
    /// A public field rather than a property. Repeated field 32 appends one Plane per occurrence.
    /// </summary>
    public System.Collections.Generic.List<Plane> sectioncuts;
    /// <summary>
    /// Field 45, DateTime ticks.
    /// </summary>
    public System.DateTime _t_sectioncuts {
      get;
      set;
    }
    /// <summary>
    /// Nested message from field 33, merged if already present.
    /// </summary>
    public Sheet sheet {
      get;
      set;
    }
    /// <summary>
    /// Field 46, DateTime ticks.
    /// </summary>
    public System.DateTime _t_sheet {
      get;
      set;
    }
    /// <summary>
    /// Nested message from field 34, merged if already present.
    /// </summary>
    public Clash clash {
      get;
      set;
    }
    /// <summary>
    /// Field 47, DateTime ticks.
    /// </summary>
    public System.DateTime _t_clash {
      get;
      set;
    }
    /// <summary>
    /// Field 35, a varint narrowed to int.
    /// </summary>
    public int version {
      get;
      set;
    }
    /// <summary>
    /// Repeated field 36, with one Markup per occurrence.
    /// </summary>
    public System.Collections.Generic.List<Markup> markups {
      get;
      set;
    }
    /// <summary>
    /// Field 37, DateTime ticks.
    /// </summary>
    public System.DateTime t_markups {
      get;
      set;
    }
    /// <summary>
    /// Field 38, a string. The System.Guid field markups_comment_GUID below is not set from it
    /// here.
    /// </summary>
    public string markups_comment_guid {
      get;
      set;
    }
    /// <summary>
    /// Deserialize does not write this field or the next one.
    /// </summary>
    public System.Guid GUID;
    public System.Guid markups_comment_GUID;
    /// <summary>
    /// Nested message from field 39, merged if already present.
    /// </summary>
    public VisSelect vis_select {
      get;
      set;
    }
    /// <summary>
    /// Field 48, DateTime ticks.
    /// </summary>
    public System.DateTime _t_vis_select {
      get;
      set;
    }
    /// <summary>
    /// Nested message from field 40, merged if already present.
    /// </summary>
    public ColorSelect color_select {
      get;
      set;
    }
    /// <summary>
    /// Field 49, DateTime ticks.
    /// </summary>
    public System.DateTime _t_color_select {
      get;
      set;
    }
    /// <summary>
    /// Nested message from field 41, merged if already present.
    /// </summary>
    public PhaseSelect phase_select {
      get;
      set;
    }
    /// <summary>
    /// Field 50, DateTime ticks.
    /// </summary>
    public System.DateTime _t_phase_select {
      get;
      set;
    }
    /// <summary>
    /// Nested message from field 51, with no paired DateTime.
    /// </summary>
    public SelectionStorage selection_storage {
      get;
      set;
    }
    /// <summary>
    /// Nested message from field 52, with no paired DateTime.
    /// </summary>
    public ClashStorage clash_storage {
      get;
      set;
    }
    /// <summary>
    /// Field 53, a varint cast to PriorityEnum.
    /// </summary>
    public PriorityEnum priority {
      get;
      set;
    }
    /// <summary>
    /// Field 54, DateTime ticks.
    /// </summary>
    public System.DateTime t_priority {
      get;
      set;
    }
    /// <summary>
    /// Nested message from field 55, merged if already present.
    /// </summary>
    public Bind3d bind3d {
      get;
      set;
    }
    /// <summary>
    /// Field 56, DateTime ticks.
    /// </summary>
    public System.DateTime _t_bind3d {
      get;
      set;
    }
    /// <summary>
    /// Deserialize does not set this field.
    /// </summary>
    public object data;
    /// <summary>
    /// Nested message from field 57, merged if already present.
    /// </summary>
    public InternalProperties internal_properties {
      get;
      set;
    }
    /// <summary>
    /// Field 58, DateTime ticks.
    /// </summary>
    public System.DateTime t_internal_properties {
      get;
      set;
    }
    /// <summary>
    /// Field 59, a varint narrowed to int.
    /// </summary>
    public int stamp_color {
      get;
      set;
    }
    /// <summary>
    /// Field 60, DateTime ticks.
    /// </summary>
    public System.DateTime t_stamp_color {
      get;
      set;
    }
    /// <summary>
    /// Field 61, a string.
    /// </summary>
    public string stamp_abbr {
      get;
      set;
    }
    /// <summary>
    /// Field 62, DateTime ticks.
    /// </summary>
    public System.DateTime t_stamp_abbr {
      get;
      set;
    }
    /// <summary>
    /// Field 63, the only fixed32 value here. Its four bytes are read through the BinaryReader as a
    /// float.
    /// </summary>
    public float stamp_scale {
      get;
      set;
    }
    /// <summary>
    /// Field 64, DateTime ticks.
    /// </summary>
    public System.DateTime t_stamp_scale {
      get;
      set;
    }
    /// <summary>
    /// Nested message from field 65, merged if already present.
    /// </summary>
    public Procore procore {
      get;
      set;
    }
    /// <summary>
    /// Field 66, DateTime ticks.
    /// </summary>
    public System.DateTime t_procore {
      get;
      set;
    }
    /// <summary>
    /// Nested message from field 67, merged if already present.
    /// </summary>
    public Pin pin {
      get;
      set;
    }
    /// <summary>
    /// Field 68, DateTime ticks.
    /// </summary>
    public System.DateTime t_pin {
      get;
      set;
    }
    /// <summary>
    /// Nested message from field 69, merged if already present.
    /// </summary>
    public CDELinks cde_links {
      get;
      set;
    }
    /// <summary>
    /// Field 70, DateTime ticks.
    /// </summary>
    public System.DateTime t_cde_links {
      get;
      set;
    }
    /// <summary>
    /// Nested message from field 71, merged if already present.
    /// </summary>
    public CompareSheet compare_sheet {
      get;
      set;
    }
    /// <summary>
    /// Field 72, DateTime ticks.
    /// </summary>
    public System.DateTime t_compare_sheet {
      get;
      set;
    }
    /// <summary>
    /// Nested message from field 73, merged if already present.
    /// </summary>
    public VisualOperations visual_operations {
      get;
      set;
    }
    /// <summary>
    /// Field 74, DateTime ticks.
    /// </summary>
    public System.DateTime _t_visual_operations {
      get;
      set;
    }
    /// <summary>
    /// Repeated field 75, with one SelectionName per occurrence.
    /// </summary>
    public System.Collections.Generic.List<SelectionName> selection_names {
      get;
      set;
    }
    /// <summary>
    /// Field 76, DateTime ticks.
    /// </summary>
    public System.DateTime _t_selection_names {
      get;
      set;
    }
    /// <summary>
    /// Nested message from field 77, with no paired DateTime.
    /// </summary>
    public SelectionNameStorage selection_name_storage {
      get;
      set;
    }
    /// <summary>
    /// Nested message from field 78, merged if already present.
    /// </summary>
    public RClash rclash {
      get;
      set;
    }
    /// <summary>
    /// Field 79, DateTime ticks.
    /// </summary>
    public System.DateTime _t_rclash {
      get;
      set;
    }
    /// <summary>
    /// Nested message from field 80, with no paired DateTime.
    /// </summary>
    public RClashStorage rclash_storage {
      get;
      set;
    }
    /// <summary>
    /// Deserialize does not set commented, updated or db_id.
    /// </summary>
    public System.DateTime commented;
    public System.DateTime updated;
    public long db_id;
    /// <summary>
    /// Field 81, read with ReadBool.
    /// </summary>
    public bool status_auto {
      get;
      set;
    }
    /// <summary>
    /// Nested message from field 82, merged if already present.
    /// </summary>
    public Prop prop {
      get;
      set;
    }
    /// <summary>
    /// Field 83, DateTime ticks, the highest field number this parser reads.
    /// </summary>
    public System.DateTime _t_prop {
      get;
      set;
    }

    /// <summary>
    /// Parses into a new instance until the stream reports end of data. Any bytes after the message
    /// are therefore read as further fields.
    /// </summary>
    public static SMarker Deserialize(System.IO.Stream stream) {
      var instance = new SMarker();
      Deserialize(stream, instance);
      return instance;
    }

    /// <summary>
    /// Creates a fresh instance and passes it to the DeserializeLengthDelimited overload that takes
    /// an instance.
    /// </summary>
    public static SMarker DeserializeLengthDelimited(System.IO.Stream stream) {
      var instance = new SMarker();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    /// <summary>
    /// Creates a fresh instance and passes it, with the given length, to the DeserializeLength
    /// overload that takes an instance.
    /// </summary>
    public static SMarker DeserializeLength(System.IO.Stream stream, int length) {
      var instance = new SMarker();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    /// <summary>
    /// Wraps the array in a MemoryStream, so the whole array is treated as one message. The stream
    /// is disposed once parsing returns.
    /// </summary>
    public static SMarker Deserialize(byte[] buffer) {
      var instance = new SMarker();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Parses into a caller-supplied instance and returns that same object. Lists are appended to
    /// and nested messages merged. Scalars present in the buffer overwrite old values, and absent
    /// ones keep them, except status, visibility and priority.
    /// </summary>
    public static SMarker Deserialize(byte[] buffer, SMarker instance) {
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Reads key after key and dispatches on it. Every value read advances the stream, so each case
    /// must consume exactly its field's bytes before the next key byte is read.
    /// </summary>
    public static SMarker Deserialize(System.IO.Stream stream, SMarker instance) {
      // Used only for stamp_scale's fixed32 value. Every other read goes straight to the stream
      // through ProtocolParser.
      var br = new System.IO.BinaryReader(stream);
      // Lists are created only when null, so parsing into a reused instance adds to its existing
      // items rather than clearing them.
      if(instance.lines == null)
        instance.lines = new System.Collections.Generic.List<Line>();
      // These three enums are preset before the loop, unlike the other scalars. A message without
      // field 15, 21 or 53 therefore ends with Open, All or None even on a reused instance.
      instance.status = StatusEnum.Open;
      if(instance.watchers == null)
        instance.watchers = new System.Collections.Generic.List<string>();
      instance.visibility = VisibilityEnum.All;
      if(instance.tags == null)
        instance.tags = new System.Collections.Generic.List<string>();
      if(instance.comments == null)
        instance.comments = new System.Collections.Generic.List<Comment>();
      if(instance.selections == null)
        instance.selections = new System.Collections.Generic.List<Selection>();
      if(instance.sectioncuts == null)
        instance.sectioncuts = new System.Collections.Generic.List<Plane>();
      if(instance.markups == null)
        instance.markups = new System.Collections.Generic.List<Markup>();
      instance.priority = PriorityEnum.None;
      if(instance.selection_names == null)
        instance.selection_names = new System.Collections.Generic.List<SelectionName>();
      // The only normal exit is end of stream. Field 0 throws, and the other cases continue to the
      // next key.
      while (true)
      {
        // First byte of the key varint, computed as field << 3 | wire type. For fields 1 to 15 it
        // is the whole key: 42 = 5 << 3 | 2 means field 5, length-delimited.
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        // Outer cases match whole key bytes, so each one fixes both field and wire type. A low
        // field arriving with another wire type falls to default, and since the inner switch has
        // no cases 1 to 15, it is skipped.
        switch (keyByte)
        {
          case 8:
            // ReadUInt64 returns 64 bits, and the cast to int narrows them.
            instance.id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 18:
            instance.author = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 26:
            instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 32:
            // DateTime(long) takes 100-nanosecond ticks and yields Kind Unspecified. A value past
            // DateTime.MaxValue.Ticks, or one that turns negative in the long cast, makes the
            // constructor throw.
            instance.created = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
            continue;
          case 42:
            // Creating the object on first sight and merging on later sights lets a split nested
            // message combine, as protobuf merge semantics expect.
            if (instance.camera == null)
              instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
            else
              CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
            continue;
          case 50:
            if (instance.snapshot == null)
              instance.snapshot = Snapshot.DeserializeLengthDelimited(stream);
            else
              Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
            continue;
          case 56:
            instance.unread = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            continue;
          case 64:
            instance.unread_comments = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 74:
            instance.reporter = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 80:
            instance.t_reporter = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
            continue;
          case 90:
            // Each key-11 entry is one element, not a packed list.
            instance.lines.Add(Line.DeserializeLengthDelimited(stream));
            continue;
          case 96:
            instance.t_lines = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
            continue;
          case 106:
            instance.title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 112:
            instance.t_title = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
            continue;
          case 120:
            // The enum cast does no range check, so a number with no named member is stored as is.
            instance.status = (StatusEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          default:
            // Reached by every key byte without an outer case. If the high bit is set, ReadKey
            // reads the remaining varint bytes. For example, field 16 as a varint has key 128,
            // sent as 0x80 0x01.
            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            // Inner cases are field numbers, not key bytes. Inner 42 is field 42 (_t_camera),
            // while outer 42 was field 5 (camera).
            switch (key.Field)
            {
              // Protobuf has no field 0, so a zero field number here means the byte position is
              // off and parsing aborts.
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              case 42:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance._t_camera = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 43:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance._t_snapshot = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 16:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.t_status = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 17:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                instance.assigned = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 18:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.t_assigned = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 19:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                // Each occurrence carries one string, and an empty string is still added.
                instance.watchers.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                continue;
              case 20:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.t_watchers = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 21:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.visibility = (VisibilityEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 22:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.t_visibility = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 23:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                instance.tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                continue;
              case 24:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.t_tags = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 25:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.deadline = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 26:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.t_deadline = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 27:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                // Comment.DeserializeLengthDelimited yields a new object per occurrence, so
                // entries never merge with each other.
                instance.comments.Add(Comment.DeserializeLengthDelimited(stream));
                continue;
              case 28:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.last_changes = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 29:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.last_order_comments = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 30:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.last_request_order_comments = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 31:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                instance.selections.Add(Selection.DeserializeLengthDelimited(stream));
                continue;
              case 44:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance._t_selections = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 32:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                // sectioncuts is a field, but it is filled the same way as the list properties.
                instance.sectioncuts.Add(Plane.DeserializeLengthDelimited(stream));
                continue;
              case 45:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance._t_sectioncuts = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 33:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                // The same create-or-merge step as camera, here keyed by field number in the inner
                // switch.
                if (instance.sheet == null)
                  instance.sheet = Sheet.DeserializeLengthDelimited(stream);
                else
                  Sheet.DeserializeLengthDelimited(stream, instance.sheet);
                continue;
              case 46:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance._t_sheet = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 34:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                if (instance.clash == null)
                  instance.clash = Clash.DeserializeLengthDelimited(stream);
                else
                  Clash.DeserializeLengthDelimited(stream, instance.clash);
                continue;
              case 47:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance._t_clash = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 35:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 36:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                instance.markups.Add(Markup.DeserializeLengthDelimited(stream));
                continue;
              case 37:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.t_markups = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 38:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                instance.markups_comment_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 39:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                if (instance.vis_select == null)
                  instance.vis_select = VisSelect.DeserializeLengthDelimited(stream);
                else
                  VisSelect.DeserializeLengthDelimited(stream, instance.vis_select);
                continue;
              case 48:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance._t_vis_select = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 40:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                if (instance.color_select == null)
                  instance.color_select = ColorSelect.DeserializeLengthDelimited(stream);
                else
                  ColorSelect.DeserializeLengthDelimited(stream, instance.color_select);
                continue;
              case 49:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance._t_color_select = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 41:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                if (instance.phase_select == null)
                  instance.phase_select = PhaseSelect.DeserializeLengthDelimited(stream);
                else
                  PhaseSelect.DeserializeLengthDelimited(stream, instance.phase_select);
                continue;
              case 50:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance._t_phase_select = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 51:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                if (instance.selection_storage == null)
                  instance.selection_storage = SelectionStorage.DeserializeLengthDelimited(stream);
                else
                  SelectionStorage.DeserializeLengthDelimited(stream, instance.selection_storage);
                continue;
              case 52:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                if (instance.clash_storage == null)
                  instance.clash_storage = ClashStorage.DeserializeLengthDelimited(stream);
                else
                  ClashStorage.DeserializeLengthDelimited(stream, instance.clash_storage);
                continue;
              case 53:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                // The same unchecked enum cast as status. This value overwrites the None preset
                // only when field 53 is present.
                instance.priority = (PriorityEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 54:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.t_priority = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 55:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                if (instance.bind3d == null)
                  instance.bind3d = Bind3d.DeserializeLengthDelimited(stream);
                else
                  Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
                continue;
              case 56:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance._t_bind3d = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 57:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                if (instance.internal_properties == null)
                  instance.internal_properties = InternalProperties.DeserializeLengthDelimited(stream);
                else
                  InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
                continue;
              case 58:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.t_internal_properties = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 59:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.stamp_color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 60:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.t_stamp_color = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 61:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                instance.stamp_abbr = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 62:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.t_stamp_abbr = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 63:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32)
                  continue;
                // Key for field 63, fixed32, is 63 << 3 | 5 = 509, sent as 0xFD 0x03. ReadSingle
                // then takes the next four bytes as a float.
                instance.stamp_scale = br.ReadSingle();
                continue;
              case 64:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.t_stamp_scale = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 65:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                if (instance.procore == null)
                  instance.procore = Procore.DeserializeLengthDelimited(stream);
                else
                  Procore.DeserializeLengthDelimited(stream, instance.procore);
                continue;
              case 66:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.t_procore = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 67:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                if (instance.pin == null)
                  instance.pin = Pin.DeserializeLengthDelimited(stream);
                else
                  Pin.DeserializeLengthDelimited(stream, instance.pin);
                continue;
              case 68:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.t_pin = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 69:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                if (instance.cde_links == null)
                  instance.cde_links = CDELinks.DeserializeLengthDelimited(stream);
                else
                  CDELinks.DeserializeLengthDelimited(stream, instance.cde_links);
                continue;
              case 70:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.t_cde_links = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 71:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                if (instance.compare_sheet == null)
                  instance.compare_sheet = CompareSheet.DeserializeLengthDelimited(stream);
                else
                  CompareSheet.DeserializeLengthDelimited(stream, instance.compare_sheet);
                continue;
              case 72:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance.t_compare_sheet = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 73:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                if (instance.visual_operations == null)
                  instance.visual_operations = VisualOperations.DeserializeLengthDelimited(stream);
                else
                  VisualOperations.DeserializeLengthDelimited(stream, instance.visual_operations);
                continue;
              case 74:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance._t_visual_operations = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 75:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                instance.selection_names.Add(SelectionName.DeserializeLengthDelimited(stream));
                continue;
              case 76:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance._t_selection_names = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 77:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                if (instance.selection_name_storage == null)
                  instance.selection_name_storage = SelectionNameStorage.DeserializeLengthDelimited(stream);
                else
                  SelectionNameStorage.DeserializeLengthDelimited(stream, instance.selection_name_storage);
                continue;
              case 78:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                if (instance.rclash == null)
                  instance.rclash = RClash.DeserializeLengthDelimited(stream);
                else
                  RClash.DeserializeLengthDelimited(stream, instance.rclash);
                continue;
              case 79:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance._t_rclash = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 80:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                if (instance.rclash_storage == null)
                  instance.rclash_storage = RClashStorage.DeserializeLengthDelimited(stream);
                else
                  RClashStorage.DeserializeLengthDelimited(stream, instance.rclash_storage);
                continue;
              case 81:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                // Like field 7, but the key for field 81 takes two bytes, so it is matched by
                // field number.
                instance.status_auto = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                continue;
              case 82:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  continue;
                if (instance.prop == null)
                  instance.prop = Prop.DeserializeLengthDelimited(stream);
                else
                  Prop.DeserializeLengthDelimited(stream, instance.prop);
                continue;
              case 83:
                if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                  continue;
                instance._t_prop = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              default:
                // Unknown field numbers are consumed according to the key's wire type, and parsing
                // continues with the next key.
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                continue;
            }
        }
      }

      // Runs only after the loop ends at end of stream, so every field read is already set. An
      // exception during reading means it is not called.
      instance.AfterDeserialize();
      // Returns the same object that was passed in, so callers may use either reference.
      return instance;
    }
  }
}
#pragma warning restore 1591
