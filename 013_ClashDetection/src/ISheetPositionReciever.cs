/*
 * Callback contract for objects told when the sheet position updates.
 */
using UnityEngine;

public interface ISheetPositionReciever
{
    void OnSheetPositionUpdated();
}
