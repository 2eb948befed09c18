using UnityEngine;

/// <summary>
/// Clips the scene with the plane through this object's position, facing along its up vector.
/// </summary>
public class ManualClippingPlane : MonoBehaviour
{
  [SerializeField] private bool penabled;

  bool lastEnabled;

  // Start is called before the first frame update
  void Start()
  {
    lastEnabled = penabled;
  }

  // Update is called once per frame
  void Update()
  {
    if (SceneBuilder.Instance == null)
    {
      return;
    }

    // Switching the flag off turns the section clipping this plane set off again.
    if (lastEnabled && !penabled)
    {
      SceneBuilder.Instance.DisableSectionClipping(false);
    }

    lastEnabled = penabled;


    if (penabled)
    {
      Vector3 normal = base.gameObject.transform.up;
      // The plane's constant is minus the dot product of the position and the normal, so the plane
      // passes through the object.
      SceneBuilder.Instance.SetClippingPlane(normal, -Vector3.Dot(base.gameObject.transform.position, normal), false);

      // A render refresh is requested each frame while enabled. DisableScreenshot throttles the
      // actual refreshes.
      DisableScreenshot.Call();
    }
  }
}
