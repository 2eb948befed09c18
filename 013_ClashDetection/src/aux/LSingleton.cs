/*
 * Lazily creates one shared T per type argument on the first Instance read or CreateInstance call,
 * then returns that same object; OnInstantiated is raised once, just after creation.
 */
using System;

namespace aux
{
    public class LSingleton<T> where T : class, new()
    {
        #region Singleton
        
        public static event Action OnInstantiated;
        private static T _instance;
        /// <summary>
        /// Private, so only the static members are ever used.
        /// </summary>
        private LSingleton()
        {
        }
        
        public static void CreateInstance()
        {
            if (_instance == null)
            {
                _instance = new T();
                OnInstantiated?.Invoke();
            }
        }
        
        public static T Instance 
        {
            get
            {
                CreateInstance();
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
