// New in the build: written from its callers (conversions between Unity and vim values, evented
// property helpers, settings reflection, text, version and file helpers used across the viewer).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using LitJson;
using settings;
using UnityEngine;

namespace aux
{
    public static class TypeHelper
    {
        #region Evented properties

        /// <summary>
        /// Shared properties that stay true and false.
        /// </summary>
        public static readonly IGetEventedProperty<bool> TRUE_PROP = new EventedProperty<bool>(true);
        public static readonly IGetEventedProperty<bool> FALSE_PROP = new EventedProperty<bool>(false);

        /// <summary>
        /// A new property holding true, for a connection that is always visible or interactable.
        /// </summary>
        public static EventedProperty<bool> CreateTrueProp()
        {
            return new EventedProperty<bool>(true);
        }

        /// <summary>
        /// Subscribes handler to the property's changes and calls it once with the current value,
        /// so the handler's state matches the property from the start.
        /// </summary>
        public static void SetHandlerAndRefresh<T>(this IGetEventedProperty<T> prop, Action<T> handler)
        {
            prop.OnChanged += handler;
            handler(prop.Value);
        }

        public static bool IsEventedProperty(this Type type)
        {
            return type != null && type.IsGenericType && type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEventedProperty<>));
        }

        #endregion

        #region Vectors and colours

        // vim's Vector2/Vector3/Vector3d are in viewer axes, the same as Unity's.
        public static UnityEngine.Vector2 ToV2(this vim.Marker.Vector2 v)
        {
            return new UnityEngine.Vector2(v.x, v.y);
        }

        public static UnityEngine.Vector3 ToV3(this vim.Vector3 v)
        {
            return new UnityEngine.Vector3(v.x, v.y, v.z);
        }

        public static UnityEngine.Vector3 ToV3(this vim.Vector3d v)
        {
            return new UnityEngine.Vector3((float)v.x, (float)v.y, (float)v.z);
        }

        public static vim.Marker.Vector2 ToMrkrV2(this UnityEngine.Vector2 v)
        {
            return new vim.Marker.Vector2 { x = v.x, y = v.y };
        }

        public static vim.Vector3 ToMrkrV3(this UnityEngine.Vector3 v)
        {
            return ToVimVector3(v);
        }

        public static vim.Vector3 ToVimVector3(this UnityEngine.Vector3 v)
        {
            return new vim.Vector3(v.x, v.y, v.z);
        }

        public static vim.Vector3d ToVimVector3d(this UnityEngine.Vector3 v)
        {
            return new vim.Vector3d(v.x, v.y, v.z);
        }

        /// <summary>
        /// Viewer axes to native (CAD, z-up) axes, as vim.Vector3d.ToNative: (x, y, z) becomes
        /// (-x, -z, y).
        /// </summary>
        public static UnityEngine.Vector3 ConvertToNative(UnityEngine.Vector3 v)
        {
            return new UnityEngine.Vector3(-v.x, -v.z, v.y);
        }

        public static UnityEngine.Vector2 SetX(this UnityEngine.Vector2 v, float x)
        {
            v.x = x;
            return v;
        }

        public static UnityEngine.Vector2 SetY(this UnityEngine.Vector2 v, float y)
        {
            v.y = y;
            return v;
        }

        public static UnityEngine.Vector3 SetX(this UnityEngine.Vector3 v, float x)
        {
            v.x = x;
            return v;
        }

        public static UnityEngine.Vector3 SetY(this UnityEngine.Vector3 v, float y)
        {
            v.y = y;
            return v;
        }

        /// <summary>
        /// The colour as an int with blue in the top byte, then green, red and alpha.
        /// </summary>
        public static int ToIntBGRA(this Color c)
        {
            Color32 c32 = c;
            return (c32.b << 24) | (c32.g << 16) | (c32.r << 8) | c32.a;
        }

        /// <summary>
        /// The colour as an int with red in the top byte, then green, blue and alpha; RGBAToColor
        /// reads it back.
        /// </summary>
        public static int ToIntRGBA(this Color c)
        {
            Color32 c32 = c;
            return (c32.r << 24) | (c32.g << 16) | (c32.b << 8) | c32.a;
        }

        /// <summary>
        /// An int with red in the top byte, then green, blue and alpha (0xE5E5E5FF is opaque light
        /// grey).
        /// </summary>
        public static Color RGBAToColor(this int rgba)
        {
            return new Color32((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
        }

        /// <summary>The same RGBA int as a Color32.</summary>
        public static Color32 ToColor32(this int rgba)
        {
            return new Color32((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
        }

        #endregion

        #region Text

        public static bool ContainsCaseInsensitive(this string text, string part)
        {
            return text != null && part != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool EqualsCaseInsensitive(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool EndsWithCaseInsensitive(this string text, string end)
        {
            return text != null && end != null && text.EndsWith(end, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A regex for a search with * (any text) and ? (any character); it matches anywhere in the
        /// text, and an empty pattern matches everything.
        /// </summary>
        public static Regex WildcardToRegex(this string pattern, RegexOptions options = RegexOptions.None)
        {
            string expr = Regex.Escape(pattern ?? string.Empty).Replace("\\*", ".*").Replace("\\?", ".");
            return new Regex(expr, options);
        }

        /// <summary>
        /// The format "0...0" with as many zeros as count has digits, so numbers up to count sort as
        /// text.
        /// </summary>
        public static string GetZeroesStringForCount(int count)
        {
            return new string('0', Math.Max(1, Math.Abs(count).ToString(CultureInfo.InvariantCulture).Length));
        }

        /// <summary>
        /// Only digits (or nothing) may be typed.
        /// </summary>
        public static bool ValidateDigits(string before, string after)
        {
            return after == null || after.All(char.IsDigit);
        }

        /// <summary>
        /// While typing: line breaks and tabs are dropped.
        /// </summary>
        public static string ValidatePartialPasswordInput(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;
            return new string(input.Where(ch => ch != '\n' && ch != '\r' && ch != '\t').ToArray());
        }

        /// <summary>
        /// When the field is left: as while typing, and the spaces around the text are trimmed.
        /// </summary>
        public static string ValidateFinalPasswordInput(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;
            return ValidatePartialPasswordInput(input).Trim();
        }

        public static string GetFileExtensionNoDot(this string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return string.Empty;
            return Path.GetExtension(fileName).TrimStart('.');
        }

        /// <summary>
        /// The URL in one escaped form, whether it came escaped or not.
        /// </summary>
        public static string Escape(string url)
        {
            return Uri.EscapeUriString(Uri.UnescapeDataString(url));
        }

        public static string ToJson(object value)
        {
            return JsonMapper.ToJson(value);
        }

        /// <summary>
        /// A byte count in the largest unit that keeps it at 1 or more: "1.5 MB".
        /// </summary>
        public static string size2string(long bytes, int decimals = 1)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unit = 0;
            while (Math.Abs(size) >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return size.ToString("F" + (unit == 0 ? 0 : decimals), CultureInfo.CurrentCulture) + " " + units[unit];
        }

        public static string display2string(Display display)
        {
            return string.Format("{0}x{1} (rendering {2}x{3})", display.systemWidth, display.systemHeight, display.renderingWidth, display.renderingHeight);
        }

        /// <summary>
        /// The names of the changed issue fields ("Title, Status"); empty for none.
        /// </summary>
        public static string change2string(vim.Marker.Field changed)
        {
            return changed == vim.Marker.Field.None ? string.Empty : changed.ToString();
        }

        public static string FullNameOrEmail(this ralveto.Project.TeamUser user)
        {
            return IsFullNameEmpty(user) ? user.EMail : user.FullName;
        }

        public static bool IsFullNameEmpty(this ralveto.Project.TeamUser user)
        {
            return string.IsNullOrWhiteSpace(user.FullName);
        }

        #endregion

        #region Dates and versions

        /// <summary>
        /// The short date pattern of the current culture.
        /// </summary>
        public static string currentCultureDateFormat => CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;

        /// <summary>
        /// A UTC time that was read without its kind is marked as UTC; a local time is converted.
        /// </summary>
        public static DateTime ConvertUnspecifiedUtc_To_Utc(this DateTime time)
        {
            switch (time.Kind)
            {
                case DateTimeKind.Unspecified:
                    return DateTime.SpecifyKind(time, DateTimeKind.Utc);
                case DateTimeKind.Local:
                    return time.ToUniversalTime();
                default:
                    return time;
            }
        }

        /// <summary>
        /// Local date and time in the current culture's short patterns.
        /// </summary>
        public static string FormatDate(DateTime time)
        {
            var local = time.ConvertUnspecifiedUtc_To_Utc().ToLocalTime();
            return local.ToString(currentCultureDateFormat + " " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Seconds as "m:ss", or "h:mm:ss" from an hour on.
        /// </summary>
        public static string FormatDuration(double seconds)
        {
            var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return span.TotalHours >= 1
                ? string.Format("{0}:{1:00}:{2:00}", (int)span.TotalHours, span.Minutes, span.Seconds)
                : string.Format("{0}:{1:00}", span.Minutes, span.Seconds);
        }

        public static string ConvertNowToFolderName()
        {
            return DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Compares dotted versions part by part, numbers as numbers ("5.10" after "5.9"); a
        /// missing part counts as 0.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            string[] pa = (a ?? string.Empty).Split('.');
            string[] pb = (b ?? string.Empty).Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                string sa = i < pa.Length ? pa[i] : "0";
                string sb = i < pb.Length ? pb[i] : "0";
                int c = long.TryParse(sa, out long na) && long.TryParse(sb, out long nb)
                    ? na.CompareTo(nb)
                    : string.CompareOrdinal(sa, sb);
                if (c != 0)
                    return c;
            }
            return 0;
        }

        public static bool IsVersionBigger(string version, string than)
        {
            return CompareVersions(version, than) > 0;
        }

        public static bool IsVersionBiggerOrEqual(string version, string than)
        {
            return CompareVersions(version, than) >= 0;
        }

        #endregion

        #region Collections

        /// <summary>
        /// Makes target hold the items of source without replacing the set; true when its contents
        /// changed.
        /// </summary>
        public static bool ReplaceHashSetInPlace<T>(HashSet<T> target, IEnumerable<T> source)
        {
            var items = source as ICollection<T> ?? source.ToList();
            if (target.SetEquals(items))
                return false;
            target.Clear();
            target.UnionWith(items);
            return true;
        }

        #endregion

        #region Reflection (settings)

        /// <summary>
        /// The public instance fields and properties of type (indexers left out).
        /// </summary>
        public static MemberInfo[] GetFields(Type type)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
            return type.GetFields(flags).Cast<MemberInfo>()
                .Concat(type.GetProperties(flags).Where(p => p.GetIndexParameters().Length == 0))
                .ToArray();
        }

        public static PropertyInfo[] GetProperties(object obj)
        {
            return obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .ToArray();
        }

        /// <summary>
        /// A member is stored unless it is marked [NonSerializedProperty] or [NonSerialized], or it
        /// can't be both read and written (an evented property is written through its Value).
        /// </summary>
        public static bool Serializable(this MemberInfo member)
        {
            if (member.IsDefined(typeof(NonSerializedPropertyAttribute), true) || member.IsDefined(typeof(NonSerializedAttribute), true))
                return false;
            bool evented = member.GetFieldType().IsEventedProperty();
            if (member is FieldInfo field)
                return evented || !field.IsInitOnly;
            if (member is PropertyInfo prop)
                return prop.CanRead && (evented || prop.CanWrite);
            return false;
        }

        public static Type GetFieldType(this MemberInfo member)
        {
            if (member is FieldInfo field)
                return field.FieldType;
            if (member is PropertyInfo prop)
                return prop.PropertyType;
            return null;
        }

        public static object GetFieldValue(this MemberInfo member, object instance)
        {
            if (member is FieldInfo field)
                return field.GetValue(instance);
            return ((PropertyInfo)member).GetValue(instance, null);
        }

        public static void SetFieldValue(this MemberInfo member, object instance, object value)
        {
            if (member is FieldInfo field)
                field.SetValue(instance, value);
            else
                ((PropertyInfo)member).SetValue(instance, value, null);
        }

        /// <summary>
        /// The key given by [PlayerPrefsKeyAttribute], else the member's name.
        /// </summary>
        public static string GetPlayerPrefKey(this MemberInfo member)
        {
            var attr = (PlayerPrefsKeyAttributeAttribute)Attribute.GetCustomAttribute(member, typeof(PlayerPrefsKeyAttributeAttribute), true);
            return attr != null ? attr.Key : member.Name;
        }

        #endregion

        #region Application

        /// <summary>
        /// The language code of the interface language, as the spell checker's languages are keyed
        /// ("en", "de", ...).
        /// </summary>
        public static string SpellCheckerLanguageCode
        {
            get
            {
                var language = Singleton<SettingsService>.Instance.CurrentSettings.CurrentLanguage.ToString();
                var culture = CultureInfo.GetCultures(CultureTypes.NeutralCultures).FirstOrDefault(c => c.EnglishName == language);
                return culture != null ? culture.TwoLetterISOLanguageName : "en";
            }
        }

        public static bool HasCommandLineArg(string arg)
        {
            return Environment.GetCommandLineArgs().Any(a => string.Equals(a, arg, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Logs a note that points at a task in the tracker.
        /// </summary>
        public static void LogTask(string task)
        {
            Debug.Log("task: " + task);
        }

        /// <summary>
        /// Opens the folder holding path (Windows selects the file); false when it can't.
        /// </summary>
        public static bool TryShowPathInExplorer(this string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !(File.Exists(path) || Directory.Exists(path)))
                    return false;
                if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
                {
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path.Replace("\"", string.Empty) + "\"");
                }
                else
                {
                    var dir = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
                    Application.OpenURL("file://" + dir);
                }
                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Asks where to save a copy of sourcePath (defaultFileName proposed) and copies it there.
        /// </summary>
        public static void ShowSaveAsDialogueAndCopy(string sourcePath, string defaultFileName)
        {
            NativeDialogs.ShowSaveFileDialog((ok, destination) =>
            {
                if (!ok || string.IsNullOrEmpty(destination))
                    return;
                try
                {
                    File.Copy(sourcePath, destination, true);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }, defaultFileName, null, GetFileExtensionNoDot(defaultFileName));
        }

        #endregion
    }
}
