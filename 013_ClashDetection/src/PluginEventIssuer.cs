/*
 * Calls VectorDocumentProcessor.IssuePluginEvent once per frame, in LateUpdate.
 */
using UnityEngine;

internal class PluginEventIssuer : MonoBehaviour
{
	private void LateUpdate()
	{
		VectorDocumentProcessor.IssuePluginEvent();
	}
}
