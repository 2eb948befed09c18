/*
 * Tracks two connection flags, the network client's live connection and Web.LastConnected, and
 * raises OnConnectionChanged when either changes. Awake subscribes to web, revision ticket and
 * client events, and each of them triggers a recheck.
 */
using System;
using aux;
using amazon.lib;
using UnityEngine;

public class ConnectionStatusMonitor : MonoBehaviour
{
	public static ConnectionStatusMonitor Instance
	{
		get { return Singleton<ConnectionStatusMonitor>.Instance; }
	}

	#region Connection Stuff
	public bool IsConnected { get; private set; }
	public bool LastConnected { get; private set; }

	public static bool sEverythingIsConnected
	{
		get { return sIsConnected && sLastConnected; }
	}

	public static bool sIsConnected
	{
		get { return Instance.IsConnected; }
	}

	public static bool sLastConnected
	{
		get { return Instance.LastConnected; }
	}

	private NetworkControl net
	{
		get { return Singleton<NetworkControl>.Instance; }
	}
	#endregion //Connection Stuff

	public event Action OnConnectionChanged;

	void Awake()
	{
		Web.OnConnectionChanged += (bool isConntected) => { Refresh(); };
		Singleton<RevisionControl>.Instance.TicketChanged += (ITicket ticket) => { Refresh(); };
		// Client events are hooked only if the client exists when Awake runs.
		if (net != null && net.Client != null)
		{
			net.Client.OnConnectEstablished += Refresh;
			net.Client.OnConnectLost += Refresh;
		}
		RefreshValues();
	}

	private void Refresh()
	{
		bool oldIsConnected = IsConnected;
		bool oldLastConnected = LastConnected;
		RefreshValues();

		// Compares against the values from before the recheck, so the event fires only on an
		// actual change.
		if ((oldIsConnected != IsConnected || oldLastConnected != LastConnected) && OnConnectionChanged != null)
			OnConnectionChanged();
	}

	private void RefreshValues()
	{
		// Defaults to false, so a missing network control or client counts as disconnected.
		IsConnected = false;
		if (net != null && net.Client != null)
			IsConnected = net.Client.IsConnected;

		LastConnected = Web.LastConnected;
	}
}
