/*
 * Info field contract that raises a parameterless OnEdit event when edited.
 */
using System;

namespace info {
	public interface IEditableInfoField {
		event Action OnEdit;
	}
}
