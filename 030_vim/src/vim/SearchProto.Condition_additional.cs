/*
 * Walks a condition tree depth-first and calls the action on every selection condition reachable
 * through set expressions and smart-selection items.
 */
using System;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SearchProto
	{
		public partial class Condition
		{
			/// <summary>
			/// Only the first non-null of set_cond, smart_selection_cond and selection_cond is
			/// followed, so if set_cond is present but its set is null, nothing else is visited.
			/// prop_cond and box_cond are never visited, and inside a set only tokens of type
			/// Condition are descended into.
			/// </summary>
			public static void TraverseStorage(Condition condition, Action<vim.SearchProto.SelectionCondition> action)
			{
				if(condition.set_cond != null)
				{
					var debug_set = condition.set_cond.set;
					if(debug_set != null)
					{
						foreach(var item in debug_set.expression)
						{
							if(item.type == (int)Set.TokenEnum.Condition)
								TraverseStorage(item.condition, action);
						}
					}
				} else
				if(condition.smart_selection_cond != null)
				{
					foreach(var item in condition.smart_selection_cond.items)
						TraverseStorage(item, action);
				} else
				if(condition.selection_cond != null)
				{
					action(condition.selection_cond);
				}
			}
		}
	}
}
