/*
 * Empty non-generic MonoBehaviour base that lets RulerView hold, show and hide any units selector.
 */
using aux;
using UnityEngine;
using settings;

namespace RulerSystem {
	public abstract class UnitsSelectorBase : MonoBehaviour { }
}
