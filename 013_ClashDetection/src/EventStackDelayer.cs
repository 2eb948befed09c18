/*
 * Debounces another change source: each change it reports restamps the time, and Tick, which must
 * be called regularly, raises OnChanged once that source has been quiet for longer than the delay.
 */
using System;

public class EventStackDelayer : IChangeEventHolder
{
	private float eventsDeltaSeconds;

	private IChangeEventHolder eventHolder;

	private DateTime? lastEventDate;

	public event Action OnChanged;

	public EventStackDelayer(float stackEventsForXSeconds, IChangeEventHolder eventHolder)
	{
		eventsDeltaSeconds = stackEventsForXSeconds;
		this.eventHolder = eventHolder;
		eventHolder.OnChanged += EventHolder_OnChanged;
	}

	private void EventHolder_OnChanged()
	{
		lastEventDate = DateTime.Now;
	}

	public void Tick()
	{
		// With a 0.5 s delay and changes at 0 s and 0.3 s, the first Tick after 0.8 s fires once,
		// and clearing the stamp stops any repeat.
		if (lastEventDate.HasValue && (DateTime.Now - lastEventDate.Value).TotalSeconds > (double)eventsDeltaSeconds)
		{
			lastEventDate = null;
			if (this.OnChanged != null)
			{
				this.OnChanged();
			}
		}
	}
}
