/*
 * View that exposes the Tumbler component, which TumblerPresenter loads and takes its height from.
 */
using ui6;
using UnityEngine;

public class TumblerPrefab : BaseViewIGUI
{
	[SerializeField] public Tumbler tumbler;
}
