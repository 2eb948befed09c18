/*
 * Shows a two-line caption for the issue list in one of three modes: all issues with a count,
 * selected out of total, or clashes inside a group. Each Show method records the mode and
 * recomputes which buttons are visible. Button visibility is also recomputed whenever the filters
 * panel reports a change.
 */
using System;
using aux;
using UnityEngine;
using iGUI;
using ui.common;

public class GUIIssuesListBar : MonoBehaviour {

	private enum State { NORMAL, SELCTED, SUB_CLASHES }

	private State current;

	public event Action OnClashClickBack;

	[SerializeField]
	private iGUILabel topCaption;
	[SerializeField]
	private iGUILabel bottomCaption;

	[SerializeField]
	private Element backFromClashGroup;
	[SerializeField]
	private Element resetFilters;

	private void Awake()
	{		
		backFromClashGroup.clickCallback += () =>
		{
			OnClashClickBack();
		};

		resetFilters.clickCallback += HandleResetAllIssuesCallback;
		Singleton<IssueFiltersPanel>.Instance.OnFilterValueChanged += HandleOnFilterValueChanged;
	}



	public void ShowNormalView(int count)
	{
		current = State.NORMAL;
		topCaption.label.text = UserText.Issues;
		bottomCaption.label.text = count.ToString();

		RefreshButtonsVisible();
	}

	public void ShowSelectedView(int selected, int total)
	{
		current = State.SELCTED;
		topCaption.label.text = UserText.SelectedIssues;
		// NumberOf is formatted with selected first and total second, for example 3 and 10.
		bottomCaption.label.text = String.Format(UserText.NumberOf, selected, total);

		RefreshButtonsVisible();
	}

	public void ShowClashView(int clashes)
	{
		current = State.SUB_CLASHES;
		topCaption.label.text = UserText.Clashes;
		bottomCaption.label.text = clashes.ToString();

		RefreshButtonsVisible();
	}

	private void HandleOnFilterValueChanged()
	{
		RefreshButtonsVisible();
	}

	private void HandleResetAllIssuesCallback()
	{
		Singleton<IssueFiltersPanel>.Instance.ResetToCurrentIssues();
		Singleton<GUIMarkers>.Instance.ClearFilterInput();
	}

	/// <summary>
	/// The back button is visible only in clash mode. Reset is visible only in normal mode, and
	/// only while the filters panel reports changes.
	/// </summary>
	private void RefreshButtonsVisible()
	{
		backFromClashGroup.setEnabled(current == State.SUB_CLASHES);
		resetFilters.setEnabled(current == State.NORMAL 
		                        && Singleton<IssueFiltersPanel>.Instance.HasChanges());
	}
}
