/*
 * Keeps a boolean that is true when a project is loaded and has a scene, re-read in Awake, on
 * project change and on viewer-scene change.
 */
using aux;
using ralveto;

    public class IsLoadedProjectHas3dSceneObserver : EventedPropertyGet<bool> {

    public IsLoadedProjectHas3dSceneObserver() : base(false) { }

    public void Awake() {
        Singleton<Markers2>.Instance.OnLoadedProjectChanged += (Project obj) => Refresh();
        Project.OnViewerSceneChanged += Refresh;

        Refresh();
    }

    void Refresh() {
        Value = LoadedProject.HasScene();
    }

}
