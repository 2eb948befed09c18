/*
 * Builds a single-choice list of toggles from a prefab. Init creates one G per data item under
 * elementsContainer, hooks each item's click to OnElemClick with that item's index, and can
 * preselect one item. Selection lives both in selectedElem and in each toggle's On flag.
 * SelectItem is the one path that turns the previous toggle off, turns the new one on and raises
 * onSelected. Clicking a toggle that is already on raises clickedOnSelected instead, and container
 * plus collapseTriangle carry the picker's visibility.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using aux;

using System.Linq;

public class GUIPicker<T, G>
    : MonoBehaviour
    , IToggleVisibilty
    where G : AdvancedToggle<T>
{
    [SerializeField]
    public iGUI.iGUIElement container;

	[SerializeField]
	private G prefab;

	[SerializeField]
	private iGUIElement elementsContainer;

    [SerializeField]
    private float itemX = 0.0f;

    [SerializeField]
    private float itemY = 0.0f;

    [SerializeField]
    private iGUIPanel collapseTriangle;

	public event Action<T, int> onSelected;
	public event Action clickedOnSelected;

	private List<G> toggles = new List<G>();
	private G selectedElem = null;

	public bool IsVisble { get { return container.enabled; } }

	public void Toggle()
	{
		ToggleVisible(!IsVisble);
	}

    public void ToggleVisible(bool visible)
    {

        container.setEnabled(visible);
        if(collapseTriangle != null)
        {
            collapseTriangle.backgroundColor = visible ? Color.white : ColorsDef.FromInt(178, 178, 178);
        }
    }
    public void Init(List<T> datas, int numToSelect = -1)
	{
        Vector2 itemPosition = new Vector2(itemX, itemY);
		for (int i = 0; i < datas.Count; i++)
		{
			GameObject prefabInstance = (GameObject)Instantiate(this.prefab.gameObject);
			prefabInstance.transform.parent = elementsContainer.transform;
			// Prefixes the instance name with the zero-padded index it is about to get, e.g. with
			// 7 toggles already present the name starts with "007.".
			prefabInstance.name = $"{toggles.Count:000}." + prefabInstance.name;
			G go = prefabInstance.GetComponent<G>();
			go.SetData(datas[i]);
			go.SetState(false);
			// Declared inside the loop, so each lambda captures its own index instead of the final
			// count.
			int indx = toggles.Count;
			go.clickCallback += (ComplexToggle t) => OnElemClick(t, indx);
			go.container.setPosition(itemPosition);
			toggles.Add(go);
		}

        if (numToSelect < datas.Count && numToSelect >= 0)
        {
            // Init appends to toggles that already exist, so numToSelect counts within this batch:
            // with 3 old and 2 new toggles, numToSelect 1 gives 5 - 2 + 1 = 4.
            SelectItem(toggles.Count - datas.Count + numToSelect);
        }
        elementsContainer.refreshRect();
    }

	public int SelectedIndex()
	{
		return toggles.FindIndex(t => t.On);
	}

	public T GetSelectedData()
	{
		int index = toggles.FindIndex(t => t.On);
		// With nothing on this returns default(T), e.g. 0 for the int picker.
		return (index >= 0) ? toggles[index].GetData() : default(T);
	}

	public void Select(int indx)
	{
		if (toggles.Any())
		{
			// Out-of-range requests snap to the ends, e.g. 10 with four toggles selects 3 and -2
			// selects 0; an empty picker ignores the call.
			indx = Mathf.Clamp(indx, 0, toggles.Count - 1);
			SelectItem(indx);
		}
	}

	private void OnElemClick(ComplexToggle circle, int indx)
	{
		if (circle.On)
		{
			if (clickedOnSelected != null)
				clickedOnSelected.Invoke();
		}
		else
		{
			SelectItem(indx);
		}
	}

	private void SelectItem(int i)
	{
		if (selectedElem != null) selectedElem.SetState(false);
		selectedElem = toggles[i];
		selectedElem.SetState(true);
		if (onSelected != null) onSelected.Invoke(selectedElem.GetData(), i);
	}
}
