/*
 * Persists the chat type filter flags in PlayerPrefs as one int. Load leaves the context unchanged
 * when the stored value is -1, which is also the default when no value has been saved.
 */
using UnityEngine;

public class MarkerChatFilterStorage
{
	private const string TYPE_FILTER_KEY = "MarkerChatFilter_ByType";

	public void Load(MarkerChatFilterContext context)
	{
		int data = PlayerPrefs.GetInt(TYPE_FILTER_KEY, -1);
		if (data == -1)
		{
			return;
		}
		MarkerChatFilterContext.TypeFilterFlags typeFlags = (MarkerChatFilterContext.TypeFilterFlags)data;
		context.TypeFlags = typeFlags;
	}

	public void Save(MarkerChatFilterContext context)
	{
		int typeFlags = (int) context.TypeFlags;
		PlayerPrefs.SetInt(TYPE_FILTER_KEY, typeFlags);
	}
}
