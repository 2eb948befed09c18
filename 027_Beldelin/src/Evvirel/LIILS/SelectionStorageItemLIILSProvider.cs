/*
 * Generic base that stores scene and object data for subclasses, with a mask for the low 32 bits
 * of a 64-bit id.
 */
using System;
using vimexp;
using vim.Attribute;
using DorviLin;
using vimexp.LIILS;

namespace Evvirel.LIILS
{
	public class SelectionStorageItemLIILSProvider<TSceneData, TObjectData>
	{
        protected const Int64 InstanceCadPartIdMask = 0xFFFFFFFF;
		protected TSceneData SceneData;		protected TObjectData ObjectData;

		protected SelectionStorageItemLIILSProvider() {}
    }
}
