/*
 * Image gallery view with a duration label that Reset clears and Refresh fills from a millisecond
 * count.
 */
using ui.common;
using UnityEngine;

namespace ui.screens.gallery.mvc
{
    using System;

    public class VideoTrackElementView : ImageElementView
    {
	    [SerializeField] private Element durationElement;
             public override void Reset()
	    {
		base.Reset();
		  
		this.durationElement.Title = string.Empty;
	    }

	    public void Refresh(int duration)
	    { 
		   // Milliseconds are cut to whole seconds; for example, 90500 gives 90.5, then 90, which
		   // is shown as "00:01:30".
		   TimeSpan t = TimeSpan.FromSeconds((int)(0.001 * duration));
		  this.durationElement.Title = string.Format("{0}", t);
	    }
    }
}
