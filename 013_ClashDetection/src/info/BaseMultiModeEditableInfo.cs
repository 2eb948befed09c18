/*
 * Extends the editable row with alternative value views, chosen by a Mode that callers either pass
 * in or derive from value-exists and multiple flags. Each Refresh overload first applies the base
 * state and then switches the views.
 */
using UnityEngine;

namespace info
{
	public class BaseMultiModeEditableInfo : BaseEditableInfo
	{
		[Header("BaseMultiModeEditableInfo")]
		[SerializeField] private GameObject regularView;
		[SerializeField] private GameObject multipleView;
		[SerializeField] private GameObject noneView;
		[SerializeField] private GameObject inheritedView;

		//----------------------------------------------------------------

		public enum Mode
		{
			NORMAL,
			MULTIPLE,
			NONE
		}

		//----------------------------------------------------------------

		protected void Refresh(Data baseData, bool isValueExist, bool isInherited, bool isMultiple)
		{
			Refresh(baseData);
			Mode mode = GetModeFor(isValueExist, isMultiple);
			RefreshMode(mode, isInherited);
		}

		protected void Refresh(Data baseData, Mode mode, bool isInherited)
		{
			Refresh(baseData);
			RefreshMode(mode, isInherited);
		}

		protected void Refresh(System.Action editHandler, bool isEditable, bool isEditingNow, Mode mode, bool isInherited, string warningCaption = null)
		{
			Refresh(editHandler, isEditable, isEditingNow, warningCaption);
			RefreshMode(mode, isInherited);
		}

		private void RefreshMode(Mode mode, bool isInherited)
		{
			regularView.SetActive(mode == Mode.NORMAL);
			multipleView.SetActive(mode == Mode.MULTIPLE);
			noneView.SetActive(mode == Mode.NONE);
			// The inherited marker is hidden in MULTIPLE mode. For example, isInherited true with
			// MULTIPLE hides it, while with NORMAL or NONE it shows.
			inheritedView.SetActive(isInherited && mode != Mode.MULTIPLE);
		}

		public static Mode GetModeFor(bool isValueExist, bool isMultiple = false)
		{
			// Multiple takes precedence over value existence. Given as (isValueExist, isMultiple):
			// (true, true) gives MULTIPLE, (true, false) gives NORMAL, and (false, false) gives
			// NONE.
			if (isMultiple)     return Mode.MULTIPLE;
			if (isValueExist)   return Mode.NORMAL;
	                            return Mode.NONE;
		}
	}
}
