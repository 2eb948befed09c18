/*
 * Turns lists of deleted and inserted strings into changes. A deleted item paired with an inserted
 * item that the comparer ranks equal becomes a change. It is reported as old and new unless
 * eqComparer says the two are fully equal. Unmatched deleted items stay deleted and unmatched
 * inserted items stay inserted.
 */
using System.Collections.Generic;

namespace ralveto.difference {
  public class Changes {

    public List<string> inserted;
    public List<string> deleted;

    /// <summary>
    /// Returns false with all outputs null when both lists are null. Example with a comparer on the
    /// text before the colon: deleted [a:1, b:1] and inserted [a:2, c:1] give old [a:1], new [a:2],
    /// deleted [b:1] and inserted [c:1].
    /// </summary>
    public bool GetLists(out List<string> resChangedOld, out List<string> resChangedNew,
        out List<string> resDeleted, out List<string> resInserted,
        IComparer<string> comparer = null, EqualityComparer<string> eqComparer = null) {
      resChangedOld = null;
      resChangedNew = null;
      resDeleted = null;
      resInserted = null;
      if(inserted==null && deleted==null)
        return false;
      if (comparer==null)
        comparer = Comparer<string>.Default;
      resChangedOld = new List<string>();
      resChangedNew = new List<string>();
      resDeleted    = new List<string>();
      resInserted   = new List<string>();
      List<string> consumed = new List<string>();
      if(deleted!=null) {
        foreach(string itemd in deleted) {
          string found;
          if(inserted!=null && (found=inserted.Find(itemi => comparer.Compare(itemi, itemd)==0))!=null) {
            consumed.Add(found);
            if(eqComparer==null || !eqComparer.Equals(found, itemd)) {
              resChangedNew.Add(found);
              resChangedOld.Add(itemd);
            }
          }
          else
            resDeleted.Add(itemd);
        }
        if(inserted!=null) {
          foreach(string itemi in inserted) {
            string consumedItem;
            if((consumedItem=consumed.Find(itemc => comparer.Compare(itemi, itemc)==0))==null) {
              resInserted.Add(itemi);
            }
          }
        }
      } else {
        if(inserted!=null)
          resInserted.AddRange(inserted);
      }
      return true;
    }

    public override string ToString() {
      string res = deleted==null ? "" : "del:"+deleted.Count;
      if(inserted!=null) {
        if(res.Length>0)
          res += ", ";
        res += "ins:"+inserted.Count;
      }
      return res;
    }

  }
}
