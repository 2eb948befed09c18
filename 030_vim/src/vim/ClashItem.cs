/*
 * Holds one clash record between two sources: a center point, a distance, a source, category,
 * discipline and authoring-tool id for each side, plus a level, grids, a name, a status code and a
 * guid. It also supplies static readers that build the record from protocol-buffer data. Each
 * reader starts from a default struct and fills it through a ref overload, because a struct passed
 * by value would leave the caller's copy unchanged. The byte-array forms wrap the buffer in a
 * MemoryStream that is disposed once reading ends.
 */
using SilentOrbit.ProtocolBuffers;
using System.IO;

namespace vim
{
public partial class SMarker {
  public partial struct ClashItem {
    public Vector3 center;

    public float distance { get; set; }

    public string src0 { get; set; }

    public string src1 { get; set; }

    public string category0 { get; set; }

    public string category1 { get; set; }

    public int discipline0 { get; set; }

    public int discipline1 { get; set; }

    public string level { get; set; }

    public string grid1 { get; set; }

    public string grid2 { get; set; }

    public string authoring_tool_id0 { get; set; }

    public string authoring_tool_id1 { get; set; }

    public string name { get; set; }

    public int navisworks_status { get; set; }

    public string guid { get; set; }
  }
  public partial struct ClashItem {
    static public SMarker.ClashItem Deserialize(Stream stream)
    {
      SMarker.ClashItem instance;
      instance = new SMarker.ClashItem();
      Deserialize(stream, ref instance);
      return instance;
    }

    static public SMarker.ClashItem DeserializeLengthDelimited(Stream stream)
    {
      SMarker.ClashItem instance;
      instance = new SMarker.ClashItem();
      DeserializeLengthDelimited(stream, ref instance);
      return instance;
    }

    static public SMarker.ClashItem DeserializeLength(Stream stream, int length)
    {
      SMarker.ClashItem instance;
      instance = new SMarker.ClashItem();
      DeserializeLength(stream, length, ref instance);
      return instance;
    }

    static public SMarker.ClashItem Deserialize(byte[] buffer)
    {
      SMarker.ClashItem instance;
      instance = new SMarker.ClashItem();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, ref instance);
      return instance;
    }

    /// <summary>
    /// Updates the caller's struct in place through ref and also returns a copy of the filled
    /// struct, so either one can be used afterwards.
    /// </summary>
    static public SMarker.ClashItem Deserialize(byte[] buffer, ref SMarker.ClashItem instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, ref instance);
      return instance;
    }
  }
}
}
