/*
 * Action an advanced automation rule performs; Empty is 0 and CreateIssue is 1.
 */
using ClashDetection.IssueAutomation.Simple;
using ClashDetection.TestPanel;
using static Evvirel.Clashes.ClashesAPI;
using SelInspector;
using ui6;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced
{
	public enum AdvancedAutomationActionType
	{
		Empty,
		CreateIssue
	}
}
