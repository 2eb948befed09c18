/*
 * Writes attributes for exported entities into an EntityStorage that it holds until Done. A caller
 * gets an entity id from StartEntity, attaches attributes to it with the Add and Export methods,
 * and closes it with DoneEntity. Positionings are serialized into one blob stored on entity 1.
 * Native and group properties reuse the storage's single TempAttrib and refill its fields before
 * each AddAttribute call.
 */
using amazon;
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using ralveto;
using ralveto.db;
using vim;

namespace vimexp
{
	///<summary>writes export data - based on vim types VimedTreeNode. Typically used by the products (Revit, Rhino, SU).</summary>
	public class EntityExport
	{
		protected EntityStorage storage;

		protected AttribBase TempAttrib => storage.TempAttrib;

		public EntityExport(EntityStorage storage)
		{
			this.storage = storage;
		}

		static readonly string NwTypeAttribScene = LocResources.Resources.NwTypeAttribScene;
		static readonly string NwTypeAttribLink = LocResources.Resources.NwTypeAttribLink;


		public int StartEntity()
		{
			return storage.StartEntity();
		}

		/// <summary>
		/// Marks the item as a link-type model node and stamps it with the export time in ticks,
		/// the author and the product version.
		/// </summary>
		public void AddModelNodeCommonProperties(int itemId, ulong evvirelId, string evvirelSceneId, VimedTreeNode node, long exportTimeTicks, string exportAuthor, string productVersion)
		{
			storage.AddAttribute(itemId, EntityAttributes.NwTypeAttrib, NwTypeAttribLink);
			storage.AddAttribute(itemId, EntityAttributes.EvvirelSceneIdAttrib, evvirelSceneId);
			storage.AddAttribute(itemId, EntityAttributes.EvvirelIdAttrib, evvirelId);
			storage.AddAttribute(itemId, EntityAttributes.EvvirelSceneNodeDataAttrib, node);
			storage.AddAttribute(itemId, EntityAttributes.EvvirelNodeTypeAttrib, (long)HierarchyNodeType.Model);

			storage.AddAttribute(itemId, EntityAttributes.EvvirelExportTimeStampAttrib, exportTimeTicks);
			storage.AddAttribute(itemId, EntityAttributes.EvvirelExportAuthorAttrib, exportAuthor);
			storage.AddAttribute(itemId, EntityAttributes.EvvirelExportVersionAttrib, productVersion);
		}


		///<summary>Add positionings.</summary>
		public void SavePositioningsToDb(IEnumerable<Positioning> positionings)
		{
			// The whole sequence is turned into a list and written as one serialized blob on
			// entity 1. SaveCustomPositioningsToDb does the same under the custom positioning
			// attribute.
			var positioningsPackage = new Positionings
			{
				list = positionings.ToList()
			};
			var positioningsSerialized = Positionings.SerializeToBytes(positioningsPackage);
			storage.AddAttribute(1, EntityAttributes.EvvirelPositioningAttrib, positioningsSerialized);//type==blob
		}

		///<summary>Add positionings.</summary>
		public void SaveCustomPositioningsToDb(IEnumerable<Positioning> positionings)
		{
			var positioningsPackage = new Positionings
			{
				list = positionings.ToList()
			};
			var positioningsSerialized = Positionings.SerializeToBytes(positioningsPackage);
			storage.AddAttribute(1, EntityAttributes.EvvirelCustomPositioningAttrib, positioningsSerialized);//type==blob
		}

		/// <summary>
		/// Fills the scene root with its name, scene type, source file, host app id as ulong,
		/// export time in ticks, author, an empty VimedTreeNode, model node type, id and the web
		/// product version. The authoring tool is the only optional attribute and is skipped when
		/// null.
		/// </summary>
		public void AddCadRootNodeProperties(
			int entityId,
			string cadModelName,
			string cadModelFilePath,
			string authoringToolName,
			DateTime exportTime,
			string exportAuthor,
			ulong evvirelId,
			HostApp.Id hostAppId)
		{

			storage.AddAttribute(entityId, EntityAttributes.NwNameAttrib, cadModelName);
			storage.AddAttribute(entityId, EntityAttributes.NwTypeAttrib, NwTypeAttribScene);
			storage.AddAttribute(entityId, EntityAttributes.NwSourceFileNameAttrib, cadModelFilePath);

			if (authoringToolName != null)
			{
				storage.AddAttribute(entityId, EntityAttributes.EvvirelAuthoringToolAttrib, authoringToolName);
			}

			storage.AddAttribute(entityId, EntityAttributes.EvvirelHostAppIdAttrib, (ulong)hostAppId);

			//New attributes
			storage.AddAttribute(entityId, EntityAttributes.EvvirelExportTimeStampAttrib, exportTime.Ticks);
			storage.AddAttribute(entityId, EntityAttributes.EvvirelExportAuthorAttrib, exportAuthor);
			storage.AddAttribute(entityId, EntityAttributes.EvvirelSceneNodeDataAttrib, new VimedTreeNode());
			storage.AddAttribute(entityId, EntityAttributes.EvvirelNodeTypeAttrib, (long)HierarchyNodeType.Model);
			storage.AddAttribute(entityId, EntityAttributes.EvvirelIdAttrib, evvirelId);
			storage.AddAttribute(entityId, EntityAttributes.EvvirelExportVersionAttrib, ralveto.Utils.ProductVerWeb);
		}

		protected void AddNativeProperty(int item_id,
			string category_name, string category_display_name,
			string key, string keyDisplayName,
			string s_value, AttribBase.ValueType valueType = AttribBase.ValueType.DisplayString)
		{
			// TempAttrib is shared, so every field is set before the call. A null display name is
			// derived from the internal name, for both the category and the key.
			var p = TempAttrib;
			p.category_name = category_name;
			p.category_display_name = category_display_name ?? Constants.DisplayName(category_name);
			p.name = key;
			p.display_name = keyDisplayName ?? Constants.DisplayName(key);
			p.value_type = (int)valueType;
			storage.AddAttribute(item_id, p, s_value);
		}

		protected void AddGroupProperty(string propertyName, string propertyValue, string propertyCategory, int item_id)
		{
			// Blank values add nothing, e.g. " " or an empty string are dropped.
			if (string.IsNullOrWhiteSpace(propertyValue)) // value cleaning
				return;

			var p = TempAttrib;

			// With a category given, only its display name is set and category_name stays null.
			// Otherwise the category of NwNameAttrib is used.
			if (propertyCategory != null)// cat cleaning
			{
				p.category_name = null;
				p.category_display_name = propertyCategory;
			}
			else
			{
				p.category_name = EntityAttributes.NwNameAttrib.category_name;
				p.category_display_name = EntityAttributes.NwNameAttrib.category_display_name;
			}

			// The property carries only a display name and no internal name.
			p.name = null;
			p.display_name = propertyName;
			p.value_type = (int)AttribBase.ValueType.DisplayString;

			storage.AddAttribute(item_id, p, propertyValue);
		}

		public void ExportCategoryAttributes(int item_id, string categoryName, string categoryType)
		{
			storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, categoryName);
			storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, categoryType);
		}

		public void DoneEntity()
		{
			// Passes -1 as the parent when closing the current entity.
			storage.DoneEntity(-1);
		}

		public void Done()
		{
			// After the first Done the reference is null, so repeated calls return at once.
			if (storage == null)
				return;
			storage.Done();
			storage = null;
		}
	}
}
