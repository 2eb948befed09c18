// New in the build: written from its callers (the sheet view, the camera share, the markup screenshot): an empty
// component that objects which are not MonoBehaviours put on a GameObject to run their coroutines.
using UnityEngine;

public class DummyCoroutineHolder : MonoBehaviour
{
}
