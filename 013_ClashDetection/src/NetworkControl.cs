/*
 * Relays Unity's frame callbacks and an explicit quit call to the current network client, skipping
 * each when no client is set, and on iOS tries to start a server whenever the app resumes.
 */
using amazon.lib;
using amazon.lib.Notifier;
using UnityEngine;

public sealed class NetworkControl:MonoBehaviour
{
	public static NetworkControl Instance => aux.Singleton<NetworkControl>.Instance;
	public NetworkClient Client
	{
		// The as cast yields null when the base instance is not a NetworkClient, which the callers
		// below treat as no client.
		get { return ((NetworkBaseClient.Instance) as NetworkClient); }
	}

    public void Start()
	{
	}
	
	public void Update()
	{
	    if (this.Client != null)
	    {
	        this.Client.Update();
	    }
    }

	public void LateUpdate()
    {
		if (this.Client != null)
		{
	        this.Client.LateUpdate();
		}
	}
	
	/// <summary>
	/// Unity does not call this name by itself, so it runs only when invoked.
	/// </summary>
	public void OnAppQuit()
	{
        if (this.Client != null)
        {
            this.Client.OnApplicationQuit();
        }
    }

    private void OnApplicationPause(bool _paused)
    {
        // Only a resume (_paused false) on an iOS player build gets here.
        if ( !_paused && Application.platform == RuntimePlatform.IPhonePlayer )
        {
            Ipad2WindowsLink.TryStartServer();
        }
    }
}
