/*
 * Keeps a boolean mirroring ConnectionStatusMonitor.sEverythingIsConnected, re-read in Awake and
 * whenever the loaded project or the connection status changes.
 */
using aux;
using ralveto;

public class InternetConnectionObserver : EventedPropertyGet<bool> {

    public InternetConnectionObserver() : base(false) { }

    public void Awake() {
        Singleton<Markers2>.Instance.OnLoadedProjectChanged += (Project obj) => Refresh();
        ConnectionStatusMonitor.Instance.OnConnectionChanged += Refresh;

        Refresh();
    }

    void Refresh() {
        Value = ConnectionStatusMonitor.sEverythingIsConnected;
    }

}
