// New in the build: written from its callers (DynamicUI.cs, SheetMeasurement.cs and the Instance reads).
using System;
using UnityEngine;

namespace aux
{
    /// <summary>
    /// The one scene object of type T. Instance finds it in the scene (inactive objects included);
    /// when the scene has none it is loaded as a dynamic window through DynamicUI.Load. A destroyed
    /// instance is looked up again on the next read.
    /// </summary>
    public static class Singleton<T> where T : MonoBehaviour
    {
        #region Singleton

        /// <summary>
        /// Raised once each time Instance finds or creates the object.
        /// </summary>
        public static event Action OnInstantiated;
        private static T _instance;
        private static bool _loading;

        public static T Instance
        {
            get
            {
                // while its window loads, the window's own Awake finds it in the scene
                if (_instance == null && _loading)
                    return UnityEngine.Object.FindObjectOfType<T>(true);
                if (_instance == null && !_loading)
                {
                    _instance = UnityEngine.Object.FindObjectOfType<T>(true);
                    // DynamicUI itself is the loader, so it is only ever found in the scene; the
                    // flag stops a load that asks for its own window again.
                    if (_instance == null && typeof(T) != typeof(DynamicUI))
                    {
                        _loading = true;
                        try
                        {
                            _instance = DynamicUI.Load<T>();
                        }
                        finally
                        {
                            _loading = false;
                        }
                    }
                    if (_instance != null)
                        OnInstantiated?.Invoke();
                }
                return _instance;
            }
        }

        public static bool IsInstantiated()
        {
            return _instance != null;
        }
        #endregion
    }
}
