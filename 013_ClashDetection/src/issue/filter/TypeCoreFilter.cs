/*
 * Splits markers into two kinds, Clash and Regular, by whether a marker carries either clash
 * reference. The string ids in idToEnum are what presets store. ConvertIds sorts stored ids into
 * known and unknown and can rebuild currentSelection from the known ones. MatchFilter tests a
 * marker's kind against that selection, and GetDatas offers both kinds as localizable list
 * entries.
 */
using System.Collections.Generic;
using vim;
using aux;
using UnityEngine;
using System.Linq;

namespace issue.filter
{
    using Marker = vim.Marker;
    public sealed class TypeCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<LocalizableData>
    {
        public const string byClashesId = "Clash";
        const string byClashesCaption = "Clash";
        public const string byRegularId = "Regular";
        const string byRegularCaption = "Regular";

        public static readonly Dictionary<string, Type> idToEnum = new Dictionary<string, Type>
        {
            { byRegularId, Type.Regular },
            { byClashesId, Type.Clash }
        };

        /// <summary>
        /// Derived from the keys of idToEnum, so a kind added there is accepted by ConvertIds
        /// automatically.
        /// </summary>
        public static readonly HashSet<string> ids = new HashSet<string>(idToEnum.Keys);

        public IEnumerable<ListFilterData<LocalizableData>> GetDatas()
        {
            yield return GetData(byRegularId, byRegularCaption, 1);
            yield return GetData(byClashesId, byClashesCaption, 2);
        }

        /// <summary>
        /// The order becomes the string "1" or "2", so Regular sorts before Clash. GetFoundIds is
        /// read again for each entry.
        /// </summary>
        private ListFilterData<LocalizableData> GetData(string id,string caption,int order)
        {
            var selectedIds = GetFoundIds();
            return new ListFilterData<LocalizableData>
            {
                id = id,
                isSelected = selectedIds.Contains(id),
                orderString = order.ToString(),
                specificData = new LocalizableData
                {
                    caption = caption,
                    shouldLocalize = true
                }
            };
        }

        protected override void ConvertIds(HashSet<string> idsSet, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
        {
            existings = new HashSet<string>();
            missings = new HashSet<string>();
            foreach (var id in idsSet)
            {
                if (ids.Contains(id))
                {
                    existings.Add(id);
                }
                else
                {
                    missings.Add(id);
                }
            }

            // Clears the previous selection first, so the selection reflects only the known ids
            // just passed in.
            if (fillSelectedDataFromIds)
            {
                currentSelection.Clear();
                foreach(var id in existings)
                {
                    Type val;
                    if (idToEnum.TryGetValue(id, out val))
                    {
                        currentSelection.Add(val);
                    }
                }
            }
        }

        private HashSet<Type> currentSelection = new HashSet<Type>();
        /// <summary>
        /// An empty selection matches every marker. A marker with either clash or rclash set counts
        /// as Clash. Any mode other than OR logs an error and is still evaluated as a plain
        /// membership test, so it behaves like OR.
        /// </summary>
        public override bool MatchFilter(Marker data)
        {
            if (!currentSelection.Any())
            {
                return true;
            }

            Type dataType;
            if (data.clash != null || data.rclash != null)
            {
                dataType = Type.Clash;
            }
            else
            {
                dataType = Type.Regular;
            }

            if (filterMode != IssueFilterMode.OR)
            {
                Debug.LogErrorFormat("Unsupported filterMode in TypeCoreFilter {0}", filterMode);
            }
            return currentSelection.Contains(dataType);
        }

        /// <summary>
        /// These numeric values are the enum's stored form; idToEnum maps the string ids onto them.
        /// </summary>
        public enum Type
        {
            Regular = 0,
            Clash = 1,
        }
    }
}
