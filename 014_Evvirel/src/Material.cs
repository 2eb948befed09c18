/*
 * Builds material descriptions for export. MaterialDesc is either a fixed white test material or
 * takes the colour and material name Tekla reports for a model object, and it then derives its Id
 * by hashing its fields. MaterialLinker only calls its base constructor.
 */
using System;
using System.Text;

using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using Tekla.Structures.Catalogs;
using amazon.lib;

namespace Evvirel
{
	class MaterialLinker : vim.Vimexp2.vMaterialLinker
	{
		public MaterialLinker() : base()
		{

		}
	}

	class MaterialDesc : vim.Vimexp2.SceneMaterial
    {
		public MaterialDesc() : base()
		{
			data.name = String.Format("test material");
			data.diffuse_color = new vim.Vector3 { x = 1.0f, y = 1.0f, z = 1.0f };
			data.glossness = 0.9f;
			GuidCalculate();
		}

		public MaterialDesc(ModelObject mo) : base()
		{
			Color color = new Color();
			bool response = ModelObjectVisualization.GetRepresentation(mo, ref color);
			// If no representation colour is found, the constructor returns before setting the
			// name, the colour or the Id.
			if (!response) return;

			Part part = mo as Part;
			if (part != null)
			{
				data.name = part.Material.MaterialString;
			}

			data.diffuse_color = new vim.Vector3 { x = (float)color.Red, y = (float)color.Green, z = (float)color.Blue };
			// Stored transparency is one minus the colour's Transparency, so 0.25 becomes 0.75.
			data.transparency = 1.0f - (float)color.Transparency;
			GuidCalculate();
		}

		public MaterialDesc(CatalogHandler CatalogHandler, Material m) : base()
		{
			if (CatalogHandler.GetConnectionStatus())
			{
				CatalogHandler.GetMaterialItems().Current.Select(m.MaterialString);
			}
		}

		/// <summary>
		/// Appends the appearance fields in a fixed order and hashes the result. Adding, removing
		/// or reordering fields changes every material Id.
		/// </summary>
		void GuidCalculate()
        {
			StringBuilder str = new StringBuilder();
			str.Append(data.name);
			str.Append(data.diffuse_color.x);
			str.Append(data.diffuse_color.y);
			str.Append(data.diffuse_color.z);
			str.Append(data.diffuse_map_id);
			str.Append(data.scale.x);
			str.Append(data.scale.y);
			str.Append(data.glossness);
			str.Append(data.transparency);
			str.Append(data.bump_map_id);
			base.Id = vimexp.Utils.IntToGUID(vim.Hash.Int(str.ToString()));
		}
    }
}
