/*
 * Edit-mode tool for InputFields that have no placeholder assigned. TraverseHierarchy checks every
 * descendant of a transform, depth-first. Each check either assigns a direct child named
 * "Placeholder" that holds a Text, or logs what it found.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class FindEmptyPlaceholders : MonoBehaviour
{
	[SerializeField] private bool run;
	[SerializeField] private bool autoFix;

	private int fixablePlaceholders = 0;


	public void RunNextUpdate()
	{
		run = true;
	}

	void Start ()
	{

	}
	
	void Update ()
	{
		if (run)
		{
			run = false;
		}
	}


	private void Run ()
	{
	}

	private void TraverseHierarchy(Transform t)
	{
		foreach (Transform trnsf in t.transform)
		{
			CheckEmptyPlaceholder(trnsf, autoFix);
			TraverseHierarchy(trnsf);
		}
	}

	private void CheckEmptyPlaceholder(Transform t, bool autoFix = false)
	{
		var inputField = t.GetComponent<InputField>();
		if (inputField == null)
		{
			return;
		}

		if (inputField.placeholder == null)
		{
			var path = aux.UnityHelpers.FullName(inputField);

			var hasCandidat = false;

			// Only direct children are searched, and the first "Placeholder" child with a Text
			// wins. With autoFix the assignment is counted in fixablePlaceholders; without it,
			// only the possible fix is logged.
			foreach (Transform trnsf in inputField.transform)
			{
				if (trnsf.name == "Placeholder")
				{
					var text = trnsf.GetComponent<Text>();
					if (text != null)
					{
						if (autoFix)
						{
							inputField.placeholder = text;
							fixablePlaceholders++;

							Debug.LogErrorFormat("Fixed empty placeholder {0}", path);
						}
						else
						{
							Debug.LogErrorFormat("Has possible fix for placeholder {0}", path);
						}

						hasCandidat = true;

						break;
					}
				}
			}

			// Reached when no direct child named "Placeholder" carries a Text.
			if (!hasCandidat)
			{
				if (autoFix)
				{
					Debug.LogFormat("Could not fix empty placeholder {0}", path);
				}
				else
				{
					Debug.LogFormat("No fix for empty placeholder {0}", path);
				}
			}
		}
	}
}
