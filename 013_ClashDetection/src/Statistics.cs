/*
 * Events are grouped in one list per action type, and each entry carries whole seconds since
 * startup plus an optional string dictionary. For certain button and mode types, an event stamped
 * with the same second as the last entry of its type is dropped. SerializeStatistic flattens all
 * lists into one JSON array, and CollectSystemInfo separately gathers hardware and display
 * details.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using LitJson;

/// <summary>
/// Usage statistic.
/// Call Statistics.AddStat to add the statistical information
/// Statistic is stored in a singleton object, It accumulates all statistics added.
/// Call Statistics.SerializeStatistic to get the actual statistical informations
/// </summary>
public static class Statistics
{
    static IDictionary<vim.StatActionType, IList<Entry>> collection = new Dictionary<vim.StatActionType, IList<Entry>>();

    /// <summary>
    /// Action types whose repeated events within the same rounded second count only once.
    /// </summary>
    static readonly HashSet<vim.StatActionType> eventsToStackInOne = new HashSet<vim.StatActionType>() {
        vim.StatActionType.TH_PEN_BUTTON,
        vim.StatActionType.TH_ARROW_BUTTON,
        vim.StatActionType.TH_RECTANGLE_BUTTON,
        vim.StatActionType.TH_CIRCLE_BUTTON,
        vim.StatActionType.TH_CLOUD_BUTTON,
        vim.StatActionType.TH_TEXT_BUTTON,
        vim.StatActionType.TH_GUN_BUTTON,
        vim.StatActionType.TH_HIGHLIGHTER_BUTTON,
        vim.StatActionType.MS_MODE_NEW,
        vim.StatActionType.MS_MODE_VIEW,
        vim.StatActionType.MS_MODE_CHANGE
    };

    /// <summary>
    /// When true, each new entry is also written to the Unity log.
    /// </summary>
    private static bool logs = false;
    private static bool loggedFirstInput = false;

    public static bool IsStatisticsEmpty => collection == null || collection.Count == 0;

    public static void ClearStatistic()
    {
        if (collection == null)
        {
            return;
        }

        collection.Clear();
    }


    public static void AddStat(vim.StatActionType type, string key, string value)
    {
        AddStat(type, new Dictionary<string, string> { { key, value } });
    }

    /// <summary>
    /// Records the operation's enum name under the key "OP".
    /// </summary>
    public static void AddVisualOPStat(vim.StatActionType type, SceneBuilder.VisualOperationEnum op)
    {
        AddStat(type, "OP", op.ToString());
    }

    public static void AddStat(vim.StatActionType type, IDictionary<string, string> paramerters = null)
    {
        IDictionary<vim.StatActionType, IList<Entry>> stat = collection;

        IList<Entry> list;

        if (!stat.TryGetValue(type, out list))
        {
            list = new List<Entry>();
            stat.Add(type, list);
        }

        // For a stacked type, presses at 12.3 s and 12.45 s both round to 12, so the second is
        // dropped, while one at 12.6 s rounds to 13 and is kept; other types keep every call.
        ulong time = convertTime(Time.realtimeSinceStartup);
        if (eventsToStackInOne.Contains(type) && list.Count > 0 && list[list.Count - 1].time == time)
        {
            return;
        }

        // The caller's dictionary is stored as the same object, so changes the caller makes to it
        // later show up in the output.
        Entry newEntry = new Entry()
        {
            type = type,
            time = time,
            data = paramerters
        };

        list.Add(newEntry);

        if (logs)
        {
            Debug.LogError(newEntry.ToString());
        }
    }

    class Entry
    {
        public vim.StatActionType type;
        public ulong time;
        public IDictionary<string, string> data;

        public override string ToString()
        {
            string res = type.ToString() + ", " + time.ToString();
            if (data != null)
            {
                foreach (KeyValuePair<string, string> kv in data)
                {
                    res += ", " + kv.Key + " : " + kv.Value;
                }
            }

            return res;
        }
    }



    /// <summary>
    /// Entries come out grouped by action type, not interleaved in time order, e.g. {"id":
    /// "WALK_USE", "offset": "42", "event_properties": {"duration": "3.5"}}, with event_properties
    /// left out when an entry has no data. Any exception is logged and an empty string is returned
    /// instead of partial JSON.
    /// </summary>
    public static string SerializeStatistic()
    {
        try
        {
            var sb = new StringBuilder();
            var writer = new JsonWriter(sb)
            {
                PrettyPrint = true
            };

			writer.WriteArrayStart();

			foreach (KeyValuePair<vim.StatActionType, IList<Entry>> pair in collection)
			{
			    if(pair.Value == null || pair.Value.Count == 0)
			        continue;

			    foreach (Entry entry in pair.Value)
			    {
					writer.WriteObjectStart();
					writer.WritePropertyName("id");
					writer.Write(entry.type.ToString());
					writer.WritePropertyName("offset");
					// The offset is written as a JSON string, not as a number.
					writer.Write(entry.time.ToString());
					if(entry.data != null)
					{
						writer.WritePropertyName ("event_properties");
						writer.WriteObjectStart ();
						foreach (KeyValuePair<string, string> kvp in entry.data) {
							writer.WritePropertyName (kvp.Key);
							writer.Write (kvp.Value);
						}
						writer.WriteObjectEnd ();
					}
					writer.WriteObjectEnd();
				}
			}


			writer.WriteArrayEnd();

			return sb.ToString();
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            return string.Empty;
        }
    }
    /// <summary>
    /// Turns seconds since startup into a whole number: negatives become 0, and values beyond
    /// ulong's range become ulong.MaxValue. Convert.ToUInt64 rounds to the nearest integer, with
    /// halves going to the even neighbour, so 2.5 gives 2 and 3.5 gives 4. The first call also logs
    /// the raw time once.
    /// </summary>
    static ulong convertTime(float time)
    {
        if (!loggedFirstInput)
        {
            loggedFirstInput = true;
            Debug.Log("first stat");
            Debug.Log("convertTime " + time);
        }
        double timeDouble = 0;

        if (time < double.MinValue)
        {
            timeDouble = double.MinValue;
        }
        else if (time > double.MaxValue)
        {
            timeDouble = double.MaxValue;
        }
        else
        {
            timeDouble = Convert.ToDouble(time);
        }

        ulong timeUlong = 0;
        if (timeDouble < 0)
        {
            timeUlong = 0;
        }
        else if (timeDouble > ulong.MaxValue)
        {
            timeUlong = ulong.MaxValue;
        }
        else
        {
            timeUlong = Convert.ToUInt64(timeDouble);
        }
        return timeUlong;
    }

	/// <summary>
	/// If any read throws, the exception is logged and the partly filled object is still returned.
	/// </summary>
	internal static ralveto.Utils.SystemInfo CollectSystemInfo()
	{
        ralveto.Utils.SystemInfo systemInfo = new ralveto.Utils.SystemInfo();
        try
        {
			systemInfo.uniqId = SystemInfo.deviceUniqueIdentifier;
			systemInfo.device_model = SystemInfo.deviceModel;
			systemInfo.os = SystemInfo.operatingSystem;
			systemInfo.processor = SystemInfo.processorType;
			systemInfo.system_language = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
			systemInfo.system_memory = string.Format("{0}", SystemInfo.systemMemorySize);
			systemInfo.video_memory = string.Format("{0}", SystemInfo.graphicsMemorySize);
			systemInfo.video_name = SystemInfo.graphicsDeviceName;
			systemInfo.video_opengl = SystemInfo.graphicsDeviceVersion;
			// Formatted as width x height, e.g. "1920x1080".
			systemInfo.video_resolution = string.Format("{0}x{1}", Screen.currentResolution.width, Screen.currentResolution.height);
			systemInfo.word_length = "unknown";
		}
        catch (Exception e)
        {
            Debug.LogException(e);
        }
        return systemInfo;
	}
}
