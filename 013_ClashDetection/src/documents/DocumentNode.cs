using System.Text;
using static ralveto.Project;
using UnityEngine;
using aux;
namespace documents
{
	public abstract class DocumentNode : INode
	{
		/// <summary>
		/// All nodes share one buffer. ToString() clears it, and ToString(int) appends each
		/// descendant into it recursively.
		/// </summary>
		static StringBuilder toStringBuffer = new StringBuilder();

		private string _id;
		protected const char indentSymbol = 	' ';
		protected const int indentMultiplyer = 	4;

		public abstract int ChildrenCount { get; }

		public abstract INode GetChild(int index);

		public abstract int IndexOf(INode child);

		public abstract int Order { get; internal set; }

		public virtual INode Parent { get; protected internal set; }

		public DocumentNodeTypeEnum NodeType { get; protected set; }

		private string _title = string.Empty;
		public virtual string Title 
		{
			get 
			{
				return _title;		
			}
			set 
			{
				// Any real change drops the cached Id, since it is built from the title.
				if(_title == value)return;
				_title = value;
				ResetId();
			}
		}

		public void ResetId()
		{
			_id = null;
		}

		/// <summary>
		/// Cached path. The document's path wins; otherwise it is the parent Id plus "/" plus the
		/// title, e.g. "a" and "b" give "a/b". A parentless node yields its title, or "" when
		/// untitled. ResetId clears only this node, so children keep Ids built from an old parent
		/// Id.
		/// </summary>
		public virtual string Id
		{
			get
			{
				if (_id == null)
				{
					if (Document != null)_id = Document.FullPath();
					else
					{
						DocumentNode pNode = Parent as DocumentNode;
						_id = pNode != null ? string.Format("{0}/{1}", pNode.Id, Title) : (string.IsNullOrEmpty(Title) ? string.Empty : Title);
					}
				}
				return _id;

			}
		}



		protected DocumentNode(DocumentNodeTypeEnum nodeType)
		{
			NodeType = nodeType;
		}

		public virtual IDocument Document { get; protected internal set; }

		public virtual void UpdateDataFromDocument()
		{
			ResetId();
		}

		public override string ToString()
		{
			toStringBuffer.Length = 0;

			ToString(0);
			return toStringBuffer.ToString();
		}

		public virtual void ToString(int indent)
		{
			string s = indent > 0 ? new string(indentSymbol, indent * indentMultiplyer) : string.Empty;
			toStringBuffer.AppendFormat("{0}{1}: #{2} - '{3}'\n", s, NodeType,Order, Id);

			for (int i = 0; i < ChildrenCount; i++)
			{
				(GetChild(i) as DocumentNode).ToString(indent + 1);
			}
		}

		/// <summary>
		/// True when node is this node or one of its ancestors.
		/// </summary>
		public bool IsThatARelative(INode node)
		{
			if (node == null)return false;
			INode p = this;
			while (p != null)
			{
				if (p == node)return true;
				p = p.Parent;
			}
			return false;
		}

	}
}
