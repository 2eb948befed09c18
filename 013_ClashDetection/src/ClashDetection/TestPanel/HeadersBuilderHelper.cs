/*
 * Keeps the width, position, visibility and tooltip of each clash test table column in a static
 * dictionary, and saves the layout as JSON in PlayerPrefs. TryInit runs once: it loads any saved
 * layout, then adds default entries for header types the save lacks. The getters and setters call
 * TryInit first, so callers need no setup order. SaveData writes only after initialisation and
 * takes its positions from the order of the list it is given. GetCaption and GetTooltipCaption
 * supply localised text for each header type.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ClashDetection.ResultsPanel;
using UnityEngine;
 
namespace ClashDetection.TestPanel
{
    public static class HeadersBuilderHelper
    {
        /// <summary>
        /// One saved column; Position is the column's index in the list passed to SaveData.
        /// </summary>
        [Serializable]
        private struct HeaderSaveData
        {
            public eHeaderType Type;
            public int Width;
            public int Position;
            public bool Enabled;
        }

        /// <summary>
        /// Root object for JsonUtility; a holder with null SaveData and MainHeaderWidth 0 means
        /// nothing was saved.
        /// </summary>
        [Serializable]
        private struct HeadersSaveDataHolder
        {
            public HeaderSaveData[] SaveData;
            public int MainHeaderWidth;
        }

        public static int MainHeaderMinWidth = 150;
        /// <summary>
        /// Default width of the main header; TryInit replaces it with a saved width only when that
        /// width is above 0.
        /// </summary>
        public static int MainHeaderWidth = 171;

        /// <summary>
        /// A layout saved under any other key is not read, so changing this key starts every user
        /// from the defaults.
        /// </summary>
        private const string SaveKey = "ClashDetection_ClashTestsPanel_HeaderBuilderData_4";
        
        /// <summary>
        /// Set at the start of TryInit; until then SaveData does nothing.
        /// </summary>
        private static bool inited = false;
        /// <summary>
        /// Keyed by header type; filled only by TryInit and changed only by the two setters.
        /// </summary>
        private static Dictionary<eHeaderType, HeaderData<eHeaderType>> HeadersData;
        private const int defaultMinWidth = 50;
        private const int defaultWidth = 100;
        
        /// <summary>
        /// Icon-sized columns may shrink to 30; any type not listed uses defaultMinWidth of 50.
        /// </summary>
        private static readonly Dictionary<eHeaderType, int> MinWidthSize = new Dictionary<eHeaderType, int>
        {
            {eHeaderType.Access, 30},
            {eHeaderType.CDStatus, 30},
            {eHeaderType.ITSync, 30},
            {eHeaderType.Priority, 30}
        };

        private static StringBuilder _stringBuilder;
        
        /// <summary>
        /// Created on first use and shared by all GetTooltipCaption calls.
        /// </summary>
        private static StringBuilder stringBuilder
        {
            get
            {
                if (_stringBuilder == null)
                {
                    _stringBuilder = new StringBuilder();
                }

                return _stringBuilder;
            }
        }
        
        public static void SetIsHeaderEnabled(eHeaderType type, bool value)
        {
            TryInit();

            if (HeadersData.ContainsKey(type))
            {
                // The entry is read, changed and written back, so the dictionary holds the new
                // value; an unknown type only logs an error.
                var headerData = HeadersData[type];
                headerData.IsEnabled = value;
                HeadersData[type] = headerData;
            }
            else
            {
                Debug.LogError($"Can't get data about {type} header");
            }
        }

        public static void SetHeaderWidth(eHeaderType type, int width)
        {
            TryInit();

            if (HeadersData.ContainsKey(type))
            {
                var headerData = HeadersData[type];
                // The width is stored as given, with no clamp to MinWidth.
                headerData.Width = width;
                HeadersData[type] = headerData;
            }
            else
            {
                Debug.LogError($"Can't get data about {type} header");
            }
        }
        
        public static int GetMinWidth(eHeaderType type)
        {
            // For example, Access gives 30 and Clashes gives 50.
            var result = defaultMinWidth;

            if (MinWidthSize.ContainsKey(type))
            {
                result = MinWidthSize[type];
            }

            return result;
        }
       

        public static HeaderData<eHeaderType> GetData(eHeaderType type)
        {
            // TryGetValue leaves the default HeaderData when the type is missing; after TryInit,
            // types 0 to 18 always have an entry.
            HeaderData<eHeaderType> result = default;
            
            TryInit();
            
            HeadersData.TryGetValue(type, out result);

            return result;
        }
        
        public static void TryInit()
        {
            if (!inited)
            {
                // Set before loading, so this block runs at most once even if a later step throws.
                inited = true;

                HeadersData = new Dictionary<eHeaderType, HeaderData<eHeaderType>>();

                var savedData = LoadHeadersData();

                // Saved entries are restored as stored, with MinWidth recomputed from the current
                // table; their width is not raised to that minimum.
                if (savedData.SaveData != null && savedData.SaveData.Length > 0)
                {
                    foreach (var saveData in savedData.SaveData)
                    {
                        HeaderData<eHeaderType> headerData = new HeaderData<eHeaderType>();
                        headerData.MinWidth = GetMinWidth(saveData.Type);
                        headerData.Width = saveData.Width;
                        headerData.Type = saveData.Type;
                        headerData.Position = saveData.Position;
                        headerData.IsEnabled = saveData.Enabled;
                        HeadersData[saveData.Type] = headerData;
                    }
                }

                if (savedData.MainHeaderWidth > 0)
                {
                    MainHeaderWidth = savedData.MainHeaderWidth;
                }

                // Values 0 to 18 are the 19 header types the switches in this class handle; any
                // type the save lacked gets a default entry.
                var enumSize = 19;
                for (var i = 0; i < enumSize; i++)
                {
                    var type = (eHeaderType) i;
                    if (!HeadersData.ContainsKey(type))
                    {
                        
                        var headerData = new HeaderData<eHeaderType>();
                        headerData.MinWidth = GetMinWidth(type);
                        var name = type.GetCaption();

                        // The width is the larger of MinWidth and the preferred width: CDStatus
                        // gives max(30, 40) = 40, Clashes gives max(50, 50) = 50.
                        var width = Mathf.Max(headerData.MinWidth, GetPreferredWidth(type));
                        // Position is the entry count at this moment, so missing types are
                        // appended after the saved ones in enum order; with 17 saved entries, the
                        // first added type gets position 17.
                        HeaderData<eHeaderType> data = new HeaderData<eHeaderType>
                        {
                            Tooltip = GetTooltipCaption(type),
                            Width = width,
                            MinWidth = headerData.MinWidth,
                            Type = type,
                            IsEnabled = GetDefaultEnableState(type),
                            Position = HeadersData.Count
                        };
                        HeadersData[type] = data;
                    }
                }
            }
        }

        public static string GetTooltipCaption(eHeaderType type)
        {
            // Clears first because the builder is shared, and clears again after ToString so no
            // text carries into the next call.
            stringBuilder.Clear();
            // The result reads as the caption, a full stop and a space, then the type's tip; a
            // type without a case below ends right after the caption.
            stringBuilder.Append(GetCaption(type) + ". ");

            switch (type)
            {
                case eHeaderType.CDStatus:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_ClashDetectionStatus_Tip);
                    break;
                case eHeaderType.ITSync:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_IssueTrackerSync_tip);
                    break;
                case eHeaderType.Access:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_Access_Tip);
                    break;
                case eHeaderType.Clashes:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_Clashes_Tip);
                    break;
                case eHeaderType.Groups:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_Groups_Tip);
                    break;
                case eHeaderType.Clashing:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_Clashing_Tip);
                    break;
                case eHeaderType.Resolved:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_Resolved_Tip);
                    break;
                case eHeaderType.New:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_New_Tip);
                    break;
                case eHeaderType.Issues:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_Issues_Tip);
                    break;
                case eHeaderType.Stamp:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_StampDefault_Tip);
                    break;
                case eHeaderType.Assignee:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_AssigneeDefault_Tip);
                    break;
                case eHeaderType.Priority:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_PriorityDefault_Tip);
                    break;
                case eHeaderType.Deadline:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_DeadlineDefault_Tip);
                    break;
                case eHeaderType.CreatedAt:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_CreatedAt_Tip);
                    break;
                case eHeaderType.CreatedBy:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_CreatedBy_Tip);
                    break;
                case eHeaderType.ClashDetectionAt:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_ClashDetectionAt_Tip);
                    break;
                case eHeaderType.ClashDetectionBy:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_DetectedBy_Tip);
                    break;
                case eHeaderType.SyncWithITAt:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_SyncWithITAt_Tip);
                    break;
                case eHeaderType.SyncWithITBy:
                    stringBuilder.Append(aux.UserText.ClashTestPanel_Headers_SyncWithITAt_Tip);
                    break;
            }

            var result = stringBuilder.ToString();
            stringBuilder.Clear();

            return result;
        }

        /// <summary>
        /// Extension method giving the localised column name; any type without a case falls back to
        /// the enum name.
        /// </summary>
        public static string GetCaption(this eHeaderType type)
        {
            switch (type)
            {
                case eHeaderType.Assignee:
                    return aux.UserText.ClashTestPanel_Headers_AssigneeDefault;
                case eHeaderType.Stamp:
                    return aux.UserText.ClashTestPanel_Headers_StampDefault;
                case eHeaderType.Priority:
                    return aux.UserText.ClashTestPanel_Headers_PriorityDefault;
                case eHeaderType.Deadline:
                    return aux.UserText.ClashTestPanel_Headers_DeadlineDefault;
                case eHeaderType.ITSync:
                    return aux.UserText.ClashTestPanel_Headers_IssueTrackerSync;
                case eHeaderType.CDStatus:
                    return aux.UserText.ClashTestPanel_Headers_ClashDetectionStatus;
                case eHeaderType.CreatedAt:
                    return aux.UserText.ClashTestPanel_Headers_CreatedAt;
                case eHeaderType.CreatedBy:
                    return aux.UserText.ClashTestPanel_Headers_CreatedBy;
                case eHeaderType.ClashDetectionAt:
                    return aux.UserText.ClashTestPanel_Headers_ClashDetectionDate;
                case eHeaderType.ClashDetectionBy:
                    return aux.UserText.ClashTestPanel_Headers_DetectedBy;
                case eHeaderType.SyncWithITBy:
                    return aux.UserText.ClashTestPanel_Headers_SyncWithITBy;
                case eHeaderType.SyncWithITAt:
                    return aux.UserText.ClashTestPanel_Headers_SyncWithITDate;
                case eHeaderType.Access:
                    return aux.UserText.ClashTestPanel_Headers_Access;
                case eHeaderType.Clashes:
                    return aux.UserText.ClashTestPanel_Headers_Clashes;
                case eHeaderType.Groups:
                    return aux.UserText.ClashTestPanel_Headers_Groups;
                case eHeaderType.Clashing:
                    return aux.UserText.ClashDetection_ResultPanel_Clashing;
                case eHeaderType.Resolved:
                    return aux.UserText.ClashTestPanel_Headers_Resolved;
                case eHeaderType.New:
                    return aux.UserText.New;
                case eHeaderType.Issues:
                    return aux.UserText.Issues;
            }

            return type.ToString();
        }

        /// <summary>
        /// Widths used only for types missing from the saved layout; TryInit raises any value below
        /// the type's MinWidth.
        /// </summary>
        private static int GetPreferredWidth(eHeaderType type)
        {
            switch (type)
            {
                case eHeaderType.Clashes:
                    return defaultMinWidth;
                case eHeaderType.CDStatus:
                case eHeaderType.ITSync:
                case eHeaderType.Priority:
                    return 40;
                case eHeaderType.Groups:
                    return 70;
                case eHeaderType.Issues:
                    return 66;

                case eHeaderType.Clashing:
                case eHeaderType.Resolved:
                case eHeaderType.New:
                    return 80;
                default:
                    return defaultWidth;
            }
        }

        private static bool GetDefaultEnableState(eHeaderType type)
        {
            // These two columns start hidden; every other type starts visible.
            if (type == eHeaderType.ClashDetectionBy || type == eHeaderType.SyncWithITBy)
            {
                return false;
            }

            return true;
        }

        public static void SaveData(List<ClashTestHeaderPresenter> headers)
        {
            // Before TryInit has run, nothing is saved; a null or empty list also leaves the
            // stored layout unchanged.
            if (inited)
            {
                if (headers == null || headers.Count == 0)
                {
                    return;
                }
                
                HeadersSaveDataHolder dataHolder = new HeadersSaveDataHolder();
                // Only the headers passed in are written, so a type left out of the list is
                // rebuilt from defaults on the next load.
                dataHolder.SaveData = new HeaderSaveData[headers.Count];

                for (int i = 0; i < headers.Count; i++)
                {
                    // Widths are rounded to whole numbers, so 87.6 becomes 88. Position is the
                    // list index, so list order becomes the saved column order.
                    HeaderSaveData data = new HeaderSaveData
                    {
                        Type = headers[i].Type,
                        Width = Mathf.RoundToInt(headers[i].Width),
                        Position = i,
                        Enabled = headers[i].IsEnabled
                    };

                    dataHolder.SaveData[i] = data;
                }

                // MainHeaderWidth is taken from the static field, so a new width must be set there
                // before this call to be kept.
                dataHolder.MainHeaderWidth = MainHeaderWidth;

                // Saving writes only to PlayerPrefs; the in-memory HeadersData entries are not
                // changed here.
                string resultJson = JsonUtility.ToJson(dataHolder);
                PlayerPrefs.SetString(SaveKey, resultJson);
            }
        }

        private static HeadersSaveDataHolder LoadHeadersData()
        {
            // A missing key returns the empty string, which yields an empty holder and makes
            // TryInit build every entry from defaults.
            string resultJsonStr = PlayerPrefs.GetString(SaveKey, string.Empty);

            if (string.IsNullOrEmpty(resultJsonStr))
            {
                return new HeadersSaveDataHolder();
            }

            return JsonUtility.FromJson<HeadersSaveDataHolder>(resultJsonStr);
        }
    }
}
