/*
 * Builds property components whose ids are hashes of their properties, one per Revit document in
 * the current scene, and adds the time spent to the scene's props timing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using amazon.lib;
using vimexp;
using vim.Vimexp2;
using Utils = vimexp.Utils;

namespace RevitToBeldelin
{
	public class PropComponent : vProp_Component
	{
		private PropComponent(Document doc)
		{
			var filename = Path.GetFileNameWithoutExtension(doc.PathName);
			CalculateDocGuid(filename);
		}

		private PropComponent()
		{
			CalculateGuid();
		}

		public static PropComponent CreatePointCloud(ref PropComponent parent, int idx)
		{
			if (parent == null)
			{
			}

			return new PropComponent();
		}

		/// <summary>
		/// Cached by document hash code, so repeated calls for one document return the same
		/// instance; the finally block records elapsed milliseconds even on a cache hit.
		/// </summary>
		public static PropComponent Create(Document doc)
		{
			var startTicks = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;
			try
			{
				var key = new KeyValuePair<int, vimexp.Guid>(doc.GetHashCode(), vimexp.Guid.Empty);
				if (DocumentStack.GetCurrentScene().CreatedPropComponents.TryGetValue(key, out var exist))
					return exist;

				var PropComponent = new PropComponent(doc);
				DocumentStack.GetCurrentScene().CreatedPropComponents.Add(key, PropComponent);

				return PropComponent;
			}
			finally
			{
				DocumentStack.GetCurrentScene().stats.timings.props += DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - startTicks;
			}
		}

		/// <summary>
		/// Hashes each property's key pair and value. Inside values, the document file name is
		/// replaced by the scene id, so the hash follows the scene rather than the file name. With
		/// a Parent, the parent id is mixed in and only the low half is set; in both cases the high
		/// half ends as 0.
		/// </summary>
		private void CalculateDocGuid(string docName)
		{
            vim.Hash.State64 hash = vim.Hash.Reset(0);
            foreach (var prop in Props2)
			{
				// compose string from key and value
				hash.Update(prop.Key.Key);
				hash.Update(prop.Key.Value);
				if (prop.Value != null && prop.Value.Contains(docName))
					hash.Update(prop.Value.Replace(docName, DocumentStack.GetCurrentScene().SceneId));
				else
					hash.Update(prop.Value);
			}

			if (Parent != null)
			{
				hash.Update(Parent.Id.ToByteArray());
				data.id.lo = hash.Get();
			}
			else
			{
				Id = Utils.LongToGUID(hash.Get());
			}
            data.id.hi = 0;
        }

	}
}
