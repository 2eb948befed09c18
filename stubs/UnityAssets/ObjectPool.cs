// Stand-in for the ObjectPool Unity asset (object pooling with CreatePool/Spawn/Recycle extension methods).
// Recycled instances are deactivated and kept per prefab; Spawn hands them out again before instantiating new ones.
using System.Collections.Generic;
using UnityEngine;

public sealed class ObjectPool : MonoBehaviour
{
	static ObjectPool _instance;
	readonly Dictionary<GameObject, List<GameObject>> pooledObjects = new Dictionary<GameObject, List<GameObject>>();
	readonly Dictionary<GameObject, GameObject> spawnedObjects = new Dictionary<GameObject, GameObject>();

	public static ObjectPool instance
	{
		get
		{
			if (_instance == null)
				_instance = new GameObject("ObjectPool").AddComponent<ObjectPool>();
			return _instance;
		}
	}

	public static void CreatePool(GameObject prefab, int initialPoolSize)
	{
		if (prefab == null || instance.pooledObjects.ContainsKey(prefab))
			return;
		var list = new List<GameObject>();
		instance.pooledObjects.Add(prefab, list);
		for (int i = 0; i < initialPoolSize; i++)
		{
			var obj = Instantiate(prefab, instance.transform);
			obj.SetActive(false);
			list.Add(obj);
		}
	}

	/// <summary>Takes a pooled instance or instantiates one. parentSet tells whether the object already sits under parent.</summary>
	public static GameObject MySpawn(GameObject prefab, Transform parent, out bool parentSet)
	{
		List<GameObject> list;
		if (!instance.pooledObjects.TryGetValue(prefab, out list))
		{
			CreatePool(prefab, 0);
			list = instance.pooledObjects[prefab];
		}
		GameObject obj = null;
		while (obj == null && list.Count > 0)
		{
			obj = list[list.Count - 1];
			list.RemoveAt(list.Count - 1);
		}
		if (obj == null)
		{
			obj = Instantiate(prefab, parent);
			parentSet = true;
		}
		else
			parentSet = obj.transform.parent == parent;
		instance.spawnedObjects[obj] = prefab;
		obj.SetActive(true);
		return obj;
	}

	public static GameObject Spawn(GameObject prefab, Transform parent)
	{
		bool parentSet;
		var obj = MySpawn(prefab, parent, out parentSet);
		if (!parentSet)
			obj.transform.SetParent(parent, false);
		return obj;
	}

	/// <summary>Returns a spawned object to its pool; changeParent moves it under the pool. Objects not spawned from a pool are destroyed.</summary>
	public static void Recycle(GameObject obj, bool changeParent)
	{
		GameObject prefab;
		if (!instance.spawnedObjects.TryGetValue(obj, out prefab))
		{
			Destroy(obj);
			return;
		}
		instance.spawnedObjects.Remove(obj);
		instance.pooledObjects[prefab].Add(obj);
		if (changeParent)
			obj.transform.SetParent(instance.transform, false);
		obj.SetActive(false);
	}

	/// <summary>Recycles every instance spawned from the prefab.</summary>
	public static void RecycleAll(GameObject prefab, bool changeParent)
	{
		var spawned = new List<GameObject>();
		foreach (var pair in instance.spawnedObjects)
			if (pair.Value == prefab)
				spawned.Add(pair.Key);
		foreach (var obj in spawned)
			Recycle(obj, changeParent);
	}

	/// <summary>Moves the idle instances of the prefab that still sit under parent to the pool; the currentInstancesCount instances in use stay.</summary>
	public static void RelocateInstancesToGlobalTransformIfTheyInThePassedParent(Transform parent, GameObject prefab, int currentInstancesCount)
	{
		List<GameObject> list;
		if (!instance.pooledObjects.TryGetValue(prefab, out list))
			return;
		foreach (var obj in list)
			if (obj != null && obj.transform.parent == parent)
				obj.transform.SetParent(instance.transform, false);
	}
}

public static class ObjectPoolExtensions
{
	public static void CreatePool<T>(this T prefab) where T : Component
	{
		ObjectPool.CreatePool(prefab.gameObject, 0);
	}

	public static void CreatePool<T>(this T prefab, int initialCount) where T : Component
	{
		ObjectPool.CreatePool(prefab.gameObject, initialCount);
	}

	public static void CreatePool(this GameObject prefab)
	{
		ObjectPool.CreatePool(prefab, 0);
	}

	public static void CreatePool(this GameObject prefab, int initialCount)
	{
		ObjectPool.CreatePool(prefab, initialCount);
	}

	public static T Spawn<T>(this T prefab) where T : Component
	{
		return ObjectPool.Spawn(prefab.gameObject, null).GetComponent<T>();
	}

	public static T Spawn<T>(this T prefab, Transform parent) where T : Component
	{
		return ObjectPool.Spawn(prefab.gameObject, parent).GetComponent<T>();
	}

	public static GameObject Spawn(this GameObject prefab)
	{
		return ObjectPool.Spawn(prefab, null);
	}

	public static GameObject Spawn(this GameObject prefab, Transform parent)
	{
		return ObjectPool.Spawn(prefab, parent);
	}

	public static void Recycle<T>(this T obj, bool clear = false) where T : Component
	{
		ObjectPool.Recycle(obj.gameObject, clear);
	}

	public static void Recycle(this GameObject obj, bool clear = false)
	{
		ObjectPool.Recycle(obj, clear);
	}

	public static void RecycleAll<T>(this T prefab, bool clear = false) where T : Component
	{
		ObjectPool.RecycleAll(prefab.gameObject, clear);
	}
}
