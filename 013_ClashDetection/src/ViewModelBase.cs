/*
 * Base for pooled list row models. Repaint spawns a view from the pool on first use, parents it,
 * fills it through RefreshView and then positions it at y. Release recycles the view and clears
 * both references, so the next Repaint spawns and fills a new one.
 */
using UnityEngine;

public abstract class ViewModelBase<W> : IViewModel5<W> where W : Component, IView5 {
  private Transform viewTransform;
  protected W View;

  protected abstract void RefreshView();

  public virtual bool isFiltered { get; set; }
  public bool checkForReparent { get; set; }


  public virtual void Repaint(W prefab, Transform parent, float y = 0f) {
    if (View == null) {
      var go = prefab.gameObject.Spawn();

      viewTransform = go.transform;
      viewTransform.SetParent(parent, false);
      View = go.GetComponent<W>();

      RefreshView();
    }

    // Reparents an existing view only when checkForReparent is set.
    if (checkForReparent && viewTransform.parent != parent) {
      viewTransform.SetParent(parent, false);
    }

    View.Repaint(y);
  }


  public virtual void Release() {
    if (View != null) {
      View.gameObject.Recycle(View.reparentOnRecycle);
      View = null;
      viewTransform = null;
    }
  }
}
