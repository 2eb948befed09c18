/*
 * Identifies a search set by GUID and by a path of names, and converts to and from the search
 * proto form. Before a proto's GUID is read, update_GUID is called on it, and update_guid is
 * called on a new proto once its fields are set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NwExchange;

namespace ralveto
{
    public partial class Project
    {
        public partial class Props5
        {
            public partial class Search
            {
                // SetRef: =======================================================
                public class SetRef
                {
                    public Guid GUID { get; private set; }
                    public List<string> Path { get; private set; }
                    public long AmountParrots { get => 64; }

                    // override ToString: =======================================================
                    public override string ToString()
                    {
                        var txt = new StringBuilder();
                        // Example: a path of "A" and "B" prints as "GUID: <guid> Path: A/B"; a
                        // null path leaves out the Path part.
                        txt.Append("GUID: "); txt.Append(GUID.ToString());
                        if (Path != null)
                        {
                            txt.Append(" Path: ");
                            for (int i = 0; i < Path.Count; i++)
                            {
                                if (i != 0) txt.Append('/');
                                txt.Append(Path[i]);
                            }
                        }
                        return txt.ToString();
                    }

                    // write: =======================================================
                    public vim.SearchProto.SetRef create()
                    {
                        var res = new vim.SearchProto.SetRef();

                        res.GUID = this.GUID;
                        // The path is copied into a new list, so the proto and this object do not
                        // share it.
                        res.path = new List<string>(this.Path);
                        res.update_guid();

                        return res;
                    }

                    // FUNCTION: =======================================================
                    public SetRef(vim.SearchProto.SetRef s)
                    {
                        s.update_GUID();
                        GUID = s.GUID;
                        // Copied here too, so later changes to the proto's list do not reach this
                        // object.
                        Path = new List<string>(s.path);
                    }

                    // FUNCTION: =======================================================
                    public SetRef(Guid guid, List<string> Path)
                    {
                        GUID = guid;
                        // Stored as given, not copied.
                        this.Path = Path;
                    }
                }
            }
        }
    }
}
