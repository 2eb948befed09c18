// New in the build: written from its callers (ralveto Props5.Search set and condition import, vim.MarkerAPI search-set import).
using System.Xml.Serialization;

// Classes for the Navisworks exchange XML (search and selection sets), in the form xsd.exe gives:
// only the elements and attributes that the search-set import reads. Other content is skipped.
namespace NwExchange
{
    /// <summary>
    /// The document element must be exchange with no namespace; XmlSerializer throws on any other
    /// root.
    /// </summary>
    [XmlRoot("exchange", Namespace = "", IsNullable = false)]
    public class exchange
    {
        /// <summary>
        /// With two XmlElement attributes on one object array, XmlSerializer picks the item type by
        /// element name and keeps the children in document order, so readers must test the type of
        /// each item.
        /// </summary>
        [XmlElement("findspec", typeof(findspec))]
        [XmlElement("selectionsets", typeof(selectionsets))]
        public object[] Items { get; set; }
    }

    public class selectionsets
    {
        [XmlElement("viewfolder", typeof(viewfolder))]
        [XmlElement("selectionset", typeof(selectionset))]
        public object[] Items { get; set; }
    }

    public class viewfolder
    {
        /// <summary>
        /// A viewfolder may hold further viewfolders, so the set tree can be of any depth.
        /// </summary>
        [XmlElement("viewfolder", typeof(viewfolder))]
        [XmlElement("selectionset", typeof(selectionset))]
        public object[] Items { get; set; }

        [XmlAttribute]
        public string name { get; set; }
    }

    public class selectionset
    {
        /// <summary>
        /// Read from a child element named findspec, the default name for a property without an
        /// attribute.
        /// </summary>
        public findspec findspec { get; set; }

        [XmlAttribute]
        public string name { get; set; }
    }

    public class findspec
    {
        /// <summary>
        /// The conditions wrapper element holds condition children; without the wrapper the array
        /// stays null.
        /// </summary>
        [XmlArrayItem("condition", IsNullable = false)]
        public condition[] conditions { get; set; }

        /// <summary>
        /// Kept as the raw attribute text, not parsed into a bool.
        /// </summary>
        [XmlAttribute]
        public string disjoint { get; set; }
    }

    public class condition
    {
        public nameType category { get; set; }
        public nameType property { get; set; }
        public dataType value { get; set; }

        /// <summary>
        /// The attribute text must equal an enum member name exactly, such as not_equals;
        /// XmlSerializer throws on any other value.
        /// </summary>
        [XmlAttribute]
        public findspectestType test { get; set; }

        [XmlAttribute]
        public string flags { get; set; }
    }

    public class nameType
    {
        public name name { get; set; }
    }

    public class name
    {
        [XmlAttribute]
        public string @internal { get; set; }

        [XmlText]
        public string Value { get; set; }
    }

    public class dataType
    {
        public data data { get; set; }
    }

    public class data
    {
        public name name { get; set; }

        [XmlAttribute]
        public datatypeType type { get; set; }

        /// <summary>
        /// XmlText on an array collects every text node of the element.
        /// </summary>
        [XmlText]
        public string[] Text { get; set; }
    }

    public enum findspectestType
    {
        equals,
        not_equals,
        contains,
        wildcard,
        less_than,
        less_equal,
        greater_than,
        greater_equal,
        prop,
        no_prop,
        attrib,
        no_attrib,
        same_type,
        never,
    }

    public enum datatypeType
    {
        /// <summary>
        /// Escaped keywords; in XML the names are bool and float, as written.
        /// </summary>
        @bool,
        @float,
        int32,
        wstring,
        linear,
        area,
        volume,
        angle,
        time,
        name,
    }
}
