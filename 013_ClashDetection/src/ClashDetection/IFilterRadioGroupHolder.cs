/*
 * Spawns a FilterRadioGroupView from a given prefab and returns the spawned view.
 */
using UnityEngine;

namespace ClashDetection
{
	public interface IFilterRadioGroupHolder
	{
		FilterRadioGroupView		SpawnRadioGroupView			( FilterRadioGroupView prefab );
	}
}
