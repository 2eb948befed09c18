/*
 * An input consumer that ignores input while a field has focus. Up and down arrows go to
 * UpDownArrowsConsumer, whose HandleArrow is re-raised as OnUpDownArrowPressed, and any other key
 * press raises OnKeyWasPressed.
 */
using System;
using input2;
using UnityEngine;

public sealed class UINavigationController : IToggleConsumer
{
    public string                                       logName { get; set; }

	public event Action<IReusableData>					OnKeyWasPressed;
	public event Action<bool, IReusableData>			OnUpDownArrowPressed;

	private readonly UpDownArrowsConsumer               upDownArrowsConusumer = new UpDownArrowsConsumer();
	
	public Func<bool> IsActiveExternal;
	
    public UINavigationController()
    {
       upDownArrowsConusumer.HandleArrow        +=  (down, inputData) => this.OnUpDownArrowPressed?.Invoke(down, inputData);
    }

    private void ProcessKeyboard(IReusableData inputData)
	{
		if(!inputData.anyKeyDown)
			return;

        // Key presses made while an arrow is held are not passed on, so arrows are reported only
        // through the arrow event.
        if(Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.DownArrow))
            return;
		
		this.OnKeyWasPressed?.Invoke(inputData);
	}

    public void Consume(IReusableData inputData)
    {
		if(inputData.anyInputFocused)
			return;

        // The arrow consumer sees the input before the general key check.
        this.upDownArrowsConusumer.Consume(inputData);
        this.ProcessKeyboard(inputData);
    }
	
	public void Fill(Input2Log log)
	{
		log.Add(this.logName);
        this.upDownArrowsConusumer.Fill(log);
	}

	public bool IsActive
	{
		// IsActive is false when no IsActiveExternal delegate is set.
		get => this.IsActiveExternal?.Invoke() ?? false;
	}
}
