/*
 * Writes the attributes of 12d XML elements into entity storage. StartEntity opens an entity and
 * dispatches on the element type to a helper that records the name and grouped properties. It then
 * pushes a path item built from that name and any IFC global id, and DoneEntity closes the entity
 * and pops the item, so the two calls must be paired. Nested attribute groups are walked
 * recursively, with a stack that turns the current nesting into a slash-separated category path.
 * ExportProjectAttributes works separately and fills the file-level entity from the document
 * header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;
using ralveto.db;

namespace Import12d
{
    public sealed class Import12dEntityExport : vimexp.EntityExport
    {
        private readonly EvvirelIdGenerator _evvirelIdGenerator;
        public Import12dEntityExport(vimexp.EntityStorage storage) : base(storage)
        {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
        }

        public static Import12dEntityExport Create(vimexp.EntityStorage storage)
        {
            return new Import12dEntityExport(storage);
        }

        /// <summary>
        /// A Stack enumerates from the top, so PathGenerate reverses it to list the outermost name
        /// first, each followed by a slash. Pushing attributes then Survey gives
        /// attributes/Survey/, and an empty stack gives an empty string.
        /// </summary>
        private class GroupNameBuilder : Stack<string>
        {
            public string PathGenerate()
            {
                string res = "";
                foreach(string part in this.Reverse())
                {
                    res += part + "/";
                }
                return res;
            }
        }
        /// <summary>
        /// Rejects trimesh_3d elements and elements without child nodes.
        /// </summary>
        bool shoulExported(XmlNode node)
        {
            if (node.Name == "trimesh_3d")
                return false;
            if (node.ChildNodes.Count == 0)
                return false;
            return true;
        }

        /// <summary>
        /// The name defaults to the element name and is replaced by any name child. Attributes
        /// children go through the group walk, and point_data becomes a Vertex Ids property.
        /// </summary>
        private void ExportStringSuperAttributes(int item_id, XmlNode node, out string name, ref string uuid)
        {
            name = node.Name;

            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name == "name")
                {
                    storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, child.InnerText);
                    name = child.InnerText;
                }                
                else if (child.Name == "attributes")
                {
                    GroupNameBuilder groupBuider = new GroupNameBuilder();
                    groupBuider.Push(child.Name);
                    Export12DAttributes(child, groupBuider, item_id, ref uuid);             
                }
                else if (child.Name == "point_data")
                {
                    // Collects every double-quoted substring, quotes included, joined by a comma
                    // and a space; text without a pair of quotes gives an empty value. For "12"
                    // "15" 3 the first pass takes chars 0..3 and the second 5..8, then no further
                    // quote is found, giving "12", "15".
                    string pnt_data = "";
                    int ptr = 0;
                    int next_ptr = 0;
                    do
                    {
                        ptr = child.InnerText.IndexOf('"', ptr);
                        next_ptr = child.InnerText.IndexOf('"', ptr + 1);
                        if (ptr < 0 || next_ptr < 0 || ptr + (next_ptr - ptr) > child.InnerText.Length) break;
                        pnt_data = pnt_data.Length != 0 ? pnt_data + ", " + child.InnerText.Substring(ptr, next_ptr - ptr + 1) : child.InnerText.Substring(ptr, next_ptr - ptr + 1);
                        ptr = next_ptr + 1;
                    }
                    while (ptr < child.InnerText.Length);

                    AddGroupProperty("Point data", pnt_data, "Vertex Ids", item_id);
                }
            }
        }
        /// <summary>
        /// The entity gets the file name and full path. Each child of the first application element
        /// goes into File Header, and each child of the first comments element into comments; if an
        /// element is missing, nothing is added for its group.
        /// </summary>
        public void ExportProjectAttributes(int item_id, XmlDocument xDoc, string file_path)
        {
            string name = Path.GetFileName(file_path);
            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, name);
            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwSourceFileNameAttrib, file_path);
            string group_name = "File Header";
            XmlElement root = xDoc.DocumentElement;
            // Export.ns maps the document's default namespace to xml12d, so Export must set it
            // before this runs.
            var ns = Export.ns;

            var attributeList = root.SelectSingleNode("//xml12d:application", ns);
            if (attributeList != null)
            {
                foreach (XmlNode node in attributeList)
                {
                    AddGroupProperty(node.Name, node.InnerText, group_name, item_id);
                }
            }
            group_name = "comments";
            var comments = root.SelectSingleNode("//xml12d:comments", ns);
            if (comments != null)
            {
                foreach (XmlNode node in comments)
                {
                    AddGroupProperty(node.Name, node.InnerText, group_name, item_id);
                }
            }
        }

        /// <summary>
        /// Only children whose first child is a text node become ungrouped properties, so nested
        /// elements are skipped. The name attribute is written only when a name child exists, and
        /// the return value is always null.
        /// </summary>
        public string ExportEntityModelAttributes(int item_id, XmlNode item, out string name)
        {
            name = item.Name;

            foreach (XmlNode child in item.ChildNodes)
            {
                if (child.Name == "name")
                {
                    storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, child.InnerText);
                    name = child.InnerText;
                }
                else if (child.FirstChild?.NodeType == XmlNodeType.Text)
                {
                    AddGroupProperty(child.Name, child.InnerText, null, item_id);
                }
            }
            return null;
        }

        /// <summary>
        /// A group holds its name in its first child and its members in the next sibling. The name
        /// is pushed for the recursive call and popped afterwards, so sibling groups get their own
        /// paths; groups without children are skipped.
        /// </summary>
        void Export12DAttributes(XmlNode node, GroupNameBuilder groups, int item_id, ref string uuid)
        {
            foreach(XmlNode attrib in node)
            {
                if (attrib.Name == "group")
                {
                    if (attrib.HasChildNodes)
                    {
                        groups.Push(attrib.FirstChild.InnerText);
                        Export12DAttributes(attrib.FirstChild.NextSibling, groups, item_id, ref uuid);
                        groups.Pop();
                    }
                }
                else if (attrib.Name == "text")
                {
                    // For text, the first child is the label and the last child the value. A label
                    // equal to ifcglobalid, ignoring case, sets uuid, and a later match overwrites
                    // an earlier one.
                    AddGroupProperty(attrib.FirstChild.InnerText, attrib.LastChild.InnerText, groups.PathGenerate(), item_id);
                    if (attrib.FirstChild.InnerText.ToLower() == "ifcglobalid")
                    {
                        uuid = attrib.LastChild.InnerText;
                    }
                }
                else if (attrib.Name == "real")
                {
                    // category_name and name are cleared, leaving the group path and the label as
                    // the display names. double.Parse throws on text that is not a number, and the
                    // exception propagates to the caller.
                    AttribBase attrib_base = storage.TempAttrib;
                    attrib_base.category_display_name = groups.PathGenerate();
                    attrib_base.value_type = (int)AttribBase.ValueType.Double;
                    attrib_base.category_name = null;
                    attrib_base.name = null;
                    attrib_base.display_name = attrib.FirstChild.InnerText;
                    storage.AddAttribute(item_id, attrib_base, double.Parse(attrib.LastChild.InnerText));
                }
            }
        }

        private void ExportPrimitiveAttributes(int item_id, XmlNode item, out string name, ref string uuid)
        {
            name = item.Name;
            bool named = false;
            foreach (XmlNode child in item.ChildNodes)
            {
                if (child.Name == "name")
                {
                    named = true;
                    storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, child.InnerText);
                    name = child.InnerText;
                }
                else if (child.Name == "attributes")
                {
                    GroupNameBuilder groupBuider = new GroupNameBuilder();
                    groupBuider.Push(child.Name);
                    Export12DAttributes(child, groupBuider, item_id, ref uuid);
                }
            }
            // Without a name child, the element name is stored as the name attribute.
            if (!named)
            {
                storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, item.Name);
                name = item.Name;
            }
        }

        /// <summary>
        /// The name and text-valued children of info become info properties, and attributes
        /// children go through the group walk. An IFC global id found there sets only the local
        /// uuid, so StartEntity pushes a null uuid for geometry. Without a name in info, the
        /// element name is stored; the return value is always null.
        /// </summary>
        public string ExportGeometryAttributes(int item_id, XmlNode item, out string name)
        {
            name = item.Name;
            string info_name = "info";
            string uuid = null;

            bool named = false;

            foreach (XmlNode child in item.ChildNodes)
            {
                if (child.Name == info_name)
                {
                    foreach (XmlNode info in child.ChildNodes)
                    {
                        if (info.Name == "name")
                        {
                            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, info.InnerText);
                            name = info.InnerText;
                            named = true;
                        }
                        else if (info.FirstChild?.NodeType == XmlNodeType.Text)
                        {
                            AddGroupProperty(info.Name, info.InnerText, info_name, item_id);
                        }
                    }
                    continue;
                }
                if (child.Name == "attributes")
                {
                    GroupNameBuilder groupBuider = new GroupNameBuilder();
                    groupBuider.Push(child.Name);
                    Export12DAttributes(child, groupBuider, item_id, ref uuid);
                }
            }
            if (!named)
            {
                storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, name);
            }
            return null;
        }

        public int StartEntity(XmlNode item, XML12d_ElementType element_type)
        {
            int item_id = base.StartEntity();

            string name = null;
            string uuid = null;

            // Element types without a case get no attributes and a null name.
            switch (element_type)
            {
                case XML12d_ElementType.Model:
                    ExportEntityModelAttributes(item_id, item, out name);
                    break;
                case XML12d_ElementType.Primitive:
                    ExportPrimitiveAttributes(item_id, item, out name, ref uuid);
                    break;
                case XML12d_ElementType.StringSuper:
                    ExportStringSuperAttributes(item_id, item, out name, ref uuid);
                    break;                
                case XML12d_ElementType.Geometry:
                    ExportGeometryAttributes(item_id, item, out name);
                    break;
            }
            // The path item is pushed only when an id generator exists. DoneEntity pops it, so
            // each StartEntity needs exactly one DoneEntity.
            _evvirelIdGenerator?.PushPathItemFor(item_id, uuid, element_type, name);

            return item_id;
        }

        public void DoneEntity()
        {
            base.DoneEntity();
            _evvirelIdGenerator?.PopPathItem();
        }
    }
}
