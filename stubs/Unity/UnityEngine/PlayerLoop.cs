// Stand-in for the Unity engine (UnityEngine): coroutines, yield instructions and the player loop that
// drives behaviours (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	public class YieldInstruction
	{
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour m_Owner;
		internal readonly IEnumerator m_Routine;
		internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
		internal string m_MethodName;
		internal object m_Wait;
		internal float m_WaitUntilTime;
		internal int m_YieldFrame;
		internal bool m_Done;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			m_Owner = owner;
			m_Routine = routine;
			m_Stack.Push(routine);
		}

		internal void Stop()
		{
			m_Done = true;
			m_Owner?.m_Coroutines.Remove(this);
		}
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float m_Seconds;
		public WaitForSeconds(float seconds) { m_Seconds = seconds; }
	}

	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	public sealed class WaitForFixedUpdate : YieldInstruction
	{
	}

	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }
		public object Current => null;
		public bool MoveNext() => keepWaiting;
		public virtual void Reset() { }
	}

	public class WaitForSecondsRealtime : CustomYieldInstruction
	{
		float m_WaitUntil = -1f;
		public float waitTime { get; set; }
		public WaitForSecondsRealtime(float time) { waitTime = time; }
		public override bool keepWaiting
		{
			get
			{
				if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
				bool wait = Time.realtimeSinceStartup < m_WaitUntil;
				if (!wait) m_WaitUntil = -1f;
				return wait;
			}
		}
		public override void Reset() { m_WaitUntil = -1f; }
	}

	public sealed class WaitUntil : CustomYieldInstruction
	{
		readonly Func<bool> m_Predicate;
		public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
		public override bool keepWaiting => !m_Predicate();
	}

	public class AsyncOperation : YieldInstruction
	{
		public bool isDone { get; internal set; } = true;
		/// <summary>
		/// Progress here is only 0 or 1, while Unity reports fractional progress as an operation
		/// loads.
		/// </summary>
		public float progress => isDone ? 1f : 0f;
		public int priority { get; set; }
		public event Action<AsyncOperation> completed
		{
			// Adding a handler calls it at once and stores nothing, even when isDone is false;
			// Unity keeps the handler and calls it when the operation completes, and calls it at
			// once only if the operation is already done.
			add { value?.Invoke(this); }
			remove { }
		}
	}

	namespace StandIn
	{
		/// <summary>
		/// The engine's part of running a scene. A host builds GameObjects and adds behaviours (Awake and
		/// OnEnable run as in the engine when a behaviour becomes active), then calls <see cref="Frame"/> or
		/// <see cref="Run"/>: each frame runs pending Start calls, Update, Invoke timers, posted main-thread work,
		/// coroutines waiting on null/WaitForSeconds/WaitUntil/..., LateUpdate, canvas (layout) updates, OnGUI
		/// (Layout, Repaint), WaitForEndOfFrame coroutines, then deferred Destroy calls; the frame's key presses end with it.
		/// </summary>
		public static class Player
		{
			static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
			static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
			static readonly List<Coroutine> coroutines = new List<Coroutine>();
			static readonly List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
			static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
			static readonly Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();
			static readonly MainThreadContext context = new MainThreadContext();
			static bool quitting;

			// The thread that first touches the engine is its main thread, as in the player.
			static Player() { Initialize(); }

			class InvokeEntry
			{
				public MonoBehaviour Target;
				public string Method;
				public float Time;
				public float Repeat;
			}

			sealed class MainThreadContext : SynchronizationContext
			{
				readonly Queue<KeyValuePair<SendOrPostCallback, object>> queue = new Queue<KeyValuePair<SendOrPostCallback, object>>();
				internal int ThreadId = Thread.CurrentThread.ManagedThreadId;

				public override void Post(SendOrPostCallback d, object state)
				{
					lock (queue) queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
				}
				public override void Send(SendOrPostCallback d, object state)
				{
					if (Thread.CurrentThread.ManagedThreadId == ThreadId) { d(state); return; }
					using (var done = new ManualResetEventSlim())
					{
						Exception error = null;
						Post(s => { try { d(s); } catch (Exception e) { error = e; } finally { done.Set(); } }, state);
						done.Wait();
						if (error != null) throw error;
					}
				}
				public override SynchronizationContext CreateCopy() => this;

				internal void Execute()
				{
					int n;
					lock (queue) n = queue.Count;
					for (int i = 0; i < n; i++)
					{
						KeyValuePair<SendOrPostCallback, object> item;
						lock (queue) item = queue.Dequeue();
						try { item.Key(item.Value); }
						catch (Exception e) { Debug.LogException(e); }
					}
				}
			}

			/// <summary>Makes the calling thread the main thread (installs the main-thread SynchronizationContext).</summary>
			public static void Initialize()
			{
				context.ThreadId = Thread.CurrentThread.ManagedThreadId;
				SynchronizationContext.SetSynchronizationContext(context);
				Time.Begin();
			}

			/// <summary>Runs one frame.</summary>
			public static void Frame()
			{
				if (SynchronizationContext.Current != context) Initialize();
				Time.BeginFrame();
				foreach (var canvas in Object.FindObjectsOfType<Canvas>()) canvas.DriveRootRect();

				foreach (var mb in pendingStart.ToArray())
				{
					if (!mb.isActiveAndEnabled || mb.m_Started) continue;
					pendingStart.Remove(mb);
					mb.m_Started = true;
					var r = Call(mb, "Start");
					if (r is IEnumerator e) mb.StartCoroutine(e);
				}

				// Frame never calls FixedUpdate, which Unity calls on its fixed timestep ahead of
				// Update, so behaviours that rely on FixedUpdate get no physics steps in this
				// stub.
				foreach (var mb in behaviours.ToArray())
					if (mb.isActiveAndEnabled && mb.m_Started) Call(mb, "Update");

				RunInvokes();
				context.Execute();
				StepCoroutines(false);

				foreach (var mb in behaviours.ToArray())
					if (mb.isActiveAndEnabled && mb.m_Started) Call(mb, "LateUpdate");

				Canvas.ForceUpdateCanvases();
				// the frame's mouse and key input, each event after a Layout event as the engine sends them to OnGUI
				foreach (var input in Input.FrameEvents())
				{
					RunOnGUI(EventType.Layout);
					RunOnGUI(input.Key, input.Value);
				}
				RunOnGUI(EventType.Layout);
				RunOnGUI(EventType.Repaint);

				StepCoroutines(true);
				RunDestroys();
				Input.EndFrame();
			}

			// OnGUI of active behaviours, once per event as the engine sends Layout then Repaint each frame
			static void RunOnGUI(EventType type, KeyCode key = KeyCode.None)
			{
				bool mouse = key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6;
				foreach (var mb in behaviours.ToArray())
				{
					if (!mb.isActiveAndEnabled || FindMethod(mb.GetType(), "OnGUI", 0) == null) continue;
					Event.current = new Event
					{
						type = type, rawType = type, mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y),
						button = mouse ? key - KeyCode.Mouse0 : 0, clickCount = mouse ? 1 : 0, keyCode = mouse ? KeyCode.None : key,
					};
					Call(mb, "OnGUI");
				}
				Event.current = null;
			}

			/// <summary>Runs the given number of frames, paced at Application.targetFrameRate (60 when unset).</summary>
			public static void Run(int frames)
			{
				for (int i = 0; i < frames && !quitting; i++) { Frame(); Pace(); }
			}

			/// <summary>Runs frames until the condition holds or the timeout (seconds) passes; returns the condition.</summary>
			public static bool RunUntil(Func<bool> condition, float timeoutSeconds)
			{
				float end = Time.realtimeSinceStartup + timeoutSeconds;
				while (!quitting && !condition() && Time.realtimeSinceStartup < end) { Frame(); Pace(); }
				return condition();
			}

			public static bool IsQuitting => quitting;

			static void Pace()
			{
				int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
				float frameEnd = Time.m_FrameStartRealtime + 1f / rate;
				int ms = (int)((frameEnd - Time.realtimeSinceStartup) * 1000f);
				if (ms > 0) Thread.Sleep(ms);
			}

			internal static bool RequestQuit()
			{
				if (quitting) return true;
				if (!Application.CallWantsToQuit()) return false;
				quitting = true;
				foreach (var mb in behaviours.ToArray())
					if (mb) Call(mb, "OnApplicationQuit");
				Application.CallQuitting();
				return true;
			}

			// ---- lifecycle ----
			internal static void Awake(Behaviour b)
			{
				if (b is MonoBehaviour mb)
				{
					behaviours.Add(mb);
					Call(mb, "Awake");
				}
			}

			internal static void Enable(Behaviour b)
			{
				if (!(b is MonoBehaviour mb)) return;
				Call(mb, "OnEnable");
				if (!mb.m_Started && !pendingStart.Contains(mb)) pendingStart.Add(mb);
			}

			internal static void Disable(Behaviour b)
			{
				if (b is MonoBehaviour mb) Call(mb, "OnDisable");
			}

			internal static void Destroyed(Behaviour b)
			{
				if (!(b is MonoBehaviour mb)) return;
				Call(mb, "OnDestroy");
				behaviours.Remove(mb);
				pendingStart.Remove(mb);
				invokes.RemoveAll(i => i.Target == mb);
			}

			internal static void ScheduleDestroy(Object obj, float delay)
			{
				pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
			}

			static void RunDestroys()
			{
				foreach (var pair in pendingDestroy.ToArray())
				{
					if (pair.Value > Time.time) continue;
					pendingDestroy.Remove(pair);
					if (pair.Key) pair.Key.DestroyNow();
				}
			}

			// ---- Invoke / InvokeRepeating ----
			internal static void AddInvoke(MonoBehaviour target, string method, float time, float repeat)
			{
				invokes.Add(new InvokeEntry { Target = target, Method = method, Time = Time.time + time, Repeat = repeat });
			}
			internal static void CancelInvoke(MonoBehaviour target, string method) => invokes.RemoveAll(i => i.Target == target && (method == null || i.Method == method));
			internal static bool IsInvoking(MonoBehaviour target, string method) => invokes.Exists(i => i.Target == target && (method == null || i.Method == method));

			static void RunInvokes()
			{
				foreach (var entry in invokes.ToArray())
				{
					if (entry.Time > Time.time) continue;
					if (!entry.Target) { invokes.Remove(entry); continue; }
					if (entry.Repeat > 0f) entry.Time += entry.Repeat; else invokes.Remove(entry);
					if (entry.Target.isActiveAndEnabled) InvokeMessage(entry.Target, entry.Method, null);
				}
			}

			// ---- coroutines ----
			internal static void StartCoroutine(Coroutine co)
			{
				coroutines.Add(co);
				Advance(co);
			}

			static void StepCoroutines(bool endOfFrame)
			{
				foreach (var co in coroutines.ToArray())
				{
					if (co.m_Done) { coroutines.Remove(co); continue; }
					if (!Ready(co, endOfFrame)) continue;
					co.m_Wait = null;
					Advance(co);
				}
				coroutines.RemoveAll(c => c.m_Done);
			}

			static bool Ready(Coroutine co, bool endOfFrame)
			{
				var w = co.m_Wait;
				if (w is WaitForEndOfFrame) return endOfFrame;
				if (endOfFrame || Time.frameCount <= co.m_YieldFrame) return false;
				// WaitForFixedUpdate resumes like a null yield, in the next frame's coroutine step
				// after Update; Unity resumes it after FixedUpdate.
				if (w == null || w is WaitForFixedUpdate) return true;
				if (w is WaitForSeconds) return Time.time >= co.m_WaitUntilTime;
				if (w is Coroutine inner) return inner.m_Done;
				if (w is AsyncOperation op) return op.isDone;
				if (w is CustomYieldInstruction cy) return !cy.keepWaiting;
				return true;
			}

			// Runs the coroutine until its next yield that must wait.
			static void Advance(Coroutine co)
			{
				while (!co.m_Done)
				{
					if (co.m_Stack.Count == 0) { co.Stop(); return; }
					var top = co.m_Stack.Peek();
					bool more;
					try { more = top.MoveNext(); }
					catch (Exception e)
					{
						Debug.LogException(e);
						co.Stop();
						return;
					}
					if (co.m_Done) return;
					if (!more) { co.m_Stack.Pop(); continue; }
					var current = top.Current;
					co.m_YieldFrame = Time.frameCount;
					if (current is CustomYieldInstruction cy)
					{
						co.m_Wait = cy;
						return;
					}
					if (current is IEnumerator nested) { co.m_Stack.Push(nested); continue; }
					if (current is WaitForSeconds wfs) co.m_WaitUntilTime = Time.time + wfs.m_Seconds;
					co.m_Wait = current;
					return;
				}
			}

			// ---- messages ----
			internal static object Call(MonoBehaviour mb, string message)
			{
				var m = FindMethod(mb.GetType(), message, 0);
				if (m == null) return null;
				try { return m.Invoke(mb, null); }
				catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); return null; }
			}

			internal static bool InvokeMessage(Object target, string message, object value)
			{
				var m = FindMethod(target.GetType(), message, value != null ? 1 : 0) ?? (value != null ? null : FindMethod(target.GetType(), message, 1));
				if (m == null) return false;
				var ps = m.GetParameters();
				try { m.Invoke(target, ps.Length == 0 ? null : new[] { value }); }
				catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
				return true;
			}

			internal static MethodInfo FindMethod(Type type, string name, int parameterCount)
			{
				var key = (type, name, parameterCount);
				lock (methodCache)
				{
					if (methodCache.TryGetValue(key, out var cached)) return cached;
					MethodInfo found = null;
					for (var t = type; t != null && found == null; t = t.BaseType)
						foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
							if (m.Name == name && m.GetParameters().Length == parameterCount && !m.IsGenericMethodDefinition) { found = m; break; }
					methodCache[key] = found;
					return found;
				}
			}
		}
	}
}
