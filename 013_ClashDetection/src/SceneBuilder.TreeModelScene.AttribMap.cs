// New in the build: written from its callers (the rooms and areas loader, the zones update).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using amazon.lib;
using ralveto.db;
using static ralveto.Project.Props5;

public sealed partial class SceneBuilder
{
	private partial class TreeModelScene
	{
		/// <summary>
		/// One attribute of each entity, read through GetQuickAttribValuesAsync and turned into a
		/// string by value: the entity's item is passed with that attribute's values in Props. A
		/// failed read is logged under tag and returned with no map.
		/// </summary>
		async Task<(ResultInfo, Dictionary<EntityID, string>)> GetAttribMapAsync(string tag, List<EntityID> entities, AttribBase attrib,
			bool cached, AttribBase.FlagsEnum flags, Func<TreeModelResultQuickAttribValues.Item, string> value, bool Internal = false)
		{
			var values = await GetQuickAttribValuesAsync(entities, new List<AttribBase> { attrib }, cached, flags, null, 0, Internal);
			if (values.Result != TreeModelResult.OK)
			{
				Log.Write($"{tag}: values of '{attrib.name}': {values.Result}");
				return (TreeModelResult2ResultInfo(values.Result), null);
			}
			var map = new Dictionary<EntityID, string>();
			foreach (var item in values.Items)
				map[item.EntityID] = value(item);
			return (ResultInfo.Ok, map);
		}
	}
}
