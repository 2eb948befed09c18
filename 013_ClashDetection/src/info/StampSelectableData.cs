/*
 * Holds the abbreviation, description and optional colour shown for one entry in a stamp picker.
 * GetListFromService converts the stamps of the Stamps singleton into a fresh list, so additions
 * to that list do not reach the service. The TryFindOrAddInCollection overloads look up an entry
 * by abbreviation in such a list. When none matches, they append a placeholder with no colour, so
 * abbreviations the service does not know can still be shown and selected.
 */
using aux;
using markup;
using vim;

namespace info
{
    using Marker = vim.Marker;
    public class StampSelectableData
    {
        public string Abr { get; private set; }
        public string Desc { get; private set; }
        public ColorTypeEnum? Color { get; private set; }

        private StampSelectableData(string abbr)
        {
            Abr = abbr;
            Desc = "";
            Color = null;
        }

        /// <summary>
        /// Placeholder for a marker whose abbreviation is not among the service stamps; the
        /// marker's title is used as the description.
        /// </summary>
        private StampSelectableData(Marker missingStampMarker)
        {
            Abr = missingStampMarker.StampAbbr;
            Desc = missingStampMarker.Title;
            Color = null;
        }

        private StampSelectableData(StampType source)
        {
            Abr = source.ABR;
            Desc = source.desc;
            Color = StampsHelper.GetColorOrDefault(source.vimStampData, source.vimCategoryData);
        }

        public StampSelectableData(IStampDataForCreation source)
        {
            Abr = source.ABR;
            Desc = source.desc;
            Color = source.colorEnum;
        }

        public static StampSelectableData TryFindOrAddInCollection(Marker marker, System.Collections.Generic.ICollection<StampSelectableData> datas)
        {
            // A null marker yields null and adds nothing, but a marker with a null abbreviation
            // still matches an entry or adds one.
            if (marker == null) return null;

            foreach (var d in datas)
            {
                if (d.Abr == marker.StampAbbr)
                {
                    return d;
                }
            }

            var newOne = new StampSelectableData(marker);
            datas.Add(newOne);
            return newOne;
        }

        public static StampSelectableData TryFindOrAddInCollection(string abbr, System.Collections.Generic.ICollection<StampSelectableData> datas)
        {
            // Unlike the marker overload, an empty abbreviation returns null without adding
            // anything.
            if (string.IsNullOrEmpty(abbr)) return null;

            foreach (var d in datas)
            {
                if (d.Abr == abbr)
                {
                    return d;
                }
            }

            var newOne = new StampSelectableData(abbr);
            datas.Add(newOne);
            return newOne;
        }

        public static System.Collections.Generic.List<StampSelectableData> GetListFromService()
        {
            return LSingleton<Stamps>.Instance.GetStamps().ConvertAll(x => new StampSelectableData(x));
        }
    }
}
