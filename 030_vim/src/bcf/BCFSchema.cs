/*
 * Maps BCF issue files to objects for XmlSerializer. Markup is the root of a topic's markup
 * document and holds its header file list, the topic, its comments and its viewpoint entries.
 * VisualizationInfo is the root of a viewpoint document and holds the selected, hidden and
 * coloured components, the cameras, lines and clipping planes. Apart from Direction.Normalise the
 * types hold no logic, so reading and writing are driven wholly by the serializer attributes and
 * the paired *Specified flags.
 */
using System;
using System.Xml.Serialization;

// The buildingSMART BCF 2.1 XML schema (markup.xsd, visinfo.xsd) as XmlSerializer classes, in the
// form xsd.exe gives them: elements as properties, attributes with [XmlAttribute], optional value
// elements and attributes with a *Specified flag. Only the parts this code reads or writes.
namespace bcf
{
	[Serializable]
	[XmlRoot("Markup", Namespace = "", IsNullable = false)]
	public class Markup
	{
		/// <summary>
		/// XmlArrayItem gives a wrapper element: one &lt;Header&gt; holding one &lt;File&gt; per
		/// entry. A null array writes no &lt;Header&gt; at all.
		/// </summary>
		[XmlArrayItem("File", IsNullable = false)]
		public HeaderFile[] Header { get; set; }

		public Topic Topic { get; set; }

		/// <summary>
		/// A plain XmlElement on an array gives repeated &lt;Comment&gt; elements straight under
		/// &lt;Markup&gt;, with no wrapper, unlike Header.
		/// </summary>
		[XmlElement("Comment")]
		public Comment[] Comment { get; set; }

		[XmlElement("Viewpoints")]
		public ViewPoint[] Viewpoints { get; set; }
	}

	[Serializable]
	public class HeaderFile
	{
		public string Filename { get; set; }

		public DateTime Date { get; set; }

		/// <summary>
		/// XmlSerializer writes Date only when this flag is true and sets the flag when Date is
		/// read, so setting Date alone leaves it out of the output.
		/// </summary>
		[XmlIgnore]
		public bool DateSpecified { get; set; }

		public string Reference { get; set; }

		[XmlAttribute]
		public string IfcProject { get; set; }

		[XmlAttribute]
		public string IfcSpatialStructureElement { get; set; }

		/// <summary>
		/// Starts true, so a file element read without the attribute keeps true. Having no
		/// Specified flag, the attribute is written on every save.
		/// </summary>
		[XmlAttribute]
		public bool isExternal { get; set; } = true;
	}

	[Serializable]
	public class Topic
	{
		public string Title { get; set; }

		public string Priority { get; set; }

		public int Index { get; set; }

		[XmlIgnore]
		public bool IndexSpecified { get; set; }

		[XmlElement("Labels")]
		public string[] Labels { get; set; }

		/// <summary>
		/// Has no Specified flag, so it is always written; an unset value goes out as
		/// DateTime.MinValue.
		/// </summary>
		public DateTime CreationDate { get; set; }

		public string CreationAuthor { get; set; }

		public DateTime ModifiedDate { get; set; }

		[XmlIgnore]
		public bool ModifiedDateSpecified { get; set; }

		public string ModifiedAuthor { get; set; }

		public DateTime DueDate { get; set; }

		[XmlIgnore]
		public bool DueDateSpecified { get; set; }

		public string AssignedTo { get; set; }

		public string Description { get; set; }

		[XmlAttribute]
		public string Guid { get; set; }

		[XmlAttribute]
		public string TopicType { get; set; }

		[XmlAttribute]
		public string TopicStatus { get; set; }
	}

	[Serializable]
	public class Comment
	{
		public DateTime Date { get; set; }

		public string Author { get; set; }

		/// <summary>
		/// C# forbids a member named like its enclosing class, so the property is Comment1 and the
		/// element name restores &lt;Comment&gt;.
		/// </summary>
		[XmlElement("Comment")]
		public string Comment1 { get; set; }

		public CommentViewpoint Viewpoint { get; set; }

		[XmlAttribute]
		public string Guid { get; set; }
	}

	[Serializable]
	public class CommentViewpoint
	{
		[XmlAttribute]
		public string Guid { get; set; }
	}

	[Serializable]
	public class ViewPoint
	{
		public string Viewpoint { get; set; }

		public string Snapshot { get; set; }

		public int Index { get; set; }

		[XmlIgnore]
		public bool IndexSpecified { get; set; }

		[XmlAttribute]
		public string Guid { get; set; }
	}

	[Serializable]
	[XmlRoot("VisualizationInfo", Namespace = "", IsNullable = false)]
	public class VisualizationInfo
	{
		public Components Components { get; set; }

		public OrthogonalCamera OrthogonalCamera { get; set; }

		public PerspectiveCamera PerspectiveCamera { get; set; }

		[XmlArrayItem("Line", IsNullable = false)]
		public Line[] Lines { get; set; }

		[XmlArrayItem("ClippingPlane", IsNullable = false)]
		public ClippingPlane[] ClippingPlanes { get; set; }

		[XmlAttribute]
		public string Guid { get; set; }
	}

	[Serializable]
	public class Components
	{
		public ViewSetupHints ViewSetupHints { get; set; }

		[XmlArrayItem("Component", IsNullable = false)]
		public Component[] Selection { get; set; }

		public ComponentVisibility Visibility { get; set; }

		[XmlArrayItem("Color", IsNullable = false)]
		public ComponentColoringColor[] Coloring { get; set; }
	}

	[Serializable]
	public class ViewSetupHints
	{
		[XmlAttribute]
		public bool SpacesVisible { get; set; }

		[XmlIgnore]
		public bool SpacesVisibleSpecified { get; set; }

		[XmlAttribute]
		public bool SpaceBoundariesVisible { get; set; }

		[XmlIgnore]
		public bool SpaceBoundariesVisibleSpecified { get; set; }

		[XmlAttribute]
		public bool OpeningsVisible { get; set; }

		[XmlIgnore]
		public bool OpeningsVisibleSpecified { get; set; }
	}

	[Serializable]
	public class Component
	{
		public string AuthoringToolId { get; set; }

		[XmlAttribute]
		public string IfcGuid { get; set; }
	}

	[Serializable]
	public class ComponentVisibility
	{
		[XmlArrayItem("Component", IsNullable = false)]
		public Component[] Exceptions { get; set; }

		/// <summary>
		/// Without DefaultVisibilitySpecified set, nothing is written, and after reading, only the
		/// flag tells a missing attribute from an explicit false.
		/// </summary>
		[XmlAttribute]
		public bool DefaultVisibility { get; set; }

		[XmlIgnore]
		public bool DefaultVisibilitySpecified { get; set; }
	}

	[Serializable]
	public class ComponentColoringColor
	{
		/// <summary>
		/// Repeated &lt;Component&gt; elements sit directly inside each &lt;Color&gt; element, with
		/// no wrapper.
		/// </summary>
		[XmlElement("Component")]
		public Component[] Component { get; set; }

		// An ARGB or RGB colour as hex text, e.g. "FF00FF00".
		[XmlAttribute]
		public string Color { get; set; }
	}

	[Serializable]
	public class OrthogonalCamera
	{
		public Point CameraViewPoint { get; set; }

		public Direction CameraDirection { get; set; }

		public Direction CameraUpVector { get; set; }

		public double ViewToWorldScale { get; set; }
	}

	[Serializable]
	public class PerspectiveCamera
	{
		public Point CameraViewPoint { get; set; }

		public Direction CameraDirection { get; set; }

		public Direction CameraUpVector { get; set; }

		public double FieldOfView { get; set; }
	}

	[Serializable]
	public class Point
	{
		public double X { get; set; }

		public double Y { get; set; }

		public double Z { get; set; }
	}

	[Serializable]
	public class Direction
	{
		public double X { get; set; }

		public double Y { get; set; }

		public double Z { get; set; }

		// Scales this direction to unit length and returns it; a zero vector is left as it is.
		public Direction Normalise()
		{
			// Example: (3, 0, 4) has length 5 and becomes (0.6, 0, 0.8).
			double len = Math.Sqrt(X * X + Y * Y + Z * Z);
			if (len > 0)
			{
				X /= len;
				Y /= len;
				Z /= len;
			}
			// Changes this object in place and returns it for chaining, so every holder of the
			// same Direction sees the new values.
			return this;
		}
	}

	[Serializable]
	public class Line
	{
		public Point StartPoint { get; set; }

		public Point EndPoint { get; set; }
	}

	[Serializable]
	public class ClippingPlane
	{
		public Point Location { get; set; }

		public Direction Direction { get; set; }
	}
}
