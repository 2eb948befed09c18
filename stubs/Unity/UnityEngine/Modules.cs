// Stand-in for the Unity engine (UnityEngine and small modules): SceneManagement, Video, XR, Device, Jobs,
// Burst attributes, Animator, audio, Android bridge, WWW, WebCamTexture, AnimationCurve.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class RuntimeAnimatorController : Object
	{
	}

	public class Animator : Behaviour
	{
		readonly Dictionary<string, object> m_Parameters = new Dictionary<string, object>();

		public RuntimeAnimatorController runtimeAnimatorController { get; set; }
		public bool keepAnimatorControllerStateOnDisable { get; set; }
		public float speed { get; set; } = 1f;

		public void SetBool(string name, bool value) => m_Parameters[name] = value;
		public void SetFloat(string name, float value) => m_Parameters[name] = value;
		public float GetFloat(string name) => m_Parameters.TryGetValue(name, out var v) && v is float f ? f : 0f;
		// no state machine runs here, so there is never a transition in progress
		public bool IsInTransition(int layerIndex) => false;
	}

	public sealed class AudioClip : Object
	{
		/// <summary>
		/// Every clip reports a length of 0 here, unlike Unity, which gives the clip's duration in
		/// seconds.
		/// </summary>
		public float length => 0f;
	}

	public sealed class AudioSource : Behaviour
	{
		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public bool loop { get; set; }
		public bool isPlaying { get; private set; }
		public float time { get; set; }
		/// <summary>
		/// Nothing is heard and time never advances, so isPlaying stays true until Pause or Stop;
		/// in Unity it turns false once a clip that does not loop reaches its end.
		/// </summary>
		public void Play() => isPlaying = clip != null;
		public void Pause() => isPlaying = false;
		public void Stop() { isPlaying = false; time = 0f; }
	}

	[Serializable]
	public struct Keyframe
	{
		public float time;
		public float value;
		public Keyframe(float time, float value) { this.time = time; this.value = value; }
	}

	[Serializable]
	public class AnimationCurve
	{
		public Keyframe[] keys { get; set; }

		public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
		public AnimationCurve() : this(new Keyframe[0]) { }

		// piecewise-linear between keys, clamped at the ends
		public float Evaluate(float time)
		{
			// Unity instead shapes each segment with the keys' tangents, which Keyframe here does
			// not hold, so results match Unity only where its curve is linear.
			if (keys.Length == 0) return 0f;
			if (time <= keys[0].time) return keys[0].value;
			for (int i = 1; i < keys.Length; i++)
				if (time <= keys[i].time)
				{
					var a = keys[i - 1]; var b = keys[i];
					return Mathf.Lerp(a.value, b.value, (time - a.time) / (b.time - a.time));
				}
			return keys[keys.Length - 1].value;
		}
	}

	public class AndroidJavaObject : IDisposable
	{
		public AndroidJavaObject(string className, params object[] args) { throw new UnityException("AndroidJavaObject: Java is only available on Android"); }
		internal AndroidJavaObject() { }
		public void Call(string methodName, params object[] args) => throw new UnityException("AndroidJavaObject: Java is only available on Android");
		public T Call<T>(string methodName, params object[] args) => throw new UnityException("AndroidJavaObject: Java is only available on Android");
		public T GetStatic<T>(string fieldName) => throw new UnityException("AndroidJavaObject: Java is only available on Android");
		public void Dispose() { }
	}

	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className) { throw new UnityException("AndroidJavaClass: Java is only available on Android"); }
	}

	// Downloads the URL (http(s) or file) on a worker; the coroutine waits on isDone as with the engine.
	public class WWW : CustomYieldInstruction, IDisposable
	{
		readonly Task<byte[]> m_Task;

		public WWW(string url)
		{
			this.url = url;
			m_Task = Task.Run(() =>
			{
				var uri = new Uri(url);
				if (uri.IsFile) return File.ReadAllBytes(uri.LocalPath);
				using (var client = new WebClient()) return client.DownloadData(uri);
			});
		}

		public string url { get; }
		public bool isDone => m_Task.IsCompleted;
		/// <summary>
		/// Progress jumps from 0 to 1 on completion here, whereas Unity reports the fraction
		/// downloaded so far.
		/// </summary>
		public float progress => isDone ? 1f : 0f;
		public string error => m_Task.IsFaulted ? (m_Task.Exception.InnerException ?? m_Task.Exception).Message : null;
		public byte[] bytes => m_Task.Status == TaskStatus.RanToCompletion ? m_Task.Result : new byte[0];
		public string text => System.Text.Encoding.UTF8.GetString(bytes);
		public Texture2D texture
		{
			get
			{
				var t = new Texture2D(2, 2);
				t.LoadImage(bytes);
				return t;
			}
		}
		public override bool keepWaiting => !isDone;
		public void Dispose() { }
	}

	public struct WebCamDevice
	{
		public string name { get; set; }
	}

	public sealed class WebCamTexture : Texture
	{
		public static WebCamDevice[] devices => new WebCamDevice[0];
		Color32[] m_Pixels = new Color32[0];
		public bool isPlaying { get; private set; }
		// No camera device here: Play starts nothing, and the frame stays empty (0 x 0).
		public void Play() => isPlaying = devices.Length > 0;
		public void Stop() => isPlaying = false;
		public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();
	}
}

namespace UnityEngine.Device
{
	public static class Application
	{
		public static RuntimePlatform platform => UnityEngine.Application.platform;
		public static bool isMobilePlatform => UnityEngine.Application.isMobilePlatform;
		public static bool isEditor => UnityEngine.Application.isEditor;
		public static string persistentDataPath => UnityEngine.Application.persistentDataPath;
		public static string streamingAssetsPath => UnityEngine.Application.streamingAssetsPath;
		public static SystemLanguage systemLanguage => UnityEngine.Application.systemLanguage;
	}
}

namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		internal int m_Handle;

		/// <summary>
		/// Name and path are fixed here, unlike Unity, which gives the loaded scene's own name and
		/// asset path.
		/// </summary>
		public string name => "Main";
		public string path => "Assets/Main.unity";
		public bool isLoaded => true;
		public bool IsValid() => m_Handle != 0;
		public GameObject[] GetRootGameObjects() => GameObject.s_All.FindAll(g => g.transform.parent == null).ToArray();
		public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
	}

	// One scene: everything the host builds lives in it.
	public static class SceneManager
	{
		public static Scene GetActiveScene() => new Scene { m_Handle = 1 };
	}
}

namespace UnityEngine.Video
{
	public sealed class VideoClip : Object
	{
		public uint width { get; internal set; }
		public uint height { get; internal set; }
		public double length { get; internal set; }
		public ulong frameCount { get; internal set; }
	}

	public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
	public enum VideoSource { VideoClip = 0, Url = 1 }

	// No decoder here: Play reports an error through errorReceived, as the engine does for a clip it cannot open.
	public sealed class VideoPlayer : Behaviour
	{
		public delegate void EventHandler(VideoPlayer source);
		public delegate void ErrorEventHandler(VideoPlayer source, string message);

		public event ErrorEventHandler errorReceived;
		public event EventHandler started;

		public VideoClip clip { get; set; }
		public string url { get; set; }
		public VideoSource source { get; set; }
		public RenderTexture targetTexture { get; set; }
		public VideoRenderMode renderMode { get; set; }
		public bool isPlaying { get; private set; }
		public double time { get; set; }
		public long frame { get; set; }

		public void Prepare()
		{
			if (clip == null && string.IsNullOrEmpty(url)) return;
			errorReceived?.Invoke(this, "VideoPlayer cannot play " + (clip != null ? clip.name : url) + ": no video decoder");
		}
		public void Play()
		{
			Prepare();
			isPlaying = false;
		}
		public void Pause() => isPlaying = false;
		public void Stop() { isPlaying = false; time = 0; frame = 0; }
	}
}

namespace UnityEngine.XR
{
	public static class XRSettings
	{
		public static bool enabled { get; set; }
		public static string loadedDeviceName { get; private set; } = "";
		public static float eyeTextureResolutionScale { get; set; } = 1f;
		// no XR runtime: the requested device is not loaded, loadedDeviceName stays empty
		public static void LoadDeviceByName(string deviceName) { }
		public static void LoadDeviceByName(string[] prioritizedDeviceNameList) { }
	}

	public static class XRDevice
	{
		public static string model => "";
		public static bool isPresent => false;
	}

	public static class InputTracking
	{
		public static void Recenter() { }
	}
}

namespace Unity.Jobs
{
	public interface IJobParallelFor
	{
		void Execute(int index);
	}

	public struct JobHandle
	{
		public bool IsCompleted => true;
		public void Complete() { }
	}

	public static class IJobParallelForExtensions
	{
		// Runs the job over [0, arrayLength) in parallel batches; the handle is complete on return.
		public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default(JobHandle)) where T : struct, IJobParallelFor
		{
			// dependsOn is ignored here, which is why JobHandle needs no tracking; Unity queues
			// the job on its worker threads to run after dependsOn, and Complete waits for it.
			int batch = Math.Max(1, innerloopBatchCount);
			int batches = (arrayLength + batch - 1) / batch;
			Parallel.For(0, batches, b =>
			{
				for (int i = b * batch; i < Math.Min(arrayLength, (b + 1) * batch); i++) jobData.Execute(i);
			});
			return new JobHandle();
		}
		public static void Run<T>(this T jobData, int arrayLength) where T : struct, IJobParallelFor
		{
			for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
		}
	}
}

namespace Unity.Burst
{
	public enum FloatPrecision { Standard = 0, High = 1, Medium = 2, Low = 3 }
	public enum FloatMode { Default = 0, Strict = 1, Deterministic = 2, Fast = 3 }

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
	public class BurstCompileAttribute : Attribute
	{
		public FloatMode FloatMode { get; set; }
		public FloatPrecision FloatPrecision { get; set; }
		public bool CompileSynchronously { get; set; }
		public bool Debug { get; set; }
	}
}
