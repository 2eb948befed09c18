using aux;
using UnityEngine;
using ui5;
using UnityEngine.UI;
using static ralveto.Project;

/// <summary>
/// Renders one user entry as a button labelled with the user's full name or e-mail. It shows
/// selection through the animator state and positions itself from the y offset passed to Repaint.
/// </summary>
public class PickUserView : MonoBehaviour, IView5
{
	[SerializeField] RectTransform rect;
	[SerializeField] MultiStateAnimator multistate;
	public TextButton5 btn;
	[System.NonSerialized] public TeamUser user;

	public bool reparentOnRecycle
	{
		get { return true; }
	}

	public void ResetEvents()
	{
		btn.onClick.RemoveAllListeners();
	}

	public void Repaint(float y)
	{
		rect.anchoredPosition = new Vector2(0, -y);
	}

	/// <summary>
	/// The game object name and the button label both come from FullNameOrEmail; state 1 means
	/// selected.
	/// </summary>
	public void Refresh(TeamUser pUser, bool selected = false)
	{
		user = pUser;
		
		gameObject.name = $"{user.FullNameOrEmail()}";

		btn.text = user.FullNameOrEmail();
		
		multistate.SetState( selected ? 1 : 0);
	}
}
