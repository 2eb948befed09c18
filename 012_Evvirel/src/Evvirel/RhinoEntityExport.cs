/*
 * Writes Rhino-specific attributes into EntityStorage. Each StartEntity overload opens an item,
 * writes the attributes of a layer or object, and then pushes the item onto the id generator's
 * path stack; the caller must pop that entry when leaving the node. The document overload labels
 * the scene's item with the file's name and path.
 */
using System;
using Rhino.DocObjects;
using vimexp;

namespace Evvirel
{
	using ralveto.db;


	public sealed class RhinoEntityExport : EntityExport
	{
		private readonly EvvirelIdGenerator _evvirelIdGenerator;

		public RhinoEntityExport(EntityStorage storage) : base(storage)
		{
			_evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
		}

		public static RhinoEntityExport Create(EntityStorage storage)
		{
			return new RhinoEntityExport(storage);
		}

		public void ExportEntityAttributes(int item_id, Rhino.RhinoDoc doc)
		{
			// A document without a path gets an empty source file name.
			string filePath = doc.Path == null ? "" : Rhino.RhinoDoc.ActiveDoc.Path;
			var fileName = System.IO.Path.GetFileNameWithoutExtension(doc.Name == null ? "Unnamed" : doc.Name);
			storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, fileName);
			storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, filePath);
		}

		public void ExportEntityAttributes(int item_id, int layerIdx)
		{
			var rh_layer = Rhino.RhinoDoc.ActiveDoc.Layers[layerIdx];
			storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, rh_layer.Name);
			storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, "Layer");
		}

		/// <summary>
		/// Any exception is logged and stops the remaining properties, but attributes already
		/// written stay stored.
		/// </summary>
		public void ExportEntityAttributes(int item_id, Rhino.DocObjects.RhinoObject robj)
		{
			try
			{
				storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib,robj.ObjectType.ToString());

				var nameAttr = robj.ObjectType.ToString();

				if (robj is Rhino.DocObjects.InstanceObject insRobj)
				{
					nameAttr = insRobj.InstanceDefinition.Name ?? nameAttr;
				}
				 
				// The name falls back from the object's name, to the block definition name for
				// instances, to the object type.
				ExportPropertyAttributes(item_id, EntityAttributes.NwNameAttrib, robj.Name ?? nameAttr);
				
				AddGroupProperty("Object Type", robj.ObjectType.ToString(), null, item_id);
				AddGroupProperty("Color Source", robj.Attributes.ColorSource.ToString(), null, item_id);

				// A layer index of -1 skips the layer name and color properties.
				if (robj.Attributes.LayerIndex > -1)
				{
					var txt = robj.Document.Layers[robj.Attributes.LayerIndex].Name;
					AddGroupProperty("Layer", txt, null, item_id);
					string lclr = $"{robj.Document.Layers[robj.Attributes.LayerIndex].Color.R.ToString()}, {robj.Document.Layers[robj.Attributes.LayerIndex].Color.G.ToString()}, {robj.Document.Layers[robj.Attributes.LayerIndex].Color.B.ToString()}";
					AddGroupProperty("Layer Color", lclr, null, item_id);
				}
				string txt1 = $"RGBA: {robj.Attributes.ObjectColor.R.ToString()}, {robj.Attributes.ObjectColor.G.ToString()}, {robj.Attributes.ObjectColor.B.ToString()}, {robj.Attributes.ObjectColor.A.ToString()}";
				AddGroupProperty("Object Color", txt1, null, item_id);

				string groupname = "User Attributes";
				// Each user string key becomes a property in the User Attributes group.
				foreach (var key in robj.Attributes.GetUserStrings())
				{
					string value = robj.Attributes.GetUserString(key);
					AddGroupProperty(key, value, groupname, item_id);
				}

			}
			catch (Exception ex)
			{
				amazon.lib.Log.WriteError("ExportEntityAttributes", ex);
			}

		}

		private void ExportPropertyAttributes(int item_id, ralveto.db.Attrib att, string pValue)
		{
			storage.AddAttribute(item_id, att, pValue);
		}


		public int StartEntity(int layerIdx)
		{
			// Attributes are written before the push, so the item exists in storage when its path
			// is recorded.
			var item_id = StartEntity();
			ExportEntityAttributes(item_id, layerIdx);
			_evvirelIdGenerator?.PushPathItemFor(item_id, layerIdx);
			return item_id;
		}
		public int StartEntity(Rhino.DocObjects.RhinoObject robj)
		{
			var item_id = StartEntity();
			ExportEntityAttributes(item_id, robj);
			_evvirelIdGenerator?.PushPathItemFor(item_id, robj);

			return item_id;
		}
	}
}
