// Stand-in for the Unity engine (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
// GameObjects hold a real component list and take part in the stand-in player loop (StandIn.Player).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public enum HideFlags
	{
		None = 0,
		HideInHierarchy = 1,
		HideInInspector = 2,
		DontSaveInEditor = 4,
		NotEditable = 8,
		DontSaveInBuild = 16,
		DontUnloadUnusedAsset = 32,
		DontSave = 52,
		HideAndDontSave = 61,
	}

	public enum SendMessageOptions
	{
		RequireReceiver = 0,
		DontRequireReceiver = 1,
	}

	public enum PrimitiveType
	{
		Sphere = 0,
		Capsule = 1,
		Cylinder = 2,
		Cube = 3,
		Plane = 4,
		Quad = 5,
	}

	public enum Space
	{
		World = 0,
		Self = 1,
	}

	public class Object
	{
		static int nextInstanceId;
		int instanceId = System.Threading.Interlocked.Decrement(ref nextInstanceId);
		string m_Name = "";
		internal bool m_Destroyed;

		public string name
		{
			get => GetName();
			set => SetName(value);
		}
		internal virtual string GetName() => m_Name;
		internal virtual void SetName(string value) { m_Name = value; }

		public HideFlags hideFlags { get; set; }

		public int GetInstanceID() => instanceId;

		public override int GetHashCode() => instanceId;
		public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
		public override string ToString() => name + " (" + GetType().FullName + ")";

		static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;

		public static implicit operator bool(Object exists) => IsAlive(exists);
		public static bool operator ==(Object x, Object y)
		{
			bool xNull = !IsAlive(x), yNull = !IsAlive(y);
			if (xNull && yNull) return true;
			if (xNull || yNull) return false;
			return ReferenceEquals(x, y);
		}
		public static bool operator !=(Object x, Object y) => !(x == y);

		// ---- destruction ----
		public static void Destroy(Object obj) => Destroy(obj, 0f);
		public static void Destroy(Object obj, float t)
		{
			if (!IsAlive(obj)) return;
			StandIn.Player.ScheduleDestroy(obj, t);
		}
		public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
		{
			if (!IsAlive(obj)) return;
			// allowDestroyingAssets is ignored and nothing is treated as an asset, whereas Unity
			// refuses to destroy an asset unless it is true.
			obj.DestroyNow();
		}

		internal virtual void DestroyNow() { m_Destroyed = true; }

		// ---- finding ----
		public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
		public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
		public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
		public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
		{
			var list = new List<T>();
			foreach (var o in FindAll(typeof(T), includeInactive)) list.Add((T)o);
			return list.ToArray();
		}
		public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
		public static Object FindObjectOfType(Type type, bool includeInactive)
		{
			foreach (var o in FindAll(type, includeInactive)) return o;
			return null;
		}
		public static Object[] FindObjectsOfType(Type type) => FindAll(type, false).ToArray();

		static List<Object> FindAll(Type type, bool includeInactive)
		{
			var result = new List<Object>();
			foreach (var go in GameObject.s_All.ToArray())
			{
				if (!IsAlive(go) || (!includeInactive && !go.activeInHierarchy)) continue;
				if (type.IsInstanceOfType(go)) result.Add(go);
				foreach (var c in go.m_Components)
					if (IsAlive(c) && type.IsInstanceOfType(c)) result.Add(c);
			}
			foreach (var so in ScriptableObject.s_All)
				if (IsAlive(so) && type.IsInstanceOfType(so)) result.Add(so);
			return result;
		}

		// ---- instantiation ----
		public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
		public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, Tuple.Create(position, rotation));
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, Tuple.Create(position, rotation));
		public static Object Instantiate(Object original) => Clone(original, null, false, null);
		public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);
		public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null);
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, Tuple.Create(position, rotation));

		static Object Clone(Object original, Transform parent, bool worldPositionStays, Tuple<Vector3, Quaternion> placement)
		{
			if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
			if (sourceGo == null)
			{
				// A plain Object is copied field by field, so its reference-typed fields are
				// shared with the original; Unity builds the copy through serialization.
				var copy = (Object)original.MemberwiseClone();
				copy.instanceId = System.Threading.Interlocked.Decrement(ref nextInstanceId);
				copy.m_Name = original.name + "(Clone)";
				copy.OnCloned();
				return copy;
			}
			var map = new Dictionary<Object, Object>();
			var cloneGo = CloneHierarchy(sourceGo, map);
			cloneGo.name = sourceGo.name + "(Clone)";
			foreach (var pair in map)
				if (pair.Value is Component comp && !(comp is Transform))
					RemapFields(comp, map);
			Resources.CompleteBlanks(sourceGo, map);
			var t = cloneGo.transform;
			if (placement != null)
			{
				t.SetParentInternal(parent, false);
				t.position = placement.Item1;
				t.rotation = placement.Item2;
			}
			else
			{
				t.SetParentInternal(parent, worldPositionStays);
			}
			cloneGo.ActivateTree();
			return original is GameObject ? cloneGo : map[original];
		}

		static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
		{
			var go = new GameObject(source.name, source.transform is RectTransform);
			go.m_ActiveSelf = source.m_ActiveSelf;
			go.layer = source.layer;
			go.tag = source.tag;
			map[source] = go;
			source.transform.CopyLocalTo(go.transform);
			map[source.transform] = go.transform;
			foreach (var c in source.m_Components)
			{
				if (c is Transform || !IsAlive(c)) continue;
				var copy = (Component)c.MemberwiseClone();
				ResetUnserialized(copy);
				copy.instanceId = System.Threading.Interlocked.Decrement(ref nextInstanceId);
				copy.m_GameObject = go;
				copy.OnCloned();
				go.m_Components.Add(copy);
				map[c] = copy;
			}
			foreach (var child in source.transform.m_Children.ToArray())
			{
				var childClone = CloneHierarchy(child.gameObject, map);
				childClone.transform.SetParentInternal(go.transform, false);
			}
			return go;
		}

		// comp: a component, or a serializable class it holds (the clone gets its own copy, as the serializer gives it)
		static void RemapFields(object comp, Dictionary<Object, Object> map, int depth = 0)
		{
			for (var type = comp.GetType(); type != null && type != typeof(Component); type = type.BaseType)
			{
				if (type.Assembly == typeof(Object).Assembly && (type == typeof(MonoBehaviour) || type == typeof(Behaviour))) continue;
				foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					var value = f.GetValue(comp);
					if (value != null && !(value is Object) && f.FieldType.IsClass && f.FieldType.IsSerializable && f.FieldType.Assembly != typeof(object).Assembly
						&& !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && depth < 10)
					{
						var copy = s_MemberwiseClone.Invoke(value, null);
						RemapFields(copy, map, depth + 1);
						f.SetValue(comp, copy);
					}
					else if (value is Object o)
					{
						if (map.TryGetValue(o, out var mapped)) f.SetValue(comp, mapped);
					}
					else if (value is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
					{
						var copy = (Array)arr.Clone();
						for (int i = 0; i < copy.Length; i++)
							if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var m)) copy.SetValue(m, i);
						f.SetValue(comp, copy);
					}
					else if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>)
						&& typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
					{
						var copy = (IList)Activator.CreateInstance(value.GetType());
						foreach (var e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out var m) ? m : e);
						f.SetValue(comp, copy);
					}
				}
			}
		}

		// The engine deserialises a copy into a new object: a field that it does not serialize (private and not marked, an event,
		// a readonly one) keeps what the script's constructor gives it, not the original's value.
		static void ResetUnserialized(Component copy)
		{
			var type = copy.GetType();
			if (type.Assembly == typeof(Object).Assembly) return;
			var fresh = Activator.CreateInstance(type, true);
			for (; type != null && type.Assembly != typeof(Object).Assembly; type = type.BaseType)
				foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (f.IsNotSerialized || f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true)) || typeof(Delegate).IsAssignableFrom(f.FieldType))
						f.SetValue(copy, f.GetValue(fresh));
		}

		static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

		internal virtual void OnCloned() { m_Destroyed = false; }
	}

	public sealed class GameObject : Object
	{
		internal static readonly List<GameObject> s_All = new List<GameObject>();

		internal readonly List<Component> m_Components = new List<Component>();
		internal bool m_ActiveSelf = true;
		Transform m_Transform;

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, false) { ActivateTree(); }
		public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0)
		{
			foreach (var type in components)
				if (!typeof(Transform).IsAssignableFrom(type)) AddComponentInternal(type, false);
			ActivateTree();
		}

		internal GameObject(string name, bool rectTransform)
		{
			this.name = name;
			m_Transform = rectTransform ? new RectTransform() : new Transform();
			m_Transform.m_GameObject = this;
			m_Components.Add(m_Transform);
			s_All.Add(this);
		}

		public Transform transform => m_Transform;
		public GameObject gameObject => this;
		/// <summary>
		/// layer takes any int here and tag any string; Unity rejects a layer outside 0 to 31 and
		/// throws for a tag not defined in its tag manager.
		/// </summary>
		public int layer { get; set; }
		public string tag { get; set; } = "Untagged";
		public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();

		public bool CompareTag(string tag) => this.tag == tag;

		public bool activeSelf => m_ActiveSelf;
		public bool activeInHierarchy
		{
			get
			{
				for (var t = m_Transform; t != null; t = t.m_Parent)
					if (!t.m_GameObject.m_ActiveSelf) return false;
				return !m_Destroyed;
			}
		}

		public void SetActive(bool value)
		{
			if (m_ActiveSelf == value) return;
			bool was = activeInHierarchy;
			m_ActiveSelf = value;
			ApplyActivationChange(was);
		}

		internal void ApplyActivationChange(bool wasActive)
		{
			bool now = activeInHierarchy;
			if (now == wasActive) return;
			if (now) ActivateTree();
			else DeactivateTree();
		}

		// Awake / OnEnable for behaviours that just became active in the hierarchy.
		internal void ActivateTree()
		{
			if (!activeInHierarchy) return;
			foreach (var c in m_Components.ToArray())
				if (c is Behaviour b) b.OnBecameActive();
			foreach (var child in m_Transform.m_Children.ToArray())
				if (child.m_GameObject.m_ActiveSelf) child.m_GameObject.ActivateTree();
		}

		internal void DeactivateTree()
		{
			foreach (var child in m_Transform.m_Children.ToArray())
				if (child.m_GameObject.m_ActiveSelf) child.m_GameObject.DeactivateTree();
			foreach (var c in m_Components.ToArray())
				if (c is Behaviour b) b.OnBecameInactive();
		}

		// ---- components ----
		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type componentType) => AddComponentInternal(componentType, true);

		internal Component AddComponentInternal(Type componentType, bool activate)
		{
			if (typeof(Transform).IsAssignableFrom(componentType))
			{
				if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform))
				{
					var rt = new RectTransform();
					rt.m_GameObject = this;
					m_Transform.MoveInto(rt);
					m_Components[m_Components.IndexOf(m_Transform)] = rt;
					m_Transform = rt;
					return rt;
				}
				return null;
			}
			foreach (var attr in componentType.GetCustomAttributes(typeof(RequireComponent), true))
			{
				var req = (RequireComponent)attr;
				foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
					if (t != null && !t.IsAbstract && GetComponent(t) == null) AddComponentInternal(t, activate);
			}
			if (typeof(MonoBehaviour).IsAssignableFrom(componentType) && componentType.GetCustomAttributes(typeof(DisallowMultipleComponent), true).Length > 0 && GetComponent(componentType) != null)
				return null;
			var comp = (Component)Activator.CreateInstance(componentType, true);
			if (comp is MonoBehaviour) SerializedDefaults.Fill(comp, 0);
			comp.m_GameObject = this;
			m_Components.Add(comp);
			if (activate && comp is Behaviour b && activeInHierarchy) b.OnBecameActive();
			return comp;
		}

		internal void RemoveComponent(Component c) { m_Components.Remove(c); }

		public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
		public Component GetComponent(Type type)
		{
			foreach (var c in m_Components)
				if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
			return null;
		}
		public Component GetComponent(string type)
		{
			foreach (var c in m_Components)
				if (!c.m_Destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
			return null;
		}
		public bool TryGetComponent<T>(out T component)
		{
			component = GetComponent<T>();
			return component != null;
		}
		public T[] GetComponents<T>()
		{
			var list = new List<T>();
			GetComponents(list);
			return list.ToArray();
		}
		public void GetComponents<T>(List<T> results)
		{
			results.Clear();
			foreach (var c in m_Components)
				if (!c.m_Destroyed && c is T t) results.Add(t);
		}
		public Component[] GetComponents(Type type)
		{
			var list = new List<Component>();
			foreach (var c in m_Components)
				if (!c.m_Destroyed && type.IsInstanceOfType(c)) list.Add(c);
			return list.ToArray();
		}

		public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
		public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
		public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
		public Component GetComponentInChildren(Type type, bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy) return null;
			var c = GetComponent(type);
			if (c != null) return c;
			foreach (var child in m_Transform.m_Children)
			{
				var r = child.m_GameObject.GetComponentInChildren(type, includeInactive);
				if (r != null) return r;
			}
			return null;
		}

		public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			var list = new List<T>();
			GetComponentsInChildren(includeInactive, list);
			return list.ToArray();
		}
		public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
		{
			results.Clear();
			CollectInChildren(includeInactive, results);
		}
		void CollectInChildren<T>(bool includeInactive, List<T> results)
		{
			if (!includeInactive && !activeInHierarchy) return;
			foreach (var c in m_Components)
				if (!c.m_Destroyed && c is T t) results.Add(t);
			foreach (var child in m_Transform.m_Children)
				child.m_GameObject.CollectInChildren(includeInactive, results);
		}
		public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
		{
			var list = new List<Component>();
			CollectInChildren(includeInactive, list);
			return list.FindAll(type.IsInstanceOfType).ToArray();
		}

		public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
		public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
		public Component GetComponentInParent(Type type, bool includeInactive = false)
		{
			for (var t = m_Transform; t != null; t = t.m_Parent)
			{
				if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
				var c = t.m_GameObject.GetComponent(type);
				if (c != null) return c;
			}
			return null;
		}
		public T[] GetComponentsInParent<T>(bool includeInactive = false)
		{
			var list = new List<T>();
			for (var t = m_Transform; t != null; t = t.m_Parent)
			{
				if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
				foreach (var c in t.m_GameObject.m_Components)
					if (!c.m_Destroyed && c is T x) list.Add(x);
			}
			return list.ToArray();
		}

		// ---- messages ----
		public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
		public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
		public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			bool received = false;
			foreach (var c in m_Components.ToArray())
				if (c is MonoBehaviour mb && StandIn.Player.InvokeMessage(mb, methodName, value)) received = true;
			if (!received && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}
		public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			// options is ignored and every level is sent with DontRequireReceiver, so no error is
			// logged when nothing receives; Unity logs one under RequireReceiver.
			SendMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
			foreach (var child in m_Transform.m_Children.ToArray())
				child.m_GameObject.BroadcastMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
		}

		// ---- statics ----
		public static GameObject Find(string name)
		{
			if (name.Contains("/"))
			{
				var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
				foreach (var go in s_All)
					if (go.activeInHierarchy && go.m_Transform.m_Parent == null && go.name == parts[0])
					{
						var t = go.m_Transform.Find(parts[1]);
						if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
					}
				return null;
			}
			foreach (var go in s_All)
				if (go.activeInHierarchy && go.name == name) return go;
			return null;
		}
		public static GameObject FindGameObjectWithTag(string tag)
		{
			foreach (var go in s_All)
				if (go.activeInHierarchy && go.tag == tag) return go;
			return null;
		}

		public static GameObject CreatePrimitive(PrimitiveType type)
		{
			var go = new GameObject(type.ToString());
			// The mesh is a new empty Mesh carrying only a name, unlike Unity, which gives the
			// built-in primitive's vertices and triangles.
			go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
			go.AddComponent<MeshRenderer>();
			switch (type)
			{
				case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
				case PrimitiveType.Quad:
				case PrimitiveType.Plane: go.AddComponent<MeshCollider>(); break;
				// Capsule and Cylinder get a BoxCollider here; Unity gives both a CapsuleCollider.
				default: go.AddComponent<BoxCollider>(); break;
			}
			return go;
		}

		internal override void DestroyNow()
		{
			if (m_Destroyed) return;
			if (activeInHierarchy) DeactivateTree();
			foreach (var child in m_Transform.m_Children.ToArray())
				child.m_GameObject.DestroyNow();
			foreach (var c in m_Components.ToArray())
				if (!c.m_Destroyed) c.DestroyComponent();
			m_Transform.SetParentInternal(null, false);
			m_Destroyed = true;
			s_All.Remove(this);
		}
	}

	public class Component : Object
	{
		internal GameObject m_GameObject;

		public GameObject gameObject => m_GameObject;
		public Transform transform => m_GameObject?.transform;
		public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
		internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();
		internal override void SetName(string value) { if (m_GameObject != null) m_GameObject.name = value; else base.SetName(value); }

		public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

		public T GetComponent<T>() => m_GameObject.GetComponent<T>();
		public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
		public Component GetComponent(string type) => m_GameObject.GetComponent(type);
		public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
		public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
		public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
		public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
		public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
		public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
		public Component GetComponentInChildren(Type t) => m_GameObject.GetComponentInChildren(t);
		public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
		public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
		public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(results);
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
		public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => m_GameObject.GetComponentsInChildren(t, includeInactive);
		public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
		public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
		public Component GetComponentInParent(Type t) => m_GameObject.GetComponentInParent(t);
		public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);

		public void SendMessage(string methodName) => m_GameObject.SendMessage(methodName);
		public void SendMessage(string methodName, object value) => m_GameObject.SendMessage(methodName, value);
		public void SendMessage(string methodName, SendMessageOptions options) => m_GameObject.SendMessage(methodName, options);
		public void SendMessage(string methodName, object value, SendMessageOptions options) => m_GameObject.SendMessage(methodName, value, options);
		public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => m_GameObject.BroadcastMessage(methodName, parameter, options);

		internal override void DestroyNow()
		{
			if (m_Destroyed) return;
			if (this is Transform) { m_GameObject?.DestroyNow(); return; }
			DestroyComponent();
		}

		internal virtual void DestroyComponent()
		{
			m_Destroyed = true;
			m_GameObject?.RemoveComponent(this);
		}
	}

	public class Behaviour : Component
	{
		bool m_Enabled = true;
		internal bool m_Awoken;
		internal bool m_OnEnableCalled;

		public bool enabled
		{
			get => m_Enabled;
			set
			{
				if (m_Enabled == value) return;
				m_Enabled = value;
				if (m_GameObject == null || !m_GameObject.activeInHierarchy || !m_Awoken) return;
				if (value) CallEnable(); else CallDisable();
			}
		}

		public bool isActiveAndEnabled => m_Enabled && m_Awoken && m_GameObject != null && m_GameObject.activeInHierarchy && !m_Destroyed;

		internal void OnBecameActive()
		{
			if (m_Destroyed) return;
			if (!m_Awoken)
			{
				m_Awoken = true;
				StandIn.Player.Awake(this);
				if (m_Destroyed || !m_GameObject.activeInHierarchy) return;
			}
			if (m_Enabled) CallEnable();
		}

		internal void OnBecameInactive()
		{
			if (m_Awoken && m_Enabled) CallDisable();
			OnDeactivated();
		}

		internal virtual void OnDeactivated() { }

		void CallEnable()
		{
			if (m_OnEnableCalled) return;
			m_OnEnableCalled = true;
			StandIn.Player.Enable(this);
		}

		void CallDisable()
		{
			if (!m_OnEnableCalled) return;
			m_OnEnableCalled = false;
			StandIn.Player.Disable(this);
		}

		internal override void DestroyComponent()
		{
			if (m_OnEnableCalled) CallDisable();
			OnDeactivated();
			bool awoken = m_Awoken;
			base.DestroyComponent();
			if (awoken) StandIn.Player.Destroyed(this);
		}

		internal override void OnCloned()
		{
			base.OnCloned();
			m_Awoken = false;
			m_OnEnableCalled = false;
		}
	}

	public class MonoBehaviour : Behaviour
	{
		internal List<Coroutine> m_Coroutines = new List<Coroutine>();
		internal bool m_Started;

		public static void print(object message) => Debug.Log(message);

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (routine == null) throw new NullReferenceException("routine is null");
			if (m_GameObject == null || !m_GameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
				return null;
			}
			var co = new Coroutine(this, routine);
			m_Coroutines.Add(co);
			StandIn.Player.StartCoroutine(co);
			return co;
		}
		public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
		public Coroutine StartCoroutine(string methodName, object value)
		{
			var m = StandIn.Player.FindMethod(GetType(), methodName, value != null ? 1 : 0);
			if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
			var routine = (IEnumerator)m.Invoke(this, value != null ? new[] { value } : null);
			var co = StartCoroutine(routine);
			if (co != null) co.m_MethodName = methodName;
			return co;
		}

		public void StopCoroutine(IEnumerator routine)
		{
			foreach (var co in m_Coroutines.ToArray())
				if (co.m_Routine == routine) co.Stop();
		}
		public void StopCoroutine(Coroutine routine)
		{
			if (routine != null) routine.Stop();
		}
		public void StopCoroutine(string methodName)
		{
			foreach (var co in m_Coroutines.ToArray())
				if (co.m_MethodName == methodName) co.Stop();
		}
		public void StopAllCoroutines()
		{
			foreach (var co in m_Coroutines.ToArray()) co.Stop();
		}

		public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, 0f);
		public void InvokeRepeating(string methodName, float time, float repeatRate)
		{
			StandIn.Player.AddInvoke(this, methodName, time, repeatRate);
		}
		public void CancelInvoke() => StandIn.Player.CancelInvoke(this, null);
		public void CancelInvoke(string methodName) => StandIn.Player.CancelInvoke(this, methodName);
		public bool IsInvoking(string methodName) => StandIn.Player.IsInvoking(this, methodName);
		public bool IsInvoking() => StandIn.Player.IsInvoking(this, null);

		internal override void OnDeactivated()
		{
			StopAllCoroutines();
		}

		internal override void OnCloned()
		{
			base.OnCloned();
			m_Coroutines = new List<Coroutine>();
			m_Started = false;
		}
	}

	public class ScriptableObject : Object
	{
		internal static readonly List<ScriptableObject> s_All = new List<ScriptableObject>();

		public ScriptableObject() { s_All.Add(this); }

		public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
		public static ScriptableObject CreateInstance(Type type)
		{
			var so = (ScriptableObject)Activator.CreateInstance(type, true);
			StandIn.Player.InvokeMessage(so, "Awake", null);
			StandIn.Player.InvokeMessage(so, "OnEnable", null);
			return so;
		}
		public static ScriptableObject CreateInstance(string className)
		{
			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
			{
				var t = asm.GetType(className, false);
				if (t != null && typeof(ScriptableObject).IsAssignableFrom(t)) return CreateInstance(t);
			}
			return null;
		}

		internal override void DestroyNow()
		{
			if (m_Destroyed) return;
			StandIn.Player.InvokeMessage(this, "OnDisable", null);
			StandIn.Player.InvokeMessage(this, "OnDestroy", null);
			base.DestroyNow();
			s_All.Remove(this);
		}

		internal override void OnCloned()
		{
			base.OnCloned();
			s_All.Add(this);
		}
	}

	// A script's serialized fields as the engine's serializer leaves them on a new component: never null where the
	// serializer can hold no null (strings empty, arrays and lists empty, [Serializable] classes made, their own fields
	// likewise); object references stay unset.
	static class SerializedDefaults
	{
		internal static void Fill(object target, int depth)
		{
			if (depth > 7) return;
			for (var type = target.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(object); type = type.BaseType)
			{
				foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (field.IsInitOnly || field.IsNotSerialized || (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true))) continue;
					if (field.GetValue(target) != null) continue;
					var value = Default(field.FieldType, depth);
					if (value != null) field.SetValue(target, value);
				}
			}
		}

		static object Default(Type type, int depth)
		{
			if (type == typeof(string)) return string.Empty;
			if (type.IsArray && type.GetArrayRank() == 1) return Array.CreateInstance(type.GetElementType(), 0);
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
			if (type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && type.IsSerializable && type.Assembly != typeof(object).Assembly
				&& !(type.Namespace ?? "").StartsWith("System", StringComparison.Ordinal) && !typeof(Object).IsAssignableFrom(type)
				&& !typeof(Delegate).IsAssignableFrom(type) && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
			{
				var value = Activator.CreateInstance(type, true);
				Fill(value, depth + 1);
				return value;
			}
			return null;
		}
	}
}
