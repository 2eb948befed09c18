/*
 * Maps each transfer OptionType to the matching right field of a server rights response, and
 * converts a right into the act to request. GetRights reads the field directly, while
 * GetRightAccessor returns a delegate that TransferRequestHandler applies to a target's rights.
 * Both switches cover the same eleven option types, so a new type has to be added to both to
 * behave the same way in each.
 */
using System;

namespace settings.transfer
{
    
    public static class SettingsTransferExtensions
    {
        /// <summary>
        /// A null response or an unmapped option reads as DENY (Act NONE), so missing rights data never
        /// requests a change.
        /// </summary>
        public static amazon.lib.TransferSettings.Responce.Right GetRights(this amazon.lib.TransferSettings.Responce x, OptionType type)
        {
            if (x == null)
            {
                return amazon.lib.TransferSettings.Responce.Right.DENY;
            }
            switch(type)
            {
                case OptionType.Tags:
                    return x.Tags;
                case OptionType.ClashSyncSettings:
                    return x.ClashSyncs;
                case OptionType.SharedIssueFilters:
                    return x.FilterPresets;
                case OptionType.StampTemplates:
                    return x.StampsTemplates;
                case OptionType.Reports:
                    return x.Reports;
                case OptionType.Dashboards:
                    return x.Dashboards;
                case OptionType.UsersAndPermissions:
                    return x.Members;
                case OptionType.CustomObjectProperties:
                    return x.CustomPropertySet;
                case OptionType.SharedSearchSets:
                    return x.SearchSets;
                case OptionType.SharedFavoriteProperties:
                    return x.FavoritePropertySet;
                case OptionType.Viewpoints:
                    return x.Viewpoints;
                default:
                    return amazon.lib.TransferSettings.Responce.Right.DENY;
            }
        }

        /// <summary>
        /// Returns null for an unmapped type instead of a DENY lambda, so callers must check the
        /// result before invoking it. Unlike GetRights, the returned delegates do not guard against
        /// a null response.
        /// </summary>
        public static Func<amazon.lib.TransferSettings.Responce, amazon.lib.TransferSettings.Responce.Right> GetRightAccessor(this OptionType type)
        {
            switch (type)
            {
                case OptionType.Tags:
                    return x => x.Tags;
                case OptionType.ClashSyncSettings:
                    return x => x.ClashSyncs;
                case OptionType.SharedIssueFilters:
                    return x => x.FilterPresets;
                case OptionType.StampTemplates:
                    return x => x.StampsTemplates;
                case OptionType.Reports:
                    return x => x.Reports;
                case OptionType.Dashboards:
                    return x => x.Dashboards;
                case OptionType.UsersAndPermissions:
                    return x => x.Members;
                case OptionType.CustomObjectProperties:
                    return x => x.CustomPropertySet;
                case OptionType.SharedSearchSets:
                    return x => x.SearchSets;
                case OptionType.SharedFavoriteProperties:
                    return x => x.FavoritePropertySet;
                case OptionType.Viewpoints:
                    return x => x.Viewpoints;
                default:
                    return null;
            }
        }

        /// <summary>
        /// A plain enum cast maps values by their underlying numbers. Each Right member must
        /// therefore share its number with the Act it stands for; DENY, for example, must carry
        /// NONE's value.
        /// </summary>
        public static amazon.lib.TransferSettings.Request.Act GetCorrespondingAct(this amazon.lib.TransferSettings.Responce.Right right)
        {
            return (amazon.lib.TransferSettings.Request.Act)right;
        }
    }
}
