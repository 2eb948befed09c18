/*
 * A UI element that never moves itself. While IsBeingDragged is true it shows a pooled alias view
 * placed at its own anchored position plus the total drag delta. Aliases are cached by GameObject
 * name in a static dictionary that all instances share, which Release and ReleaseAll clear. Each
 * drag callback is ignored while IsExternalControll is set. Otherwise it calls a public Impl
 * method that filters by button and raises the matching event, and outside code can call those
 * Impl methods directly. Starting and stopping the alias happens only through the IsBeingDragged
 * setter.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;

public class Dragable : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
	/// <summary>
	/// The key is the GameObject name, so two instances with the same name share one alias.
	/// </summary>
	protected static Dictionary<string, DragableView> model2viewCache = new Dictionary<string, DragableView>();
	 
	[SerializeField]
    RectTransform							dragableArea;

    [SerializeField]
    DragableView							aliasPrefab;

    [NonSerialized]
    public UnityEngine.Transform			holder;
	
	[SerializeField]
	PointerEventData.InputButton			mouseButtonId			=	PointerEventData.InputButton.Left;
	
    Vector2									_aliasPosition;
    Vector2									_aliasSize;
	bool									_isBeingDragged;
	
	public bool								IsAliasVisible			=> IsBeingDragged;
	
	[ContextMenu("Refresh")]
	public void Refresh()
	{
        // Either drops the alias or spawns and repositions it, depending on the drag state.
        if (!IsAliasVisible)
        {
            Release();
            return;
        }

        Repaint();
	}

    protected virtual void Repaint()
    {
        // Reuses the cached alias when there is one, and reparents it under holder on every call.
        DragableView articleView = Spawn(name, holder);

		RectTransform articleViewTransform = articleView.transform as RectTransform;
		articleViewTransform.anchoredPosition	=	_aliasPosition;
		articleViewTransform.sizeDelta			=	_aliasSize;
	}

	public virtual bool IsBeingDragged
	{
		get => _isBeingDragged;
		set
		{
			if(_isBeingDragged == value)
                return;

			_isBeingDragged = value;
			// The alias is updated before the event fires, so subscribers see the alias in its
			// current state.
			Refresh();

			OnIsBeingDraggedWasChanged?.Invoke(_isBeingDragged);
		}
	}

	public bool							IsExternalControll				{ get; set; }
				
	public			event System.Action<bool>				OnIsBeingDraggedWasChanged;
					
	public			event System.Action<PointerEventData>	OnInitializePotentialDragWasOccurred;
	public			event System.Action<PointerEventData>	OnBeginDragWasOccurred;
	public			event System.Action<PointerEventData>	OnDragWasOccurred;
	public			event System.Action<PointerEventData>	OnEndDragWasOccurred;

	protected void FireOnInitializePotentialDragWasOccurred(PointerEventData data)
	{
		OnInitializePotentialDragWasOccurred?.Invoke(data);
	}

	protected void FireOnBeginDragWasOccurred(PointerEventData data)
	{
		OnBeginDragWasOccurred?.Invoke(data);
	}

	protected void FireOnDragWasOccurred(PointerEventData data)
	{
		OnDragWasOccurred?.Invoke(data);
	}

	protected void FireOnEndDragWasOccurred(PointerEventData data)
	{
		OnEndDragWasOccurred?.Invoke(data);
	}

	protected override void Awake()
    {
        if (dragableArea == null)
			dragableArea = transform as RectTransform;
	}

	protected override void Start()
    {
        if (holder == null)
            holder = transform.parent;
        ObjectPoolExtensions.CreatePool<DragableView>(aliasPrefab);
		
        // Writes the field directly, which skips Refresh and the change event.
        _isBeingDragged		=	false;
    }

	protected virtual void Update()
	{
		if(!IsBeingDragged)
			return;
		
		// A hidden cursor or the Escape key cancels the drag, and the setter then releases the
		// alias.
		if(!Cursor.visible)
			IsBeingDragged	=	false;

		if(Input.GetKeyDown(KeyCode.Escape))
			IsBeingDragged	=	false;
	}

	public virtual void OnInitializePotentialDrag(PointerEventData data)
	{
		if(IsExternalControll)
			return;
		
		OnInitializePotentialDragImpl(data);
	}
      
    public void OnInitializePotentialDragImpl(PointerEventData data)
    {
		// dragableArea defaults to this object's own RectTransform in Awake.
		if(!data.hovered.Contains(dragableArea.gameObject))
			return;

		if(data.button != mouseButtonId)
			return;
		
        FireOnInitializePotentialDragWasOccurred(data);
    }
	
	public virtual void OnBeginDrag(PointerEventData data)
	{
		if(IsExternalControll)
			return;
		
		OnBeginDragImpl(data);
	}
      
    public void OnBeginDragImpl(PointerEventData data)
    {
		if(data.button != mouseButtonId)
			return;
		
        FireOnBeginDragWasOccurred(data);
    }

	public virtual void OnDrag(PointerEventData data)
	{
		if(IsExternalControll)
			return;

		OnDragImpl(data);

	}
		
    public void OnDragImpl(PointerEventData data)
    {
		if(!IsBeingDragged)
		{
			// Clearing pointerDrag makes the EventSystem stop sending the rest of this drag to
			// this object.
			data.pointerDrag	=	null;
			return;
		}

		// The delta is measured from the press position, not from the last frame. For example, a
		// press at (100,100) and a pointer now at (130,90) give (30,-10) before UI conversion.
		Vector2 delta	=	data.position - data.pressPosition;

		OnDragImpl(delta);

		FireOnDragWasOccurred(data);
		data.Use();
    }

	public void OnDragImpl(Vector2 delta)
	{
		if(!IsBeingDragged)
			return;
		
		delta								=	aux.UnityHelpers.AdoptScreenToUI(delta);
		RectTransform							rt	=	transform as RectTransform;
		Vector2									pos	=	rt.anchoredPosition;
		
		_aliasPosition		=	pos + delta;
		// The alias takes the element's current size.
		_aliasSize			=	rt.sizeDelta;
		
		Refresh();
	}

	public virtual void OnEndDrag(PointerEventData data)
	{
		if(IsExternalControll)
			return;
		
		OnEndDragImpl(data);
	}

    public void OnEndDragImpl(PointerEventData data)
    {
		if(!IsBeingDragged)
		{
			data.pointerDrag	=	null;
			return;
		}
		

		FireOnEndDragWasOccurred(data);
	}

	protected virtual void Release()
    {
		string id					=	name;
		DragableView articleView	=	GetView(id);
		if(articleView == null)
			return;

		articleView.Release();
		model2viewCache.Remove(id);
	}

	public static bool ReleaseAll()
	{
		// Returns whether any alias existed before clearing.
		bool haveBeenSomeDragables	=	(model2viewCache.Count > 0);
		
		foreach(var kv in model2viewCache)
			kv.Value.Release();

		model2viewCache.Clear();

		return haveBeenSomeDragables;
	}
	
	protected static DragableView GetView(string id)
    {
		if(string.IsNullOrEmpty(id))
			return null;

		DragableView view;
		if(model2viewCache.TryGetValue(id, out view))
			return view;

		return null;
	}

	DragableView Spawn(string id, UnityEngine.Transform container)
    {
		DragableView view	=	GetView(id);
			
		// The lambda captures the variable view, so it reparents whichever view is returned,
		// cached or newly spawned, with worldPositionStays false.
		using(new ActionDisposer(() => view.transform.SetParent(container, false)))
		{
			if(view != null)
				return view;

			view						=	aliasPrefab.Spawn();
			view.name					=	string.Format("{0}.alias", id);
			model2viewCache.Add(id, view);
			return view;
		}
	}
}
