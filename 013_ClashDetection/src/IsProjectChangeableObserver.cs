/*
 * Holds true when the loaded project allows change operations, the negation of
 * AllChangeOperationsDisabled, refreshed in Awake and on project change.
 */
using application.logic;
using aux;

public class IsProjectChangeableObserver : EventedProperty<bool> {

    public IsProjectChangeableObserver() : base(false) { }

    public void Awake() {
        Singleton<Markers2>.Instance.OnLoadedProjectChanged += (ralveto.Project obj) => Refresh();

        Refresh();
    }

    void Refresh() {
        Value = !LoadedProject.AllChangeOperationsDisabled();
    }

}
