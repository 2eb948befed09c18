/*
 * Builds stamp presenters for the single picker, matching stamps by abbreviation and showing each
 * with its abbreviation, colour and description.
 */
using ui.groups_list;
using ui6;

namespace info
{
    public class StampInfoPickerPresenter : ListInfoSinglePickerPresenter<StampDropdownItem, StampSelectableData, StampInfoSelectablePresenter>
    {
        protected override StampInfoSelectablePresenter CreatePresenterFor(StampSelectableData item) {
            // Stamps with a colour get a "_" prefix on their ordering key, which places them in a
            // separate run from uncoloured ones in the sort order.
            var orderInGroup = item.Color == null ? item.Abr : $"_{item.Abr}";

            return new StampInfoSelectablePresenter(itemPrefab, item, orderInGroup);
        }

        protected override bool IsSameData(StampSelectableData a, StampSelectableData b) {
            // Comparison is null-safe, so two null stamps, or two with null abbreviations, count
            // as the same.
            return a?.Abr == b?.Abr;
        }
    }

    public class StampInfoSelectablePresenter : ListItemPresenter6<StampDropdownItem, StampSelectableData>
    {
        public StampInfoSelectablePresenter(StampDropdownItem prefab, StampSelectableData data, string orderInGroup) : base(prefab, data, orderInGroup) {
        }

        protected override string GetCaption() {
            return data.Desc;
        }

        protected override void RefreshView() {
            if (View != null) {
                // Uncoloured stamps fall back to ColorsDef.wb_def.
                var color = data.Color == null ? ColorsDef.wb_def : ColorsDef.ConvertToColor(data.Color.Value);
                View.Refresh(data.Abr, color, Caption, IsSelected, IsToggled);
            }
        }
    }
}
