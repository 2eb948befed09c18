/*
 * Single-choice toggle picker like GUIPicker, built on Unity GameObjects and a UI Image instead of
 * iGUI elements. Init instantiates one G per data item under elementsContainer. Each click reaches
 * OnElemClick with the item's fixed index, and SelectItem turns the previous toggle off, turns the
 * new one on and raises onSelected. Clicking the toggle that is already on raises
 * clickedOnSelected instead. Visibility is set with GameObject.SetActive, and the collapse
 * triangle's colour follows it.
 */
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using aux;
using System;
using System.Linq;
using UnityEngine.UI;

public class GUIPicker5<T, G>
    : MonoBehaviour
    , IToggleVisibilty
    where G : AdvancedToggle5<T>
{
    [SerializeField]
    public GameObject container;

	[SerializeField]
	private G prefab;

	[SerializeField]
	private GameObject elementsContainer;

    [SerializeField]
    private Image collapseTriangle;

    // Событие выделения элемента по индексу
    public event Action<T, int> onSelected;

    // Событие клика по уже выделенному элементу
    public event Action clickedOnSelected;

    private List<G> toggles = new List<G>();
    private G selectedElem = null;

    public bool IsVisble { get { return container.activeSelf; } }

    public void Toggle()
    {
        ToggleVisible(!IsVisble);
    }

    public void ToggleVisible(bool visible)
    {
        container.SetActive(visible);
        if (collapseTriangle != null)
        {
            collapseTriangle.color = visible ? Color.white : ColorsDef.FromInt(178, 178, 178);
        }
    }

    /// <summary>
    /// Инициализация элементика
    /// </summary>
    public void Init(List<T> datas, int numToSelect = -1)
	{
        // Создание элементов в контейнере
		for (int i = 0; i < datas.Count; i++)
		{
			GameObject prefabInstance = (GameObject)Instantiate(this.prefab.gameObject);
            // With worldPositionStays false, the prefab keeps its local position, rotation and
            // scale relative to the new parent.
            prefabInstance.transform.SetParent(elementsContainer.transform, false);
            
            G item = prefabInstance.GetComponent<G>();
            item.SetData(datas[i]);

			item.SetState(false);               // Устанавливаем в невыделенное состояние
			// Captured per iteration, this equals the position the item takes in toggles after the
			// Add below.
			int indx = toggles.Count;
            // The callback passes no argument, so the lambda captures the item itself, letting
            // OnElemClick read its IsOn state.
            item.clickCallback += () => OnElemClick(item, indx);
			toggles.Add(item);
		}

        if (numToSelect < datas.Count && numToSelect >= 0)
        {
            // Indices are relative to this batch because Init appends: 4 existing plus 3 new with
            // numToSelect 2 selects 7 - 3 + 2 = 6.
            SelectItem(toggles.Count - datas.Count + numToSelect);
        }
    }

	// Индекс выделенного элемента
	public int SelectedIndex()
	{
		return toggles.FindIndex(t => t.IsOn);
	}

    // Получение данных выбранного элемента
	public T GetSelectedData()
	{
        // Индекс выбранного
		int index = toggles.FindIndex(t => t.IsOn);
		// With nothing on this returns default(T), e.g. null for reference types.
		return (index >= 0) ? toggles[index].GetData() : default(T);
	}

	public void Select(int indx)
	{
		if (toggles.Any())
		{
			indx = Mathf.Clamp(indx, 0, toggles.Count - 1);
			SelectItem(indx);
		}
	}

	private void OnElemClick(G circle, int indx)
	{
		if (circle.IsOn)
		{
            // Вызов Action, если уже был клик
			if (clickedOnSelected != null)
            {
                clickedOnSelected();
            }
		}
		else
		{
            // Иначе простое выделение
			SelectItem(indx);
		}
	}

    /// <summary>
    /// Метод выделения. визуализации
    /// </summary>
    private void SelectItem(int i)
	{
		if (selectedElem != null)
        {
            selectedElem.SetState(false);
        }

		// No bounds check here; Select clamps first, and Init and OnElemClick pass only indices
		// that exist.
		selectedElem = toggles[i];
		selectedElem.SetState(true);

        // Вызов выделения
        if (onSelected != null)
        {
            onSelected(selectedElem.GetData(), i);
        }
	}
}
