/*
 * Keeps the scene-change-type toggles in sync with the viewpoints manager's filter mask. Each
 * toggle's action flips its own flag in the mask, and each scene load resets the mask to None.
 * Refresh has to be called by the owner to show or hide the panel and to update the toggles.
 * Setting IsVisible only raises VisibilityWasChanged.
 */
using System;
using UnityEngine;
using documents;
using static aux.EnumUtil;
using static UnityEngine.RectTransform;

/// <summary> adaptive panel controller </summary>
[RequireComponent(typeof(RectTransform))]
public sealed class ViewpointsFilterController : MonoBehaviour
{
  [NonSerialized] RectTransform holder;

  [Header("Scene change types")]
  [SerializeField] CanvasGroup sceneChangeTypeGroupBlocker;
  [SerializeField] ui5.RadioGroupItem5[] sceneChangeTypeGroup;

  void Start ()
  {
    holder = (RectTransform) transform;

    foreach (var item in sceneChangeTypeGroup)
      item.OnAction += id => 
      {
        if (Scene.vimRoot == null)
          return;
        ViewpointsManager vm = Scene.vimRoot.ViewpointsManager;
        var oldFilter = vm.SceneChangeTypeFilter;
        var newFilter = id.FromInt(SceneChangeTypeEnum.None);
        // Toggles one flag. If the mask holds A, clicking A removes it and clicking B adds B.
        vm.SceneChangeTypeFilter = oldFilter.Has(newFilter) ? oldFilter.Remove(newFilter) : oldFilter.Add(newFilter);
      };

    SceneLoader.Instance.SceneLoaded += () => {
      Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter = SceneChangeTypeEnum.None;
    };
  } // Start

  public void Refresh ()
  {
    holder.gameObject.SetActive (IsVisible);
    if (!IsVisible)
      return;

    // scene change type

    sceneChangeTypeGroupBlocker.interactable = Scene.vimRoot != null;
    // Without a scene root, the toggles are disabled and shown against a fixed fallback mask.
    SceneChangeTypeEnum mask = (SceneChangeTypeEnum) (Scene.vimRoot != null ? (int) Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter : 0x0FFFFFFF);
    foreach (var item in sceneChangeTypeGroup)
    {
      SceneChangeTypeEnum element = item.Id.FromInt(SceneChangeTypeEnum.Unknown);
      item.IsSelected.Value = mask.Has(element);
    }
  } // Refresh

  bool _isVisible;
  public bool IsVisible
  {
    get => _isVisible;
    set
    {
      // Assigning the same value raises no event.
      if (_isVisible == value)
        return;

      _isVisible = value;

      VisibilityWasChanged?.Invoke ();
    } // setter
  } // IsVisible

  public event Action VisibilityWasChanged;
}
