using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using aux;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Класс для хранения информации о Динамических окнах
/// </summary>
[Serializable]
public class DynamicUIData {
    /// <summary>
    /// Плейсхолдер в котором будет вставлено окно
    /// </summary>
    [SerializeField] public GameObject placeholder;
    /// <summary>
    /// Типо класса динамического окна для загрузки
    /// </summary>
    [SerializeField] public string typeString;

    /// <summary>
    /// Односторонний путь с самого первого родителя плейсхолдера
    /// </summary>
    [SerializeField] public string lastPlaceHolderPath;
}

/// <summary>
/// Основной класс менеджер для работы с динамическими окнами
/// </summary>
[ExecuteInEditMode]
public class DynamicUI : MonoBehaviour {
    /// <summary>
    /// Список информаций о динамических окнах
    /// </summary>
    [Space]
    [SerializeField] List<DynamicUIData> dynamicWindows;

    /// <summary>
    /// Loads windows from Resources/DynamicUI on demand and swaps each one in for its scene
    /// placeholder.
    /// </summary>
    [SerializeField] List<PrepareDynamicUI> preparedDynamicWindows;

    [Header("editor tools")]
    [SerializeField] MonoBehaviour toConvertField;

    [SerializeField] bool writeMarkedUI; 

    [SerializeField] bool runConverionOnMarkedUI;

    [SerializeField] bool instantiateAllDynamicUI;

    [Space]
    [SerializeField] bool markPreparedForDynmicInScene;
    
    [SerializeField] bool checkIntegrity;

    [SerializeField] int removeAtIndex = -1;

    [Header("remove at index")]
    [SerializeField] bool removeAt;

    [Header("convert all prepared")]
    [SerializeField] bool runConverionOnPreparedUI;

    /// <summary>
    /// Стартовый метод для получения динмаческого окна из Resources, T должен быть плейсхолдером на сцене иначе будет Exception в logcat
    /// </summary>
    public static T Load<T>() where T : MonoBehaviour {
        // T's type name (including its namespace) must equal a typeString entry, and the prefab
        // must be at Resources/DynamicUI/<that name>.
        return Singleton<DynamicUI>.Instance.InnerLoad<T>();
    }

    private HashSet<string> instantiatedWindows = new HashSet<string>();

    private void Awake() {
        CheckIntegrity();
    }

    void CheckIntegrity() {
    }

    T InnerLoad<T>() where T : MonoBehaviour {
        string windowTypeString = typeof(T).ToString();

        // A second load of the same type logs an error and returns the existing singleton.
        if (instantiatedWindows.Contains(windowTypeString)) {
            Debug.LogError("already instantiated: " + windowTypeString);
            return Singleton<T>.Instance;
        }

        /// найдем динамикуай в списке динамических окон
        DynamicUIData targetData = dynamicWindows.Find(d => d.typeString == windowTypeString);
        if (targetData != null) {
            // Failures are logged and null is returned, so the caller must handle null.
            try {
                return InstantiateDynamicUI<T>(targetData);
            }catch(Exception e) {
                Debug.LogError(e);
            }
        }

        return null;
    }

    T InstantiateDynamicUI<T>(DynamicUIData targetData) where T : MonoBehaviour {
        string windowTypeString = targetData.typeString;
        Debug.Log(string.Format("instantiate {0} on frame: {1}", windowTypeString, Time.frameCount));
        
        Stopwatch _watcher = new Stopwatch();
        _watcher.Start();

        T originalUIElementToInstantiate = Resources.Load<T>("DynamicUI/" + windowTypeString);
        GameObject placeholder = targetData.placeholder;

        // сначала загрузим запомним индекс слота где будет выведено динамическое окно
        int placeholderSiblingsIndeex = placeholder.transform.GetSiblingIndex();

        // а теперь создадим динамичекий объект в коносоле
        T newUIElement = Instantiate(originalUIElementToInstantiate, placeholder.transform.parent, false);
        // Takes the placeholder's name, so path-based lookups still resolve.
        newUIElement.name = placeholder.name;

        // Destroy is deferred until the end of the frame, so the placeholder stays in the
        // hierarchy until then.
        Destroy(placeholder);
        // попытаемся вставить его в нужное место
        newUIElement.transform.SetSiblingIndex(placeholderSiblingsIndeex);
        
        if (VRManager.VRForced) {
            Singleton<VR_UI5Transform>.Instance.ChangeChildRaycastersToVR(newUIElement.gameObject);
        }

        // Recorded only after a successful instantiation; if anything throws first, a later call
        // will try again.
        instantiatedWindows.Add(windowTypeString);

        double ig = 0;
        var time = Time.frameCount > 0;
        // The parent iGUI rect is refreshed only after the first frame.
        if (time) {
            var ps = newUIElement.transform.parent.GetComponent<iGUI.iGUIElement>();
            if (ps != null) {
                Stopwatch _watcher3 = new Stopwatch();
                _watcher3.Start();
                ps.refreshRect();
                _watcher3.Stop();

                ig += _watcher3.Elapsed.TotalSeconds;
            }
        }

        _watcher.Stop();

        return newUIElement;
    }

    public void ConvertToDynamicUI(MonoBehaviour toConvert) {
    }

    private void Update() {
    }


    private void RemoveDynamicAtIndex(int removeAtIndex) {
    }
    
    private void InnerConvertToDynamicUI(MonoBehaviour toConvert) {
    }
}
