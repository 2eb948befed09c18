/*
 * Boolean property telling whether the loaded project allows one marker operation. It stays false
 * until Awake subscribes to project and permission changes and takes the first reading.
 */
using aux;
using vim;

public class ProjectRightsObserver : EventedPropertyGet<bool>
{
    vim.Marker.OP operation;
    public ProjectRightsObserver(vim.Marker.OP operation) : base(false, null)
    {
        this.operation = operation;
    }

    public void Awake()
    {
        Singleton<Markers2>.Instance.OnLoadedProjectChanged += (obj) => Refresh();
        Singleton<Markers2>.Instance.OnPermissionsChanged += Refresh;
        Refresh();
    }

    void Refresh()
    {
        Value = LoadedProject.IsProjectOperationEnabled(operation);
    }
}
