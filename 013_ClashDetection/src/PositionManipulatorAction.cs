/*
 * Each frame while the manipulator is active, posts its current axes as a MovementAxesChange
 * event.
 */
using UnityEngine;



[RequireComponent(typeof(ManipulatorBase))]
public class PositionManipulatorAction : MonoBehaviour
{
	ManipulatorBase manipulatorUI;

	void Awake()
	{
		manipulatorUI = GetComponent<ManipulatorBase>();
	}

	void Update()
	{
		if(manipulatorUI.Activated)
 		{
			
			Events.CallSync(new MovementAxesChange() {stateAxes = manipulatorUI.Axes});
		}
		
	}
}
