/*
 * Swaps the sibling Text for a ZText once, in edit or play mode. It snapshots the old component's
 * properties by name, destroys it, adds ZText, copies matching writable values across, clears the
 * material and then removes itself.
 */
using UnityEngine;
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine.UI;

[ExecuteInEditMode]
public class TextReplacer : MonoBehaviour {
	[SerializeField]
	bool run = true;
	void Update() {
		if(run) {
			run = false;
			var gameObject = this.gameObject;
			var oldText = this.GetComponent<Text>();

			var oldProps = aux.TypeHelper.GetProperties(oldText);
			var oldPropsDic = new Dictionary<string, object>();
			foreach (var prop in oldProps) {
				oldPropsDic[prop.Name] = prop.GetValue(oldText);
			}
			DestroyImmediate(oldText);

			var newText = gameObject.AddComponent<ZText>();

			var hasError = false;
			foreach(var newProp in aux.TypeHelper.GetProperties(newText)) {
				object value;
				// Matching is by property name only; a setter that throws just flags hasError and
				// the copy goes on.
				if (oldPropsDic.TryGetValue(newProp.Name, out value)) {
					try {
						if (!newProp.CanWrite) continue;
						newProp.SetValue(newText, value);
					} catch (Exception) {
						hasError = true;
					}
				}
			}
			newText.material = null;

			if(hasError) {
				Debug.LogError("error: " + hasError);
			}

			DestroyImmediate(this);
		}
	}
}
