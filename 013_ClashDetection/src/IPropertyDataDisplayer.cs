/*
 * Contract for a view that shows one IParamData and can be recycled.
 */
using paramData;
using UnityEngine;
using UnityEngine.UI;

public interface IPropertyDataDisplayer
{
	void Refresh(IParamData paramData);
    void Recycle(bool changeParent);
    GameObject go {get;}
}
