/*
 * Tracks how much of the pending offline issue change log is still waiting to upload, and
 * republishes it with the connection state through OnIssuesUploadChanged. Awake subscribes to
 * marker log changes, connection changes and project unload. Each handler raises the event with
 * ConnectionStatusMonitor.sEverythingIsConnected and the current Progress, where 1 means nothing
 * is pending.
 */
using UnityEngine;
public class IssuesUploadMonitor : MonoBehaviour
{
    public delegate void UploadHandler(bool online, float progress);
    public event UploadHandler OnIssuesUploadChanged;

    private float _progress = 1f;

    public float Progress
    {
        get
        {
            return _progress;
        }
    }

    public int OfflineIssueChangesCount { get; private set; }

    public bool HasIssuesToUpload
    {
        get
        {
            // Exact comparison holds because the reset paths assign 1 directly.
            return Progress != 1.0f;
        }
    }

    void Awake()
    {
        vim.Marker.api.OnLogChanged += this.HandleIssuesUploadChanged;
        ConnectionStatusMonitor.Instance.OnConnectionChanged += this.HandleConnectionChanged;
        LoadedProject.OnProjectWillUnloaded += this.LoadedProject_OnProjectWillUnloaded;
    }

    private void LoadedProject_OnProjectWillUnloaded(ralveto.Project arg1, bool arg2)
    {
        // The pair (0, 0) fails the validity check, so unloading resets Progress to 1 and the
        // count to 0.
        HandleIssuesUploadChanged(0, 0);
    }

    private void HandleConnectionChanged()
    {
        if(OnIssuesUploadChanged != null)
            OnIssuesUploadChanged(ConnectionStatusMonitor.sEverythingIsConnected, Progress);
    }

    private void HandleIssuesUploadChanged(int current,int max)
    {
        // Both values are reset first and only replaced for a valid pair on an online project;
        // local or absent projects always report 1 and 0.
        bool validValues = current <= max && max > 0 && current >=0;
        bool online = LoadedProject.Instance != null && !LoadedProject.Instance.IsLocal;

        _progress = 1;
        OfflineIssueChangesCount = 0;

        if (validValues && online)
        {
            // Example: current 3 and max 12 give 1 - 3/12 = 0.75, with a count of 3.
            _progress = Mathf.Clamp01(1 - ((float) current) / max);
            OfflineIssueChangesCount = current;
        }

        if(OnIssuesUploadChanged != null)
            OnIssuesUploadChanged(ConnectionStatusMonitor.sEverythingIsConnected, Progress);
    }
}
