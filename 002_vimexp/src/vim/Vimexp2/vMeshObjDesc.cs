/*
 * Wraps an ObjectDesc with a fresh random id and, on Save, adds it to the scene's object
 * descriptor list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using vimexp;
using amazon;
using amazon.lib;
using ralveto;
using Guid = vimexp.Guid;
namespace vim.Vimexp2
{
	using SceneDef = vimexp.SceneDef;
	public class vMeshObjDesc : IVIMEXP_Object
	{
		public VIMEXP_TYPE VIMEXP_object_type => VIMEXP_TYPE.OBJECT_DESCRIPTOR;
		public ushort VIMEXP_object_version => 1;


		public ObjectDesc data = new ObjectDesc()
		{
			components = new List<Guid>(),
			id = Guid.NewGuid()
		};

		public Guid Id
		{
			get { return data.id; }
			set { data.id = value; }
		}

		/// <summary>
		/// Id built from a hash of a fixed name, with zero as the high half.
		/// </summary>
		static readonly protected Guid meshObjectDescGuid = vimexp.Utils.LongToGUID(Hash.Long("MeshObjectDesc"), 0);

		/// <summary>
		/// Writes nothing to writer; it only registers data, and returns false after logging any
		/// error.
		/// </summary>
		public bool Save(BinaryWriter writer, SceneDef sceneDef)
		{
			try
			{
				if (sceneDef.object_descs == null)
					sceneDef.object_descs = new List<ObjectDesc>();
				sceneDef.object_descs.Add(data);
			}
			catch (Exception ex)
			{
				Log.WriteError("vMeshObjDesc", ex);
				return false;
			}

			return true;
		}
	}
}
