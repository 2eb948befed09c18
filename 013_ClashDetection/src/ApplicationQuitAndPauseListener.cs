/*
 * Rebroadcasts Unity's application quit and pause messages as C# events, reached through a
 * Singleton instance, so code that is not a MonoBehaviour can subscribe.
 */
using UnityEngine;
using System;
using aux;

public class ApplicationQuitAndPauseListener : MonoBehaviour
{
	public static ApplicationQuitAndPauseListener Instance
	{
		get { return Singleton<ApplicationQuitAndPauseListener>.Instance; }
	}

	public event Action Event_OnApplicationQuit;
	public event Action<bool> Event_OnApplicationPause;


	private void OnApplicationQuit ()
	{
		Event_OnApplicationQuit?.Invoke ();
	}


	private void OnApplicationPause (bool pause)
	{
		Event_OnApplicationPause?.Invoke (pause);
	}
}
