/*
 * Logs an error with its object path on start; SchemeChanger stops descending at it.
 */
using aux;
using UnityEngine;

public class SchemeChangeBlocker : MonoBehaviour {
  void Start() {
    Debug.LogError("remove SchemeChangeBlocker script " + UnityHelpers.FullName(this));
  }
}
