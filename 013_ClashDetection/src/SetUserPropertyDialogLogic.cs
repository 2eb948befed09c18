/*
 * Non-MonoBehaviour entry point, itself an LSingleton, that forwards edit requests and gesture
 * queries to the SetUserPropertyDialog singleton. Edit requests go straight to View. Gesture calls
 * first check Singleton.IsInstantiated and return false, or do nothing, when no view exists, so
 * input routing works before a view is created.
 */
using System;
using System.Collections.Generic;
using input2;
using UnityEngine;

public class SetUserPropertyDialogLogic : IGestureHandler, IEditPropertyWindow
{
	public static SetUserPropertyDialogLogic Instance { get { return aux.LSingleton<SetUserPropertyDialogLogic>.Instance; } }
	private bool IsViewExist { get { return aux.Singleton<SetUserPropertyDialog>.IsInstantiated(); } }
	private SetUserPropertyDialog View { get { return aux.Singleton<SetUserPropertyDialog>.Instance; } }


	/// <summary>
	/// Arguments pass through unchanged; when the dialog closes, the callback receives its change
	/// flag.
	/// </summary>
	public void ChangePropertyValue (List<ralveto.Project.Props5.EntityID> entities, ralveto.Project.Props5.AttribValue attrib, Action<bool> hasAnyChangesCallback)
	{
		View.ChangePropertyValue (entities, attrib, hasAnyChangesCallback);
	}


	/// <summary>
	/// No callback exists for this request, so the caller is not told whether anything was created.
	/// </summary>
	public void CreateNewProperty ()
	{
		View.CreateNewProperty ();
	}


	public void CreateNewPropertyForEntities (List<ralveto.Project.Props5.EntityID> entities, Action<bool> hasAnyChangesCallback)
	{
		View.CreateNewPropertyForEntities (entities, hasAnyChangesCallback);
	}


	public void CreateNewPropertyForEntitysCategory (List<ralveto.Project.Props5.EntityID> entities, ralveto.Project.Props5.Search.PropertyCondition.NameType categoryNameType, Action<bool> hasAnyChangesCallback)
	{
		View.CreateNewPropertyForEntitysCategory (entities, categoryNameType, hasAnyChangesCallback);
	}


	public void RenameCategory (ralveto.Project.Props5.Search.PropertyCondition.NameType categoryNameType)
	{
		View.RenameCategory (categoryNameType);
	}


	public void RenameProperty (ralveto.db.UserAttrib attrib)
	{
		View.RenameProperty (attrib);
	}


	/// <summary>
	/// Without a view the answer is false, so nothing is claimed. With a view it is the view's
	/// IsActive.
	/// </summary>
	public bool BlockMouseDown (Vector2 mouse)
	{
		return IsViewExist ? View.BlockMouseDown (mouse) : false;
	}


	public bool Click (Vector2 mouse)
	{
		return IsViewExist ? View.Click (mouse) : false;
	}


	public bool DoubleClick (Vector2 mouse)
	{
		return IsViewExist ? View.DoubleClick (mouse) : false;
	}


	/// <summary>
	/// Drag and FinishDrag return nothing, so without a view they simply do nothing.
	/// </summary>
	public void Drag (Vector2 mouseFrom, Vector2 delta)
	{
		if (IsViewExist)
		{
			View.Drag (mouseFrom, delta);
		}
	}


	public bool DragStart (Vector2 mouseFrom, Vector2 delta)
	{
		return IsViewExist ? View.DragStart (mouseFrom, delta) : false;
	}


	public void FinishDrag ()
	{
		if (IsViewExist)
		{
			View.FinishDrag ();
		}
	}


	public bool Hover (Vector2 mouse)
	{
		return IsViewExist ? View.Hover (mouse) : false;
	}


	public bool Press (Vector2 mouse)
	{
		return IsViewExist ? View.Press (mouse) : false;
	}


	public bool Wheel (Vector2 center, float value)
	{
		return IsViewExist ? View.Wheel (center, value) : false;
	}


	public bool ZoomGesture (Vector2 center, float value)
	{
		return IsViewExist ? View.ZoomGesture (center, value) : false;
	}
}
