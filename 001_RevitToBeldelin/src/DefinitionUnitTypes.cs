using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using amazon.lib;
using static ralveto.Utils;

namespace RevitToBeldelin
{
	/// <summary> Stores UnitTypes as key and ValueType as value, with ValueType.None default. </summary>
	class DefinitionUnitTypes
	{
		/// <summary> AttribValueType values by Autodesk.Revit.DB.UnitType enum order. </summary>
		readonly ralveto.db.AttribBase.ValueType[] _unitTypes = new ralveto.db.AttribBase.ValueType[Enum.GetNames(typeof(UnitType)).Length];

		/// <summary> returns false, when key not found. </summary>
		internal bool TryGet(UnitType unitType, out ralveto.db.AttribBase.ValueType valueType)
		{
			// Indexed by the enum's integer value; the negative values (undefined, custom) have no
			// entry.
			if ((int)unitType < 0)
			{
				valueType = ralveto.db.AttribBase.ValueType.None;
				return false;
			}
			valueType = _unitTypes[(int)unitType];
			return valueType != ralveto.db.AttribBase.ValueType.None;
		}

		/// <summary>
		/// Names that don't parse as UnitType are skipped. A later call overwrites earlier entries
		/// for the same unit.
		/// </summary>
		private void AddTypes(IReadOnlyCollection<string> defTypes, ralveto.db.AttribBase.ValueType valueType)
		{
			if (defTypes == null)
				return;

			var count = 0;
			foreach (var defType in defTypes)
			{
				if (Enum.TryParse(defType, out UnitType unitType))
				{
					_unitTypes[(int)unitType] = valueType;
					count++;
				}
			}
			Log.Write($"add {count} items for {valueType} ({defTypes.Count} defTypes)");
		}

		/// <summary>
		/// Without configured settings every lookup stays None, so TryGet returns false.
		/// </summary>
		internal void Load()
		{
			using (LogStopwatch.New("load DefinitionUnitTypes", null, true, false, 10))
			{
				var unitTypes = GlobalConfig.SettingsInstance.RevitDefinitionUnitTypes;
				if (unitTypes == null)
					return;
				AddTypes(unitTypes.DoubleLength, ralveto.db.AttribBase.ValueType.Double);
				AddTypes(unitTypes.DoubleArea, ralveto.db.AttribBase.ValueType.DoubleArea);
				AddTypes(unitTypes.DoubleVolume, ralveto.db.AttribBase.ValueType.DoubleVolume);
			}

		}
	}
}
