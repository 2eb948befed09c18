/*
 * Compares two memory streams byte by byte over their whole contents, whatever their positions.
 * Two nulls count as equal; one null or different lengths count as unequal.
 */
using System.IO;

namespace ralveto.difference {
  public static class Utils {

    public static bool IsStreamsEqual(MemoryStream s1, MemoryStream s2) {
      if(s1==null && s2==null)
        return true;
      if(s1==null || s2==null)
        return false;
      if(s1.Length!=s2.Length)
        return false;
      byte[] data1 = s1.ToArray();
      byte[] data2 = s2.ToArray();
      for(int i = 0; i<s1.Length; i++)
        if(data1[i]!=data2[i])
          return false;
      return true;
    }

  }
}
