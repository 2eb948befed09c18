// Stand-in for the Unity engine (UnityEngine): Debug, Time, Application, Screen, PlayerPrefs, Resources,
// SystemInfo, Cursor, QualitySettings, RenderSettings, JsonUtility, LayerMask and related enums.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
	public enum LogType
	{
		Error = 0,
		Assert = 1,
		Warning = 2,
		Log = 3,
		Exception = 4,
	}

	public enum StackTraceLogType
	{
		None = 0,
		ScriptOnly = 1,
		Full = 2,
	}

	public static class Debug
	{
		public static bool isDebugBuild => true;

		public static void Log(object message) => Write(LogType.Log, message, null);
		public static void Log(object message, Object context) => Write(LogType.Log, message, context);
		public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
		public static void LogFormat(Object context, string format, params object[] args) => Write(LogType.Log, string.Format(format, args), context);
		public static void LogWarning(object message) => Write(LogType.Warning, message, null);
		public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
		public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);
		public static void LogWarningFormat(Object context, string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), context);
		public static void LogError(object message) => Write(LogType.Error, message, null);
		public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
		public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);
		public static void LogErrorFormat(Object context, string format, params object[] args) => Write(LogType.Error, string.Format(format, args), context);
		public static void LogException(Exception exception) => Write(LogType.Exception, exception, null);
		public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception, context);
		public static void Assert(bool condition)
		{
			if (!condition) Write(LogType.Assert, "Assertion failed", null);
		}
		public static void Assert(bool condition, object message)
		{
			if (!condition) Write(LogType.Assert, message, null);
		}
		public static void Break() { }
		public static void DrawLine(Vector3 start, Vector3 end) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
		public static void DrawRay(Vector3 start, Vector3 dir) { }
		public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
		public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }

		static readonly object writeLock = new object();

		static void Write(LogType type, object message, Object context)
		{
			string text = message is Exception ex ? ex.GetType().FullName + ": " + ex.Message : message?.ToString() ?? "Null";
			string stack = message is Exception ex2 ? ex2.StackTrace ?? "" : Application.GetStackTraceLogType(type) == StackTraceLogType.None ? "" : new StackTrace(2, true).ToString();
			lock (writeLock)
			{
				var writer = type == LogType.Log ? Console.Out : Console.Error;
				writer.WriteLine(type == LogType.Log ? text : type + ": " + text);
				if (type == LogType.Exception && stack.Length > 0) writer.WriteLine(stack);
			}
			Application.RaiseLog(text, stack, type);
		}
	}

	public static class Time
	{
		static readonly Stopwatch clock = new Stopwatch();
		static float m_Time, m_DeltaTime, m_SmoothDeltaTime, m_UnscaledTime, m_UnscaledDeltaTime;
		static int m_FrameCount;
		internal static float m_FrameStartRealtime;

		static Time() { clock.Start(); }

		public static float time => m_Time;
		public static float deltaTime => m_DeltaTime;
		public static float smoothDeltaTime => m_SmoothDeltaTime;
		public static float unscaledTime => m_UnscaledTime;
		public static float unscaledDeltaTime => m_UnscaledDeltaTime;
		public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
		public static int frameCount => m_FrameCount;
		public static int renderedFrameCount => m_FrameCount;
		public static float timeScale { get; set; } = 1f;
		public static float maximumDeltaTime { get; set; } = 0.33333334f;

		internal static void Begin() { m_FrameStartRealtime = realtimeSinceStartup; }

		internal static void BeginFrame()
		{
			float now = realtimeSinceStartup;
			float dt = m_FrameCount == 0 ? 0.02f : Math.Min(now - m_FrameStartRealtime, maximumDeltaTime);
			m_FrameStartRealtime = now;
			m_UnscaledDeltaTime = dt;
			m_UnscaledTime += dt;
			m_DeltaTime = dt * timeScale;
			m_Time += m_DeltaTime;
			m_SmoothDeltaTime = m_FrameCount == 0 ? m_DeltaTime : m_SmoothDeltaTime + (m_DeltaTime - m_SmoothDeltaTime) * 0.2f;
			m_FrameCount++;
		}

	}

	public enum RuntimePlatform
	{
		OSXEditor = 0,
		OSXPlayer = 1,
		WindowsPlayer = 2,
		WindowsEditor = 7,
		IPhonePlayer = 8,
		Android = 11,
		LinuxPlayer = 13,
		LinuxEditor = 16,
		WebGLPlayer = 17,
	}

	public enum SystemLanguage
	{
		Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese,
		Finnish, French, German, Greek, Hebrew, Hugarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian,
		Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish,
		Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown, Hungarian = Hugarian,
	}

	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		static readonly Dictionary<LogType, StackTraceLogType> stackTraceTypes = new Dictionary<LogType, StackTraceLogType>();
		static string m_DataPath;

		public static event LogCallback logMessageReceived;
		public static event LogCallback logMessageReceivedThreaded;
		public static event Func<bool> wantsToQuit;
		public static event Action quitting;
		public static event Action<bool> focusChanged;

		public static RuntimePlatform platform
		{
			get
			{
				switch (Environment.OSVersion.Platform)
				{
					case PlatformID.Unix: return Directory.Exists("/System/Library") ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
					case PlatformID.MacOSX: return RuntimePlatform.OSXPlayer;
					default: return RuntimePlatform.WindowsPlayer;
				}
			}
		}
		public static bool isEditor => false;
		public static bool isPlaying => true;
		public static bool isFocused => true;
		public static bool isMobilePlatform => false;
		public static int targetFrameRate { get; set; } = -1;
		public static string productName => "Viewer";
		public static string companyName => "DefaultCompany";
		public static SystemLanguage systemLanguage
		{
			get
			{
				var name = CultureInfo.CurrentUICulture.EnglishName.Split(' ')[0];
				return Enum.TryParse(name, out SystemLanguage l) ? l : SystemLanguage.English;
			}
		}

		// <folder of the program>/Viewer_Data, as the player lays out its data folder beside the executable.
		public static string dataPath
		{
			get
			{
				if (m_DataPath == null)
					m_DataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, productName + "_Data").Replace('\\', '/');
				return m_DataPath;
			}
		}
		public static string streamingAssetsPath => dataPath + "/StreamingAssets";
		public static string persistentDataPath
		{
			get
			{
				var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", companyName, productName).Replace('\\', '/');
				Directory.CreateDirectory(path);
				return path;
			}
		}
		public static string temporaryCachePath
		{
			get
			{
				var path = Path.Combine(Path.GetTempPath(), companyName, productName).Replace('\\', '/');
				Directory.CreateDirectory(path);
				return path;
			}
		}

		public static void Quit() => Quit(0);
		public static void Quit(int exitCode) { StandIn.Player.RequestQuit(); }
		public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); }

		public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) { stackTraceTypes[logType] = stackTraceType; }
		public static StackTraceLogType GetStackTraceLogType(LogType logType) => stackTraceTypes.TryGetValue(logType, out var t) ? t : StackTraceLogType.ScriptOnly;

		internal static void RaiseLog(string condition, string stackTrace, LogType type)
		{
			logMessageReceived?.Invoke(condition, stackTrace, type);
			logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
		}
		internal static bool CallWantsToQuit()
		{
			if (wantsToQuit == null) return true;
			foreach (Func<bool> f in wantsToQuit.GetInvocationList())
				if (!f()) return false;
			return true;
		}
		internal static void CallQuitting() => quitting?.Invoke();
	}

	public enum FullScreenMode
	{
		ExclusiveFullScreen = 0,
		FullScreenWindow = 1,
		MaximizedWindow = 2,
		Windowed = 3,
	}

	public struct Resolution
	{
		public int width { get; set; }
		public int height { get; set; }
		public int refreshRate { get; set; }
		public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
	}

	public static class Screen
	{
		static int m_Width = 1024, m_Height = 768;

		public static int width => m_Width;
		public static int height => m_Height;
		public static float dpi => 96f;
		public static bool fullScreen { get; set; }
		public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
		public static Resolution currentResolution => new Resolution { width = m_Width, height = m_Height, refreshRate = 60 };
		public static Resolution[] resolutions => new[] { currentResolution };

		public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
		public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
		{
			m_Width = width;
			m_Height = height;
			fullScreenMode = fullscreenMode;
			fullScreen = fullscreenMode != FullScreenMode.Windowed;
		}
	}

	// Keeps values in <persistentDataPath>/PlayerPrefs.txt, one "type key value" line each (escaped).
	public static class PlayerPrefs
	{
		static Dictionary<string, object> values;

		static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

		static Dictionary<string, object> Values
		{
			get
			{
				if (values != null) return values;
				values = new Dictionary<string, object>();
				if (!File.Exists(FilePath)) return values;
				foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
				{
					var parts = line.Split('\t');
					if (parts.Length != 3) continue;
					var key = Unescape(parts[1]);
					switch (parts[0])
					{
						case "i": values[key] = int.Parse(parts[2], CultureInfo.InvariantCulture); break;
						case "f": values[key] = float.Parse(parts[2], CultureInfo.InvariantCulture); break;
						case "s": values[key] = Unescape(parts[2]); break;
					}
				}
				return values;
			}
		}

		static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
		static string Unescape(string s)
		{
			var sb = new StringBuilder(s.Length);
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] == '\\' && i + 1 < s.Length)
				{
					char c = s[++i];
					sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
				}
				else sb.Append(s[i]);
			}
			return sb.ToString();
		}

		public static void SetInt(string key, int value) => Values[key] = value;
		public static void SetFloat(string key, float value) => Values[key] = value;
		public static void SetString(string key, string value) => Values[key] = value ?? "";
		public static int GetInt(string key) => GetInt(key, 0);
		public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
		public static float GetFloat(string key) => GetFloat(key, 0f);
		public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
		public static string GetString(string key) => GetString(key, "");
		public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
		public static bool HasKey(string key) => Values.ContainsKey(key);
		public static void DeleteKey(string key) => Values.Remove(key);

		public static void Save()
		{
			var sb = new StringBuilder();
			foreach (var pair in Values)
			{
				string type = pair.Value is int ? "i" : pair.Value is float ? "f" : "s";
				string value = pair.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture)
					: pair.Value is int i ? i.ToString(CultureInfo.InvariantCulture) : Escape((string)pair.Value);
				sb.Append(type).Append('\t').Append(Escape(pair.Key)).Append('\t').Append(value).Append('\n');
			}
			File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
		}

		static PlayerPrefs()
		{
			Application.quitting += Save;
		}
	}

	// No asset database exists here: a load finds nothing, as the engine does for a path that is not in Resources.
	public static class Resources
	{
		public static Object Load(string path) => Load(path, typeof(Object));
		public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
		static readonly Dictionary<string, Component> placeholderPrefabs = new Dictionary<string, Component>();

		public static Object Load(string path, Type systemTypeInstance)
		{
			// The DynamicUI/<type> window prefabs are missing art: a blank prefab (an asset, not in the scene) carrying
			// that component, its serialized controls blank objects (BlankControls), nothing more.
			if (path.StartsWith("DynamicUI/", StringComparison.Ordinal) && typeof(Component).IsAssignableFrom(systemTypeInstance) && !systemTypeInstance.IsAbstract)
			{
				if (!placeholderPrefabs.TryGetValue(path, out var prefab) || !prefab)
				{
					var go = Unlisted(path.Substring("DynamicUI/".Length));
					prefab = go.AddComponentInternal(systemTypeInstance, false);
					BlankControls(prefab, prefab, 0);
					// a window is saved hidden (its iGUI holder disabled): the viewer shows it when it is needed
					foreach (var holder in go.GetComponents<Behaviour>()) if (holder != prefab && holder.GetType().Namespace == "iGUI") holder.enabled = false;
					placeholderPrefabs[path] = prefab;
				}
				return prefab;
			}
			// a missing material is missing art too: a blank material
			if (systemTypeInstance == typeof(Material))
				return new Material((Shader)null) { name = path, m_Placeholder = true };
			Debug.LogWarning("Resources.Load: no asset at '" + path + "' (" + systemTypeInstance.Name + ")");
			return null;
		}
		// What the missing prefab's deserialisation would give: each null serialized field of a component or GameObject
		// type refers to a blank child object carrying that component (the project's own components, and the serializable
		// classes that they hold, get theirs in turn).
		static void BlankControls(object target, Component component, int depth, bool complete = false, bool inPrefab = false)
		{
			if (depth > 5) return;
			for (var type = target.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(object); type = type.BaseType)
				foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					var fieldType = field.FieldType;
					if (field.IsInitOnly || field.IsNotSerialized || (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true)))
						continue;
					var value = field.GetValue(target);
					if (depth <= 4 && value != null && !(value is Object) && fieldType.IsClass && fieldType.IsSerializable && fieldType.Assembly != typeof(object).Assembly)
					{
						// its controls lie in a group of their own (named as the field), not loose in the window
						var group = complete ? component.transform.Find(field.Name)?.gameObject : null;
						if (group == null)
						{
							group = complete ? new GameObject(field.Name, true) : Unlisted(field.Name);
							group.transform.SetParentInternal(component.transform, false);
						}
						BlankControls(value, group.transform, depth + 1, complete, inPrefab);
					}
					// a material is missing art too: a blank one
					if (depth <= 4 && value == null && fieldType == typeof(Material))
						field.SetValue(target, new Material((Shader)null));
					// completing a spawned blank: the blanks it holds get their parts to the depth counted from it
					if (complete && depth <= 4 && value is MonoBehaviour held && held != target && blanks.TryGetValue(held, out _))
						BlankControls(held, held, depth + 1, true);
					if (value != null || !(fieldType == typeof(GameObject) || typeof(Component).IsAssignableFrom(fieldType)))
						continue;
					// an engine component its holder requires (RequireComponent: a toggle's Button) is the one on its own object, one
					// level below the blank controls' depth too
					if (target == component && (fieldType.Namespace ?? "").StartsWith("UnityEngine", StringComparison.Ordinal) && target.GetType().GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>()
						.Any(r => new[] { r.m_Type0, r.m_Type1, r.m_Type2 }.Any(t => t != null && fieldType.IsAssignableFrom(t))) && component.GetComponent(fieldType) is Component required)
					{
						field.SetValue(target, required);
						continue;
					}
					if (depth > 4)
						continue;
					// an abstract field type holds a subclass in the prefab: the one named as the field, else the one whose name
					// begins as its holder's (ProjectsBuilder: ProjectElementView), else the nearest subclass
					if (fieldType.IsAbstract && (fieldType = ConcreteTypes(component.GetType().Assembly).Concat(ConcreteTypes(fieldType.Assembly)).Where(fieldType.IsAssignableFrom)
						.OrderBy(t => !string.Equals(t.Name, field.Name.TrimStart('_'), StringComparison.OrdinalIgnoreCase))
						.ThenByDescending(t => t == target.GetType() ? 0 : SharedWords(t.Name, target.GetType().Name)).ThenBy(t => Steps(t, field.FieldType)).FirstOrDefault()) == null)
						continue;
					// so does a field of the project's own type or of an engine type (a scroll view's scroll bar), where a project's
					// subclass's name begins as its holder's and its own does not (MyScroll: MyScrollbar)
					var holder = target.GetType();
					var named = fieldType.IsSealed || fieldType.Assembly != component.GetType().Assembly && !(fieldType.Namespace ?? "").StartsWith("UnityEngine", StringComparison.Ordinal) ? null : ConcreteTypes(component.GetType().Assembly)
						.Where(t => t != holder && t.IsSubclassOf(fieldType)).OrderByDescending(t => SharedWords(t.Name, holder.Name)).FirstOrDefault();
					if (named != null && SharedWords(named.Name, holder.Name) > SharedWords(fieldType.Name, holder.Name))
						fieldType = named;
					// a component that requires its holder's type lies on the holder's own object (RequireComponent)
					var withHolder = target == component && fieldType.GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>().Any(r => r.m_Type0 != null && r.m_Type0.IsInstanceOfType(component));
					var go = withHolder ? component.gameObject : complete ? new GameObject(field.Name, true) : Unlisted(field.Name);
					if (!withHolder) go.transform.SetParentInternal(component.transform, false);
					var blank = typeof(Transform).IsAssignableFrom(fieldType) ? go.transform : fieldType == typeof(GameObject) ? null : go.AddComponentInternal(fieldType, false);
					if (blank is MonoBehaviour && !(fieldType.Namespace ?? "").StartsWith("UnityEngine", StringComparison.Ordinal))
					{
						blanks.Add(blank, null);
						// a list's row prefab that its item factory holds (a field named ...Prefab) is an asset of its own, whose
						// deserialisation is whole: its parts reach as deep as a window's (a condition row's picker, its layout,
						// dropdowns and their labels: a row's height is measured on its prefab), not once more below the
						// prefabs that it holds (every prefab so: a start three times as long)
						var asset = !complete && !inPrefab && target.GetType().Name.EndsWith("Factory", StringComparison.Ordinal) && field.Name.EndsWith("Prefab", StringComparison.OrdinalIgnoreCase);
						BlankControls(blank, blank, asset ? 0 : depth + 1, complete, inPrefab || asset);
					}
					// an engine control's own parts (a scroll view's content and viewport) are blank children of it
					else if (blank is MonoBehaviour)
						foreach (var part in fieldType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(RectTransform) && f.IsDefined(typeof(SerializeField), true) && f.GetValue(blank) == null))
						{
							var child = complete ? new GameObject(part.Name, true) : Unlisted(part.Name);
							child.transform.SetParentInternal(go.transform, false);
							part.SetValue(blank, child.transform);
						}
					field.SetValue(target, fieldType == typeof(GameObject) ? (object)go : blank);
				}
		}

		// The project's blank controls below a window: one that the code instantiates is a prefab of its own, an asset whose
		// deserialisation is whole, so its copy gets the parts that the depth left out of the window's blank, three levels
		// below it (a list's row prefab is copied many times: fewer than a window's five), filled before the copy wakes.
		// map: each original of the copy and its clone.
		static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Object, object> blanks = new System.Runtime.CompilerServices.ConditionalWeakTable<Object, object>();

		internal static void CompleteBlanks(GameObject original, Dictionary<Object, Object> map)
		{
			foreach (var pair in map)
				if (pair.Value is MonoBehaviour && blanks.TryGetValue(pair.Key, out _)) blanks.Add(pair.Value, null);
			foreach (var c in original.m_Components)
				if (c is MonoBehaviour && blanks.TryGetValue(c, out _) && map[c] is MonoBehaviour copy) BlankControls(copy, copy, 2, true);
		}

		// a blank object of a prefab (an asset, not in the scene), unlisted from the end, where the constructor has just put it
		// (a list's Remove searches it from its start)
		static GameObject Unlisted(string name)
		{
			var go = new GameObject(name, true);
			if (ReferenceEquals(GameObject.s_All[GameObject.s_All.Count - 1], go)) GameObject.s_All.RemoveAt(GameObject.s_All.Count - 1);
			else GameObject.s_All.Remove(go);
			return go;
		}

		// how far a type derives from the field's type (the nearest subclass is the likeliest: a plain control, not a window)
		static int Steps(Type type, Type fieldType)
		{
			int steps = 0;
			for (; type != null && type != fieldType; type = type.BaseType) steps++;
			return steps;
		}

		// the length of the leading words that both names share ("ProjectElementView", "ProjectsBuilder": "Project")
		static int SharedWords(string name, string other)
		{
			int shared = 0;
			for (int i = 1; i <= name.Length && i <= other.Length && name[i - 1] == other[i - 1]; i++)
				if (i == name.Length || char.IsUpper(name[i])) shared = i;
			return shared;
		}

		static IEnumerable<Type> ConcreteTypes(Assembly assembly)
		{
			Type[] types;
			try { types = assembly.GetTypes(); }
			catch (ReflectionTypeLoadException e) { types = e.Types; }
			return types.Where(t => t != null && !t.IsAbstract && !t.ContainsGenericParameters);
		}

		public static T[] LoadAll<T>(string path) where T : Object => new T[0];
		public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest { asset = Load(path, typeof(T)) };
		public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
	}

	public class ResourceRequest : AsyncOperation
	{
		public Object asset { get; internal set; }
	}

	public static class SystemInfo
	{
		public static int maxTextureSize => 16384;
		public static int graphicsMemorySize => 1024;
		public static string graphicsDeviceName => "Null Device";
		public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
		public static int graphicsShaderLevel => 50;
		public static int systemMemorySize
		{
			get
			{
				// MB of physical memory, from /proc/meminfo where the system has it
				if (File.Exists("/proc/meminfo"))
					foreach (var line in File.ReadAllLines("/proc/meminfo"))
						if (line.StartsWith("MemTotal:"))
							return (int)(long.Parse(line.Substring(9).Trim().Split(' ')[0], CultureInfo.InvariantCulture) / 1024);
				return 0;
			}
		}
		public static bool supportsGyroscope => false;
		public static string processorType => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? (Environment.Is64BitProcess ? "x86_64" : "x86");
		public static int processorCount => Environment.ProcessorCount;
		public static string operatingSystem => Environment.OSVersion.ToString();
		public static string deviceModel => Environment.MachineName;
		public static string deviceUniqueIdentifier
		{
			get
			{
				using (var sha = System.Security.Cryptography.SHA1.Create())
				{
					var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + Environment.UserName));
					return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
				}
			}
		}
	}

	public enum CursorMode
	{
		Auto = 0,
		ForceSoftware = 1,
	}

	public enum CursorLockMode
	{
		None = 0,
		Locked = 1,
		Confined = 2,
	}

	public static class Cursor
	{
		public static bool visible { get; set; } = true;
		public static CursorLockMode lockState { get; set; }
		public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
	}

	public static class QualitySettings
	{
		static int level = 3;
		public static int antiAliasing { get; set; }
		public static float shadowDistance { get; set; } = 150f;
		public static int GetQualityLevel() => level;
		public static void SetQualityLevel(int index) { level = index; }
		public static void SetQualityLevel(int index, bool applyExpensiveChanges) { level = index; }
	}

	public static class RenderSettings
	{
		public static Material skybox { get; set; }
		public static Color fogColor { get; set; }
		public static bool fog { get; set; }
		public static float ambientIntensity { get; set; } = 1f;
		public static Color ambientLight { get; set; }
		public static Rendering.AmbientMode ambientMode { get; set; }
	}

	// Writes the fields the engine serialises: public fields and [SerializeField] ones, no properties.
	public static class JsonUtility
	{
		sealed class FieldsOnly : Newtonsoft.Json.Serialization.DefaultContractResolver
		{
			protected override List<System.Reflection.MemberInfo> GetSerializableMembers(Type objectType)
			{
				var list = new List<System.Reflection.MemberInfo>();
				for (var t = objectType; t != null && t != typeof(object); t = t.BaseType)
					foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
						if ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsDefined(typeof(NonSerializedAttribute), true) && !f.IsInitOnly)
							list.Add(f);
				return list;
			}
			protected override Newtonsoft.Json.Serialization.JsonProperty CreateProperty(System.Reflection.MemberInfo member, Newtonsoft.Json.MemberSerialization memberSerialization)
			{
				var p = base.CreateProperty(member, memberSerialization);
				p.Readable = true;
				p.Writable = true;
				return p;
			}
		}

		static readonly Newtonsoft.Json.JsonSerializerSettings settings = new Newtonsoft.Json.JsonSerializerSettings { ContractResolver = new FieldsOnly() };

		public static string ToJson(object obj) => ToJson(obj, false);
		public static string ToJson(object obj, bool prettyPrint) =>
			obj == null ? "" : Newtonsoft.Json.JsonConvert.SerializeObject(obj, prettyPrint ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None, settings);
		public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json, settings);
		public static object FromJson(string json, Type type) => Newtonsoft.Json.JsonConvert.DeserializeObject(json, type, settings);
	}

	public struct LayerMask
	{
		int m_Mask;
		static readonly string[] layerNames = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

		public int value { get => m_Mask; set => m_Mask = value; }

		public static implicit operator int(LayerMask mask) => mask.m_Mask;
		public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

		public static string LayerToName(int layer) => layer >= 0 && layer < layerNames.Length ? layerNames[layer] : "";
		public static int NameToLayer(string layerName)
		{
			for (int i = 0; i < layerNames.Length; i++)
				if (layerNames[i].Length > 0 && layerNames[i] == layerName) return i;
			return -1;
		}
	}

	public class Display
	{
		public static Display[] displays => new[] { main };
		public static Display main { get; } = new Display();
		public int systemWidth => Screen.currentResolution.width;
		public int systemHeight => Screen.currentResolution.height;
		public int renderingWidth => Screen.width;
		public int renderingHeight => Screen.height;
	}
}
