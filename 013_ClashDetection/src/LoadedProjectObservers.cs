/*
 * Four small observers of the loaded project. Two cache a costly project query per revision number
 * and drop the cache when the main project or the viewer scene changes. The other two are evented
 * booleans refreshed from SceneLoader events or project changes. Each observer needs Awake called
 * to subscribe.
 */
using aux;
using ralveto;

public class IsEnableImport3d {
    int lastRevNumber;
    bool lastValue;

    public IsEnableImport3d() {
        ClearCache();
    }

    public void Awake() {
        LoadedProject.OnBeforeMainChangeEvent += ClearCache;
        Project.OnViewerSceneChanged += ClearCache;
    }

    void ClearCache() {
        // int.MinValue serves as a revision never seen, so the next GetValue recomputes.
        lastRevNumber = int.MinValue;
        lastValue = false;
    }

    public bool GetValue() {
        var prj = LoadedProject.Instance;
        // IsEnableCreate3d is checked on every call; only IsEnableImport3d is cached and
        // recomputed when the current revision number differs from the cached one.
        if(prj == null || !prj.IsEnableCreate3d())
            return false;

        var revNum = prj.currentProjectRev.number;
        if(lastRevNumber != revNum) {
            lastValue = prj.IsEnableImport3d();
            lastRevNumber = revNum;
        }

        return lastValue;
    }
}

public class IsExistCads {
    int lastRevNumber;
    bool lastValue;

    public IsExistCads() {
        ClearCache();
    }

    public void Awake() {
        LoadedProject.OnBeforeMainChangeEvent += ClearCache;
        Project.OnViewerSceneChanged += ClearCache;
    }

    void ClearCache() {
        lastRevNumber = int.MinValue;
        lastValue = false;
    }

    public bool GetValue() {
        var prj = LoadedProject.Instance;
        if(prj == null)
            return false;

        var revNum = prj.currentProjectRev.number;
        // Same per-revision caching as IsEnableImport3d, here for IsExistScene.
        if(lastRevNumber != revNum) {
            lastValue = prj.IsExistScene();
            lastRevNumber = revNum;
        }

        return lastValue;
    }
}

public class IsLoaded3dSceneObserver : EventedPropertyGet<bool> {

    public IsLoaded3dSceneObserver() : base(false) { }

    public void Awake() {
        SceneLoader.Instance.SceneLoaded += Refresh;
        SceneLoader.Instance.SceneClosed += Refresh;

        Refresh();
    }

    void Refresh() {
        // True while a SceneBuilder instance exists, rechecked after each scene load or close.
        Value = SceneBuilder.Instance != null;
    }

}

public class IsLoadedCloudProjectObserver : EventedPropertyGet<bool> {

    public IsLoadedCloudProjectObserver() : base(false) { }

    public void Awake() {
        Singleton<Markers2>.Instance.OnLoadedProjectChanged += (Project obj) => Refresh();

        Refresh();
    }

    void Refresh() {
        Value = LoadedProject.Instance != null && !LoadedProject.Instance.IsLocal;
    }

}
