/*
 * Keeps a static per-column layout table for the results panel, keyed by eHeaderType, holding
 * width, minimum width, position and enabled state. TryInit builds it lazily on first use from
 * JSON stored in PlayerPrefs, then adds any column type the save lacks, with default values, after
 * the saved ones. The getters and setters call TryInit first. SaveData writes the presenters'
 * current order, widths and enabled flags back, together with the main header width. GetCaption
 * and GetTooltipCaption supply the header texts from UserText.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public static class HeadersBuilderHelper
    {
		/// <summary>
		/// Fallback minimum width for column types that have no case in GetMinWidth.
		/// </summary>
		public const int MinWidth = 26;
		
		private const int defaultWidth = 70;
		/// <summary>
		/// PlayerPrefs key of the saved layout; a key with no stored value reads as no saved data,
		/// so TryInit falls back to defaults.
		/// </summary>
		private const string SaveKey = "ClashDetection_ResultPanel_HeaderBuilderData_4";
		
		/// <summary>
		/// MainHeader clamps its width to this value; MainHeaderWidth is written by MainHeader and
		/// by TryInit from the save, and SaveData stores it.
		/// </summary>
		public static int MainHeaderMinWidth = 150;
		public static int MainHeaderWidth = 171;
		
		/// <summary>
		/// Set at the start of TryInit and never cleared, so the table is built once; SaveData
		/// writes nothing until it is true.
		/// </summary>
		private static bool inited = false;
		private static Dictionary<eHeaderType, HeaderData<eHeaderType>> HeadersData;
		private static StringBuilder _stringBuilder;
		/// <summary>
		/// Created on first access and shared by GetTooltipCaption, which clears it before and
		/// after use.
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


		public static int GetPosition(eHeaderType type)
		{
			TryInit();
			
			if(HeadersData.ContainsKey(type))
				return HeadersData[type].Position;
			else
				Debug.LogError($"Can't get data about {type} header");
			
			// After the error is logged, int.MaxValue, above any real position, is returned for an
			// unknown type.
			return int.MaxValue;
		}

		public static void SetIsHeaderEnabled(eHeaderType type, bool value)
		{
			TryInit();
			
			if(HeadersData.ContainsKey(type))
			{
				// The entry is read, changed and stored back under the same key, so the dictionary
				// holds the updated record.
				var buf = HeadersData[type];
				buf.IsEnabled = value;
				HeadersData[type] = buf;
			}
			else
				Debug.LogError($"Can't get data about {type} header");
		}
		
		public static void SetHeaderWidth(eHeaderType type, int width)
		{
			TryInit();
			
			if(HeadersData.ContainsKey(type))
			{
				var buf = HeadersData[type];
				buf.Width = width;
				HeadersData[type] = buf;
			}
			else
				Debug.LogError($"Can't get data about {type} header");
		}
		
		/// <summary>
		/// Example: Status gets 132, Clashing gets 56, and a type with no case, such as Level, gets
		/// MinWidth 26.
		/// </summary>
		public static int GetMinWidth(eHeaderType type)
		{
			var result = MinWidth;
			switch (type)
			{
				case eHeaderType.Status: result = 132; break;
					
				case eHeaderType.Clashes:
				case eHeaderType.Number:
				case eHeaderType.ApprovedBy:
				case eHeaderType.ApprovedAt:
				case eHeaderType.FoundAt: result = 36; break;
					
				case eHeaderType.Clashing:
				case eHeaderType.New: result = 56; break;
					
				case eHeaderType.Stamp: result = 50; break;
			}
			return result;
		}

		/// <summary>
		/// Used only for columns that TryInit adds because the save lacks them; saved columns keep
		/// their stored flag.
		/// </summary>
		public static bool GetColumnDefaultIsEnabledState(eHeaderType type)
		{
			switch (type)
			{
				case eHeaderType.Room:
				case eHeaderType.Area:
				case eHeaderType.Zone:
				case eHeaderType.Space:
				case eHeaderType.ApprovedAt:
				case eHeaderType.FoundAt:
				case eHeaderType.Assignee:
				case eHeaderType.Deadline:
					return false;
			}
			return true;
		}

		/// <summary>
		/// TryInit takes the larger of this value and GetMinWidth, so a preferred width below the
		/// minimum has no effect.
		/// </summary>
		private static int GetPreferredWidth(eHeaderType type)
		{
			switch (type)
			{
				case eHeaderType.Number: return 56;
				case eHeaderType.Clashes: return 65;

				case eHeaderType.Clashing:
				case eHeaderType.New: return 74;

				case eHeaderType.Group:
				case eHeaderType.Viewpoint: 
				case eHeaderType.Priority: return 30;

				case eHeaderType.Level:
				case eHeaderType.Room:
				case eHeaderType.Area:
				case eHeaderType.Space:
				case eHeaderType.Deadline:
					return 80;

				case eHeaderType.Grid: return defaultWidth;

				case eHeaderType.ApprovedAt:
				case eHeaderType.FoundAt: return 172;
					
				default: return defaultWidth;
			}
		}

		public static HeaderData<eHeaderType> GetData(eHeaderType type)
		{
			TryInit();

			var result = new HeaderData<eHeaderType>();

			// When the type is missing, TryGetValue writes the default struct, so the caller gets
			// zero widths and IsEnabled false.
			HeadersData.TryGetValue(type, out result);

			return result;
		}

		public static void TryInit()
		{
			if (!inited)
			{
				// Because the flag is never reset, later calls to SaveData do not change this
				// in-memory table.
				inited = true;
				
				HeadersData = new Dictionary<eHeaderType, HeaderData<eHeaderType>>();
				
				var loadedHeadersData = LoadHeadersData();

				int headerFieldsCount;

				// Saved entries keep their width, position and enabled flag, but the minimum width
				// is recomputed from GetMinWidth, so changed minimums also apply to old saves.
				if (loadedHeadersData.SaveData != null && loadedHeadersData.SaveData.Length > 0)
				{
					foreach (var headerData in loadedHeadersData.SaveData)
					{
						var columnData = new HeaderData<eHeaderType>();
						columnData.MinWidth = GetMinWidth(headerData.Type);
						columnData.Width = headerData.Width;
						columnData.Type = headerData.Type;
						columnData.Position = headerData.Position;
						columnData.IsEnabled = headerData.Enabled;
						HeadersData[headerData.Type] = columnData;
					}
				}
				
				// Zero means no saved value, as in the default holder returned when nothing is
				// stored, so the static default 171 stays.
				if (loadedHeadersData.MainHeaderWidth > 0)
				{
					MainHeaderWidth = loadedHeadersData.MainHeaderWidth;
				}

				//To add new columns
				{
					// Enum values 0 to 19 are probed by casting, and each type missing from the
					// table is added with defaults.
					headerFieldsCount = 20;
					
					for (int i = 0; i < headerFieldsCount; i++)
					{
						var type = (eHeaderType) i;
						if (!HeadersData.ContainsKey(type))
						{
							var minWidth = GetMinWidth(type);
							var caption = GetCaption(type);
							// Example: Status has minimum 132 and preferred 70, so it starts at
							// 132; Number has 36 and 56, so it starts at 56.
							var optimalWidth = Mathf.Max(minWidth, GetPreferredWidth(type));

							// A new column takes the current entry count as its position, which
							// places it after the entries already present; with 18 entries, the
							// next type added gets position 18.
							var headerData = new HeaderData<eHeaderType>
							{
								Width = optimalWidth,
								MinWidth = minWidth,
								Type = type,
								IsEnabled = GetColumnDefaultIsEnabledState(type),
								Position = HeadersData.Count
							};

							HeadersData[type] = headerData;
						}
					}
				}
			}
		}

        public static string GetTooltipCaption(eHeaderType type)
        {
	        // The shared builder is cleared first. The result is the caption, a full stop and a
	        // space, then the type's tip; a type with no case gets only the caption and ". ".
	        stringBuilder.Clear();
	        stringBuilder.Append(GetCaption(type) + ". ");
	        
	        switch (type)
            {
	            case eHeaderType.Group: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_AutoManualGroup_Tip); break;
	            case eHeaderType.Viewpoint: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_Viewpoint_Tip); break;
	            case eHeaderType.Number: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_Number_Tip); break;
	            case eHeaderType.Clashes: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_Count_Tip); break;
	            case eHeaderType.Clashing: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_Clashing_Tip); break;
	            case eHeaderType.New: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_New_Tip); break;
	            case eHeaderType.Status: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_Status_Tip); break;
	            case eHeaderType.Stamp: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_Stamp_Tip); break;
	            case eHeaderType.Priority: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_Priority_Tip); break;
	            case eHeaderType.Level: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_Level_Tip); break;
	            case eHeaderType.Grid: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_Grid_Tip); break;
	            case eHeaderType.Room: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_Room_Tip); break;
	            case eHeaderType.Area: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_Area_Tip); break;
	            case eHeaderType.Zone: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_Zone_Tip); break;
	            case eHeaderType.Space: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_Space_Tip); break;
	            case eHeaderType.ApprovedBy: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_ApprovedBy_Tip); break;
	            case eHeaderType.ApprovedAt: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_ApprovedAt_Tip); break;
	            case eHeaderType.FoundAt: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_FoundAt_Tip); break;
	            case eHeaderType.Assignee: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_Assignee_Tip); break;
	            case eHeaderType.Deadline: stringBuilder.Append(UserText.ClashDetection_ResultPanel_Headers_Deadline_Tip); break;
	        }
	        
	        var result = stringBuilder.ToString();
	        
	        stringBuilder.Clear();

	        return result;
        }

        /// <summary>
        /// An extension method, so callers can write type.GetCaption(); a type with no case falls
        /// back to its enum member name.
        /// </summary>
        public static string GetCaption(this eHeaderType type)
        {
			switch (type)
			{
				case eHeaderType.Number: return "#";
				case eHeaderType.Clashes: return UserText.CLashDetection_ResultPanel_Headers_Count;
				case eHeaderType.ApprovedAt: return UserText.ClashDetection_ResultPanel_Headers_ApprovedAt;
				case eHeaderType.ApprovedBy: return UserText.ClashDetection_ResultPanel_Headers_ApprovedBy;
				case eHeaderType.FoundAt: return UserText.ClashDetection_ResultPanel_Headers_FoundAt;
				case eHeaderType.Group: return UserText.ClashDetection_ResultPanel_Headers_AutoManualGroup;
				case eHeaderType.Viewpoint: return UserText.ClashDetection_ResultPanel_Headers_Viewpoint;
				case eHeaderType.Assignee: return UserText.Assignee;
				case eHeaderType.Deadline: return UserText.Deadline;
				case eHeaderType.Clashing: return UserText.ClashDetection_ResultPanel_Clashing;
				case eHeaderType.New: return UserText.New;
				case eHeaderType.Status: return UserText.Status;
				case eHeaderType.Stamp: return UserText.ClashDetection_ResultPanel_Headers_Stamp;
				case eHeaderType.Priority: return UserText.Priority;
				case eHeaderType.Level: return UserText.ClashDetection_ResultPanel_Headers_Level;
				case eHeaderType.Grid: return UserText.ClashDetection_ResultPanel_Headers_Grid;
				case eHeaderType.Room: return UserText.ClashDetection_ResultPanel_Headers_Room;
				case eHeaderType.Area: return UserText.ClashDetection_ResultPanel_Headers_Area;
				case eHeaderType.Zone: return UserText.ClashDetection_ResultPanel_Headers_Zone;
				case eHeaderType.Space: return UserText.ClashDetection_ResultPanel_Headers_Space;
				default: return type.ToString();
			}
		}
		
		/// <summary>
		/// Serialized form of one column; Position is the index of that column in the list given to
		/// SaveData.
		/// </summary>
		[Serializable]
		private struct HeaderSaveData
		{
			public eHeaderType Type;
			public int Width;
			public int Position;
			public bool Enabled;
		}

		[Serializable]
		private struct HeadersSaveDataHolder
		{
			public HeaderSaveData[] SaveData;
			public int MainHeaderWidth;
		}
		
		/// <summary>
		/// Does nothing before TryInit has run, or for a null or empty list, so an empty panel
		/// cannot overwrite a saved layout with nothing.
		/// </summary>
		public static void SaveData(List<ResultsPanelHeaderPresenter> headers)
		{
			if (!inited || headers == null || headers.Count <= 0)
				return;

			var saveDataHolder = new HeadersSaveDataHolder();

			saveDataHolder.SaveData = new HeaderSaveData[headers.Count];

			for (var i = 0; i < headers.Count; i++)
			{
				var headerSaveData = new HeaderSaveData();
				headerSaveData.Type = headers[i].Type;
				// Widths are rounded because the save format stores integers.
				headerSaveData.Width = Mathf.RoundToInt(headers[i].Width);
				// List order becomes the saved position, so loading restores the presenters'
				// current order.
				headerSaveData.Position = i;
				headerSaveData.Enabled = headers[i].IsEnabled;
				saveDataHolder.SaveData[i] = headerSaveData;
			}

			saveDataHolder.MainHeaderWidth = MainHeaderWidth;

			var saveString = JsonUtility.ToJson(saveDataHolder);

			PlayerPrefs.SetString(SaveKey, saveString);
		}

		private static HeadersSaveDataHolder LoadHeadersData()
		{
			// When no value is stored, the default holder is returned: null SaveData and
			// MainHeaderWidth 0, which TryInit treats as nothing saved.
			string jsonString = PlayerPrefs.GetString(SaveKey, string.Empty);

			if (string.IsNullOrEmpty(jsonString))
				return default;
			
			var dataHolder = JsonUtility.FromJson<HeadersSaveDataHolder>(jsonString);
			
			return dataHolder;
		}
    }
}
