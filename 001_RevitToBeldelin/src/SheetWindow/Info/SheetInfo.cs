/*
 * Value key that identifies a sheet by its integer element id plus either its document name or its
 * Document object. The static useDocName switch is shared by all instances and chooses which one
 * the constructors, equality and hashing use. It must not change while instances are held in hash
 * sets or dictionary keys.
 */
using System;
using Autodesk.Revit.DB;

namespace RevitToBeldelin.SheetWindow.Info
{
	internal struct SheetInfo : IEquatable<SheetInfo>
	{
		internal static bool useDocName = true;
		internal int id;
		internal Document doc;

		private string docName;
		internal string DocName => docName;

		internal SheetInfo(ViewSheet sheet)
		{
			id = sheet.Id.IntegerValue;
			doc = sheet.Document;
			if (useDocName) { docName = CommonUtils.GetDocName(doc); } else { docName = null; }
		}

		internal SheetInfo(int _id, Document _doc)
		{
			id = _id;
			doc = _doc;
			if (useDocName) { docName = CommonUtils.GetDocName(doc); } else { docName = null; }
		}

		/// <summary>
		/// Sets the name directly whatever useDocName is; with the switch off, such keys compare by
		/// a null document.
		/// </summary>
		internal SheetInfo(int _id, string _docName)
		{
			id = _id;
			docName = _docName;
			doc = null;
		}

		internal SheetInfo(int _id)
		{
			id = _id;
			docName = null;
			doc = null;
		}

		public override int GetHashCode()
		{
			if (useDocName) { return id.GetHashCode() + (docName != null ? docName.GetHashCode() : 0); }
			else { return id.GetHashCode() + (doc != null ? doc.GetHashCode() : 0); }
		}

		public override bool Equals(object obj)
		{
			return obj is SheetInfo && Equals((SheetInfo)obj);
		}

		public bool Equals(SheetInfo other)
		{
			if (useDocName)
			{
				return id == other.id &&
					   string.Equals(docName, other.docName);
			}
			else
			{
				if (id != other.id) return false;
				if (doc == null)
				{
					return other.doc == null;
				}

				return doc.Equals(other.doc);
			}
		}
	}
}
