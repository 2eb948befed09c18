/*
 * Builds scene materials from three sources: a default grey, an image file name, or a SketchUp
 * material array. Each constructor fills in data and then calls SetId, which derives the Id from a
 * hash of selected fields, so materials that agree in those fields share an Id. A texture is added
 * to the current scene part only when TextureDesc found its file.
 */
using System;
using vim;
using vimexp;
using System.Text;
using vim.Vimexp2;

namespace Beldelin
{
	public class MaterialDesc : SceneMaterial
	{
		public MaterialDesc()
		{
			// Neutral grey at 70 percent in each channel.
			data.name = "Daltalia_Default";
			data.diffuse_color = new vim.Vector3 { x = 0.7f, y = 0.7f, z = 0.7f };
			SetId();
		}

		public MaterialDesc(string image_name)
		{
			data.name = "image_" + image_name;
			data.diffuse_color = new vim.Vector3 { x = 1.0f, y = 1.0f, z = 1.0f };
			TextureDesc texture = new TextureDesc(image_name);
			if(texture.Id != vimexp.Guid.Empty)
			{
				data.diffuse_map_id = texture.Id;
				Export.CurrentScenePart.Add(texture);
			}
			// This check is case-sensitive, unlike the lower-cased check in the array constructor.
			if(image_name.Contains(".png"))
				data.alpha_test = true;
			data.scale = new vim.Vector2 { x = 1.0f, y = 1.0f };
			SetId();
		}

		/// <summary>
		/// Expected array layout: [0] name, [1] image name or null, [2..4] RGB as ints from 0 to
		/// 255, [5] alpha as an int, [6] transparency as a double. Elements of any other type make
		/// the casts throw InvalidCastException.
		/// </summary>
		public MaterialDesc(object obj_material)
		{
			data.name = "Daltalia_Default";

			if(!(obj_material is System.Array arr_material))
				return;
			data.name = arr_material.GetValue(0) as string;

			string image_name = arr_material.GetValue(1) as string;
			data.diffuse_color = new vim.Vector3();
			// Bytes are scaled to 0..1, for example 178 / 255 ≈ 0.698.
			data.diffuse_color.x = (int) arr_material.GetValue(2) / 255.0f;
			data.diffuse_color.y = (int) arr_material.GetValue(3) / 255.0f;
			data.diffuse_color.z = (int) arr_material.GetValue(4) / 255.0f;

			if(image_name != null)
			{
				TextureDesc texture = new TextureDesc(image_name);
				if(texture.Id != vimexp.Guid.Empty)
				{
					data.diffuse_map_id = texture.Id;
					Export.CurrentScenePart.Add(texture);
					// When a texture was found, the base colour is reset to white, replacing the
					// colour read above.
					data.diffuse_color = new vim.Vector3 { x = 1.0f, y = 1.0f, z = 1.0f };
				}
			}

			int alpha = (int) arr_material.GetValue(5);
			float alpha_value = alpha / 255.0f;
			data.transparency = (float) (double) arr_material.GetValue(6);

			// Only a strictly partial transparency counts as glass: 0.5 gives glass, while 0.995
			// or 0.005 gives a general material.
			if(data.transparency > 0.01f && data.transparency < 0.99f)
			{
				data.material_type = Export.Material_Type.Material_type_glass0;
				data.specular_color = new vim.Vector3 { x = 1.0f, y = 1.0f, z = 1.0f };
				data.roughness = 0.0f;
				data.glossness = 1.0f;
			}
			else
			{
				data.material_type = Export.Material_Type.Material_type_general;
				data.roughness = 0.0f;
				data.glossness = 0.0f;
			}

			// The PNG alpha cutout with a 0.35 threshold applies only when transparency is exactly
			// zero.
			if(image_name != null && image_name.ToLower().Contains(".png") && data.transparency == 0f)
			{
				data.alpha_test_value = 0.35f;
				data.alpha_test = true;
			}

			data.scale = new vim.Vector2 { x = 1.0f, y = 1.0f };
			SetId();
		}

		/// <summary>
		/// Concatenates the name, colour, map ids, roughness, transparency and offset, hashes the
		/// text, and converts the int hash through a uint into a Guid. Fields outside this list,
		/// such as material_type, do not affect the Id.
		/// </summary>
		public void SetId()
		{
			var code_string = new StringBuilder();

			if(!string.IsNullOrEmpty(data.name))
				code_string.Append(data.name);

			code_string.Append(data.diffuse_color.x);
			code_string.Append(data.diffuse_color.y);
			code_string.Append(data.diffuse_color.z);
			code_string.Append(data.diffuse_map_id);
			code_string.Append(data.bump_map_id);
			code_string.Append(data.roughness);
			code_string.Append(data.transparency);
			code_string.Append(data.offset.x);
			code_string.Append(data.offset.y);
			Id = vimexp.Utils.IntToGUID((uint) code_string.ToString().GetHashCode());
		}
	};
}
