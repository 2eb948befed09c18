/*
 * Blinks a toggle on and off for a fixed short time in a coroutine. RefreshAnimation starts or
 * stops it so that it matches the node's ShouldBeAnimating result, and it uses IsRunning, which is
 * true while a coroutine handle is held.
 */
using UnityEngine;
using Coroutine = UnityEngine.Coroutine;

namespace V50
{
	public class NodeAnimation : MonoBehaviour
	{
		[SerializeField]
		private ui5.Toggle5 animateToggle;

		private Coroutine animateCoroutine;
		public bool IsRunning => animateCoroutine != null;

		private System.Collections.IEnumerator Animate(float duration, float delta)
		{
			const int maxColors = 2;
			var animationDuration = maxColors * delta;
			// With duration 0.6 and delta 0.13, each on/off cycle lasts 0.26, so count is
			// round(0.47 / 0.26) = 2, which makes five delta-long steps in all.
			var count = Mathf.RoundToInt((duration - delta) / animationDuration);

			animateToggle.SetState(true);

			for (int i = 0; i < count; ++i)
			{
				yield return new WaitForSeconds(delta);
				animateToggle.SetState(false);

				yield return new WaitForSeconds(delta);
				animateToggle.SetState(true);
			}

			yield return new WaitForSeconds(delta);
			animateToggle.SetState(false);

			// Clearing the handle makes IsRunning false, so a later RefreshAnimation can start the
			// animation again.
			animateCoroutine = null;
		}

		public void StartIt()
		{
			// Stopping first means a restart never leaves two coroutines toggling the same
			// element.
			StopIt();
			animateCoroutine = StartCoroutine(Animate(duration: 0.6f, delta: 0.13f));
		}

		public void StopIt()
		{
			if (animateCoroutine != null)
			{
				StopCoroutine(animateCoroutine);
				animateCoroutine = null;
			}

			animateToggle.SetState(false);
		}

		public static void RefreshAnimation(ObjectsTreeNode node, NodeAnimation animation)
		{
			var condition = node.ShouldBeAnimating();

			if (condition != animation.IsRunning)
			{
				if (condition)
				{
					animation.StartIt();
				}
				else
				{
					animation.StopIt();
				}
			}
		}
	}
}
