/*
 * Filter request that holds a set of element ids; it is active when the array is non-empty, and
 * assigning a different array raises OnFilterValueChanged. MatchFilter passes every model.
 */
using System;
using ui.common;
using licenses;

namespace ui.screens.gallery.mvc
{
		public sealed class SheetModelByIdRequest: FilterRequest<GalleryElementModel> 
		{
				private string[] _idsThatShouldPassFilter;
				public bool IsActive
				{
						get { return IdsThatShouldPassFilter != null && IdsThatShouldPassFilter.Length > 0; }
				}
		
				public int OrderID { get; set; }

				public event Action OnFilterValueChanged;
				public bool MatchFilter(GalleryElementModel model)
				{
						return true;
				}
				
				public string[] IdsThatShouldPassFilter
				{
						get
						{
								return _idsThatShouldPassFilter;
						}
						set
						{
								// Arrays are compared by reference, so changing the current array
								// in place raises nothing; assign a new array to notify.
								if (_idsThatShouldPassFilter == value)
										return;

								_idsThatShouldPassFilter = value;

								if (OnFilterValueChanged != null)
										OnFilterValueChanged();
						}
				}
		}
}
