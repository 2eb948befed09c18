/*
 * Routes one drag gesture either to the parent ScrollRect or to an IDragableController. A
 * left-button press starts a hold timer. Once the hold exceeds ActiovationThreshold, DetemineOtput
 * picks the controller if one is set. If a drag begins while the output is still None, the drag
 * goes to the ScrollRect instead. Setting Output replays the stored initialize-potential-drag data
 * to the chosen target. OnEndDrag, or OnPointerUp without a drag, returns the output to None.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class DragDemultiplexer :	UIBehaviour,
                                        IInitializePotentialDragHandler,
                                        IBeginDragHandler,
                                        IDragHandler,
                                        IEndDragHandler,
                                        IDropHandler,
                                        IPointerDownHandler,
										IPointerUpHandler
{
	public enum OutputEnum
	{
		None,
		ScrollRect,
		DragableController
	}

	const	float										activationThreshold		=	0.3f;

    bool                                                _isPointerHolded;
    IDragableController                                 _dragableController;
	OutputEnum											_output;
	ScrollRect											scrollElement;
	PointerEventData									initializePotentialDragEventData;
	/// <summary>
	/// NaN means no hold is being timed.
	/// </summary>
	float												initialTime				=	float.NaN;
	
	/// <summary>
	/// This is zero on non-touch platforms or when a mouse is present, so the choice can be made at
	/// once in OnInitializePotentialDrag. It is 0.3 seconds only on touch without a mouse.
	/// </summary>
	float ActiovationThreshold
	{
		get
		{
			if(!TouchInput.TouchablePlatform || Input.mousePresent)
				return 0;

			return activationThreshold;
		}
	}

	public IDragableController                          DragableController
	{
		get => _dragableController;
		set
		{
			if(_dragableController == value)
                return;

			_dragableController = value;
		}
	}
	
	public OutputEnum									Output
	{
		get => _output;
		set
		{
			if(_output == value)
                return;

			_output = value;

			// Going back to None also stops the hold timer.
			if(_output == OutputEnum.None)
				IsPointerHolded = false;

			if(_output == OutputEnum.DragableController)
			{
				DragableController.OnInitializePotentialDrag(initializePotentialDragEventData);
				return;
			}

			if(_output == OutputEnum.ScrollRect)
			{
				scrollElement.OnInitializePotentialDrag(initializePotentialDragEventData);
				return;
			}
		}
	}
	
	public bool                                         IsPointerHolded
	{
		get => _isPointerHolded;
		private set
		{
			if(_isPointerHolded == value)
                return;

            _isPointerHolded = value;
			// The press time is recorded when the hold starts and set to NaN when it ends.
			initialTime		=	_isPointerHolded ? UnityEngine.Time.unscaledTime : float.NaN;
		}
	}

	protected override void Awake()
	{
		base.Awake();
	}

	protected override void Start()
    {
        base.Start();
		
        scrollElement				=	this.GetComponentInParent<ScrollRect>();
    }

	void Update()
	{
		// With a mouse, OnPointerDown starts the hold and OnInitializePotentialDrag decides at
		// once with a threshold of zero. This line then drops the hold, so the timer path below
		// does not run.
		if(InputHelper.DoesMouseActivityPresent)
			IsPointerHolded			=	false;

		if(IsPointerHolded)
			DetemineOtput();
	}

	void DetemineOtput()
	{
		if(float.IsNaN(initialTime))
			return;

		if(Time.unscaledTime - initialTime < ActiovationThreshold)
			return;

		// The timer is cleared first, so the decision is made only once per press.
		initialTime					=	float.NaN;
		// On touch, a press at 5.0 and an Update at 5.31 choose the controller. If the drag begins
		// at 5.1, OnBeginDrag has already chosen the ScrollRect.
		Output						=	DragableController != null ? OutputEnum.DragableController : OutputEnum.None;
	}

    public void OnInitializePotentialDrag(PointerEventData eventData)
    {
		initializePotentialDragEventData		=	eventData;
		DetemineOtput();
	}

	public void OnBeginDrag(PointerEventData eventData)
    {
		// No target has been chosen yet, so the drag falls through to scrolling.
		if(Output == OutputEnum.None)
			Output		=	OutputEnum.ScrollRect;

		if(Output == OutputEnum.ScrollRect)
		{
			scrollElement.OnBeginDrag(eventData);
			return;
		}

		if(Output == OutputEnum.DragableController)
		{
			DragableController.OnBeginDrag(eventData);
			return;
		}
	}

    public void OnDrag(PointerEventData eventData)
    {
		if(Output == OutputEnum.ScrollRect)
		{
			scrollElement.OnDrag(eventData);
			return;
		}

		if(Output == OutputEnum.DragableController)
		{
			DragableController.OnDrag(eventData);
			return;
		}
	}

    public void OnEndDrag(PointerEventData eventData)
    {
UnityEngine.Debug.LogFormat("------ OnEndDrag: {0}", Output);
		if(Output == OutputEnum.ScrollRect)
		{
			scrollElement.OnEndDrag(eventData);
		}
		else if(Output == OutputEnum.DragableController)
		{
			DragableController.OnEndDrag(eventData);
		}

		// Resetting after forwarding the end lets the next press start with no target.
		Output				=	OutputEnum.None;
	}

    public void OnDrop(PointerEventData eventData)
    {
		if(Output == OutputEnum.DragableController)
		{
			DragableController.OnDrop(eventData);
		}
	}

    public void OnPointerDown(PointerEventData eventData)
    {
		// Only the left button starts a hold, and any other button ends one.
		IsPointerHolded 		=	eventData.button == PointerEventData.InputButton.Left;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
		IsPointerHolded			=	false;

		// Without a drag, OnEndDrag never comes, so the target is cleared here instead.
		if(!eventData.dragging)
			Output				=	OutputEnum.None;
    }
}
