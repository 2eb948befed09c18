/*
 * Reads and writes export progress as a protocol buffers message, through SilentOrbit's
 * ProtocolParser. The three Deserialize families differ only in where the message ends: at end of
 * stream, at a varint length prefix, or at a caller-given length. Each of them fills the same
 * fields from the same single-byte keys. Serialize writes those keys in field order and prefixes
 * nested messages with their length, and SerializeToBytes wraps it. Equals, GetHashCode and
 * CopyFrom cover only four progress fields. SViewPoints builds a sheet image file name from sheet
 * number, name, category and title block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;
using System.Linq;
namespace vimexp
{
  public class ExportState 
  {
    
    public bool model3d { get; set; }
    
    public bool views { get; set; }
    
    public int sheet_index { get; set; }
    
    
    public int sheet_batch_size { get; set; }
    public bool commited { get; set; }
    public string userInfo { get; set; }
    public System.Collections.Generic.List<string> existing_sheets { get; set; }
    public bool has_more_sheets { get; set; }
    public System.Collections.Generic.List<int> batch_sizes { get; set; }
    public SheetStats sheetStats { get; set; }
    public System.Collections.Generic.List<DocInfo> docInfos { get; set; }
    /// <summary>
    /// The stream and byte-array overloads create a fresh instance; the overloads that take an
    /// instance merge into it instead.
    /// </summary>
    public static vimexp.ExportState Deserialize(System.IO.Stream stream)
    {
      var instance = new vimexp.ExportState();
      Deserialize(stream, instance);
      return instance;
    }

    public static vimexp.ExportState DeserializeLengthDelimited(System.IO.Stream stream)
    {
      var instance = new vimexp.ExportState();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static vimexp.ExportState DeserializeLength(System.IO.Stream stream, int length)
    {
      var instance = new vimexp.ExportState();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static vimexp.ExportState Deserialize(byte[] buffer)
    {
      var instance = new vimexp.ExportState();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static vimexp.ExportState Deserialize(byte[] buffer, vimexp.ExportState instance)
    {
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static vimexp.ExportState Deserialize(System.IO.Stream stream, vimexp.ExportState instance)
    {
      // When the message lacks field 4, sheet_batch_size is 1, and a value already on a passed-in
      // instance is overwritten. The lists are created only if null, never cleared, so reading
      // into an existing instance appends to its repeated fields.
      instance.sheet_batch_size = 1;
      if(instance.existing_sheets == null)
        instance.existing_sheets = new List<string>();
      if(instance.batch_sizes == null)
        instance.batch_sizes = new List<int>();
      if(instance.docInfos == null)
        instance.docInfos = new List<DocInfo>();
      while (true)
      {
        // A clean end of stream between fields is the normal end of this unbounded form.
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        switch (keyByte)
        {
          // Each key byte is field number times 8 plus wire type: 8, 16 and 24 are fields 1 to 3
          // as varints, and 50, 58, 82 and 90 are fields 6, 7, 10 and 11 with a length prefix.
          case 8:
            instance.model3d = ProtocolParser.ReadBool(stream);
            continue;
          case 16:
            instance.views = ProtocolParser.ReadBool(stream);
            continue;
          case 24:
            // The 64-bit varint is cut down to int, so values above int.MaxValue wrap. This also
            // restores negatives written by Serialize: -1 goes out as ulong 18446744073709551615
            // and reads back as -1.
            instance.sheet_index = (int) ProtocolParser.ReadUInt64(stream);
            continue;
          case 32:
            instance.sheet_batch_size = (int) ProtocolParser.ReadUInt64(stream);
            continue;
          case 40:
            instance.commited = ProtocolParser.ReadBool(stream);
            continue;
          case 50:
            instance.userInfo = ProtocolParser.ReadString(stream);
            continue;
          case 58:
            // Field 7 repeats, so each occurrence adds one name.
            instance.existing_sheets.Add(ProtocolParser.ReadString(stream));
            continue;
          case 64:
                        instance.has_more_sheets = ProtocolParser.ReadBool(stream);
            continue;
          case 72:
            instance.batch_sizes.Add((int) ProtocolParser.ReadUInt64(stream));
            continue;
          case 82:
            // A second field-10 record merges into the sheetStats already read rather than
            // replacing it.
            if (instance.sheetStats == null)
            {
              instance.sheetStats = vimexp.SheetStats.DeserializeLengthDelimited(stream);
              continue;
            }
            else
            {
              vimexp.SheetStats.DeserializeLengthDelimited(stream, instance.sheetStats);
              continue;
            }
          case 90:
            instance.docInfos.Add(vimexp.DocInfo.DeserializeLengthDelimited(stream));
            continue;
        }
        // Keys that match no case, including any field numbered 16 or above whose key needs more
        // than one byte, are read in full and their payload skipped. Field number 0 is rejected
        // because no valid key has it.
        Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
        uint field = key.Field;
        if (field == 0U)
          throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static vimexp.ExportState DeserializeLengthDelimited(System.IO.Stream stream, vimexp.ExportState instance)
    {
      instance.sheet_batch_size = 1;
      if(instance.existing_sheets == null)
        instance.existing_sheets = new List<string>();
      if(instance.batch_sizes == null)
        instance.batch_sizes = new List<int>();
      if(instance.docInfos == null)
        instance.docInfos = new List<DocInfo>();
      // The length prefix counts only the message body; adding the current Position requires a
      // seekable stream.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        // Reading must stop exactly at the limit; landing past it means a field ran over the
        // prefixed length, and hitting end of stream first is an error too.
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 8:
            instance.model3d = ProtocolParser.ReadBool(stream);
            continue;
          case 16:
            instance.views = ProtocolParser.ReadBool(stream);
            continue;
          case 24:
            instance.sheet_index = (int) ProtocolParser.ReadUInt64(stream);
            continue;
          case 32:
            instance.sheet_batch_size = (int) ProtocolParser.ReadUInt64(stream);
            continue;
          case 40:
            instance.commited = ProtocolParser.ReadBool(stream);
            continue;
          case 50:
            instance.userInfo = ProtocolParser.ReadString(stream);
            continue;
          case 58:
            instance.existing_sheets.Add(ProtocolParser.ReadString(stream));
            continue;
          case 64:
                  instance.has_more_sheets = ProtocolParser.ReadBool(stream);
                  continue;
          case 72:
            instance.batch_sizes.Add((int) ProtocolParser.ReadUInt64(stream));
            continue;
          case 82:
            if (instance.sheetStats == null)
            {
              instance.sheetStats = vimexp.SheetStats.DeserializeLengthDelimited(stream);
              continue;
            }
            else
            {
              vimexp.SheetStats.DeserializeLengthDelimited(stream, instance.sheetStats);
              continue;
            }
          case 90:
            instance.docInfos.Add(vimexp.DocInfo.DeserializeLengthDelimited(stream));
            continue;
        }
        Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
        uint field = key.Field;
        if (field == 0U)
          throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }
    
    /// <summary>
    /// Same reader as above, but the caller supplies the byte length instead of a varint prefix.
    /// </summary>
    public static vimexp.ExportState DeserializeLength(System.IO.Stream stream, int length, vimexp.ExportState instance)
    {
      instance.sheet_batch_size = 1;
      if(instance.existing_sheets == null)
        instance.existing_sheets = new List<string>();
      if(instance.batch_sizes == null)
        instance.batch_sizes = new List<int>();
      if(instance.docInfos == null)
        instance.docInfos = new List<DocInfo>();
      var endPosition = stream.Position + length;
      while (true)
      {
        if (stream.Position >= endPosition)
        {
          if (stream.Position == endPosition)
            break;
          else
            throw new System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 8:
            instance.model3d = ProtocolParser.ReadBool(stream);
            continue;
          case 16:
            instance.views = ProtocolParser.ReadBool(stream);
            continue;
          case 24:
            instance.sheet_index = (int) ProtocolParser.ReadUInt64(stream);
            continue;
          case 32:
            instance.sheet_batch_size = (int) ProtocolParser.ReadUInt64(stream);
            continue;
          case 40:
            instance.commited = ProtocolParser.ReadBool(stream);
            continue;
          case 50:
            instance.userInfo = ProtocolParser.ReadString(stream);
            continue;
          case 58:
            instance.existing_sheets.Add(ProtocolParser.ReadString(stream));
            continue;
          case 64:
                  instance.has_more_sheets = ProtocolParser.ReadBool(stream);
                  continue;
          case 72:
            instance.batch_sizes.Add((int) ProtocolParser.ReadUInt64(stream));
            continue;
          case 82:
            if (instance.sheetStats == null)
            {
              instance.sheetStats = vimexp.SheetStats.DeserializeLengthDelimited(stream);
              continue;
            }
            else
            {
              vimexp.SheetStats.DeserializeLengthDelimited(stream, instance.sheetStats);
              continue;
            }
          case 90:
            instance.docInfos.Add(vimexp.DocInfo.DeserializeLengthDelimited(stream));
            continue;
        }
        Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
        uint field = key.Field;
        if (field == 0U)
          throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }
    
    /// <summary>
    /// Fields 1 to 5 and 8 are always written, even when false or zero, while null strings, lists
    /// and sheetStats are left out.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, vimexp.ExportState instance)
    {
      stream.WriteByte(8);
      ProtocolParser.WriteBool(stream, instance.model3d);
      stream.WriteByte(16);
      ProtocolParser.WriteBool(stream, instance.views);
      stream.WriteByte(24);
      ProtocolParser.WriteUInt64(stream, (ulong) instance.sheet_index);
      stream.WriteByte(32);
      ProtocolParser.WriteUInt64(stream, (ulong) instance.sheet_batch_size);
      stream.WriteByte(40);
      ProtocolParser.WriteBool(stream, instance.commited);
      if(instance.userInfo != null)
      {
        stream.WriteByte(50);
        // Strings go out as UTF-8 bytes with a length prefix, which matches ReadString on the way
        // back.
        ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.userInfo));
      }
      if (instance.existing_sheets != null)
      {
        foreach(var i in instance.existing_sheets)
        {
        stream.WriteByte(58);
        ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(i));
        }
      }
      stream.WriteByte(64);
      ProtocolParser.WriteBool(stream, instance.has_more_sheets);
      if (instance.batch_sizes != null)
      {
        foreach(var i in instance.batch_sizes)
        {
          stream.WriteByte(72);
          ProtocolParser.WriteUInt64(stream, (ulong)i);
        }
      }
      if(instance.sheetStats != null)
      {
        // The nested message is first written to a scratch buffer so that its length can be
        // written before its bytes.
        stream.WriteByte(82);
        using (var ms = new MemoryStream())
        {
          vimexp.SheetStats.Serialize(ms, instance.sheetStats);
          var _len = (uint) ms.Length;
          ProtocolParser.WriteUInt32(stream, _len);
          // GetBuffer can be longer than the data, so exactly _len bytes are copied.
          stream.Write(ms.GetBuffer(), 0, (int)_len);
        }
      }
      if (instance.docInfos != null)
      {
        foreach(var i in instance.docInfos)
        {
          stream.WriteByte(90);
          using (var ms = new MemoryStream())
          {
            vimexp.DocInfo.Serialize(ms, i);
            var _len = (uint) ms.Length;
            ProtocolParser.WriteUInt32(stream, _len);
            stream.Write(ms.GetBuffer(), 0, (int)_len);
          }
        }
      }
    }

    public static byte[] SerializeToBytes(vimexp.ExportState instance)
    {
      using (var ms = new System.IO.MemoryStream())
      {
        vimexp.ExportState.Serialize(ms, instance);
        return ms.ToArray();
      }
    }

    /// <summary>
    /// These three flags are neither serialized, compared nor copied, so they live only in memory.
    /// </summary>
    public bool initial_model3d { get; set; }
    public bool initial_views { get; set; }
    public bool initial_sheets { get; set; }
    // override object.Equals
    public override bool Equals (object obj)
    {
      
      if (obj == null)
      {
        return false;
      }
      if (ReferenceEquals (this, obj))
      {
        return true;
      }
      if (!(obj is ExportState))
      {
        return false;
      }
      vimexp.ExportState other = obj as ExportState; 
      // Equality uses only model3d, sheet_index, has_more_sheets and views; two states that differ
      // in userInfo, lists or stats still compare equal. The type test also lets subclasses match.
      return true
        && model3d == other.model3d
        && sheet_index == other.sheet_index
        && has_more_sheets == other.has_more_sheets
        && views == other.views;
    }
    
    // override object.GetHashCode
    public override int GetHashCode()
    {
      // Hashes the same four fields that Equals compares, so equal states hash alike.
      vim.Hash.State32 stat = vim.Hash.Reset32();
      stat.Update(model3d ? 1 : 0);
      stat.Update(sheet_index);
      stat.Update(has_more_sheets ? 1 : 0);
      stat.Update(views ? 1 : 0);
      return (int)stat.Get();
    }

    /// <summary>
    /// Copies just the four compared fields, so afterwards Equals(other) holds; the lists, stats
    /// and strings are left as they were.
    /// </summary>
    public void CopyFrom(ExportState other)
    {
      model3d = other.model3d;
      sheet_index = other.sheet_index;
      has_more_sheets = other.has_more_sheets;
      views = other.views;
    }

    public void AddDocSheet(string docName)
    {
      if (docInfos == null)
      {
        docInfos = new List<DocInfo>();
      }
      // Names match by ordinal string equality. The first call for "A" adds an entry with
      // num_sheets 1, and a second call raises it to 2.
      var f = docInfos.Find(di => di.name == docName);
      if (f == null)
      {
        docInfos.Add(new DocInfo() { name = docName, num_sheets = 1 });
      }
      else
      {
        f.num_sheets++;
      }
    }


  }
  

public class SViewPoints
{
  /// <summary>
  /// Builds the name from the sheet's number and name, the category and, if present, the title
  /// block taken from the sheet descriptions. For category "Plans", number "A101", name "Level 1"
  /// and extension ".png", with number and name unchanged by GetValidFileName and no title block,
  /// the result is " - Plans - A101 - Level 1.png". With title block "TB" it becomes " - TB - Plans
  /// - A101 - Level 1.png".
  /// </summary>
  public static string getSheetImageFileName(vim.SSheet s, string SheetCategoryName, string sheetExt){
    string titleblock_name = null;
    if(null != s.desc && s.desc.descriptions != null)
    {
    // Only a description whose key is exactly this string, non-breaking spaces included, supplies
    // the title block name.
    var identityDataAssemblyName = s.desc.descriptions.Find(it => it.key == "IDENTITY DATA\u00A0\u00A0\u00A0Assembly: Name");
    if(null != identityDataAssemblyName){
      titleblock_name = identityDataAssemblyName.value;
    }
    }
    if(null == sheetExt)
      sheetExt = vim.SSheet.IMAGE_EXT;

    string format = " - {0} - {1} - {2}{3}";
    if(!string.IsNullOrEmpty(titleblock_name))
    {
      // Braces in the title block are doubled so that string.Format prints them as literal text
      // rather than reading them as placeholders. Unlike number and name, the title block and
      // category are not passed through GetValidFileName.
      format = " - " + titleblock_name.Replace("{", "{{").Replace("}", "}}") + format; 
    }
    return string.Format(format, SheetCategoryName, ralveto.Utils.GetValidFileName(s.number), ralveto.Utils.GetValidFileName(s.name), sheetExt);
  }

}
}
