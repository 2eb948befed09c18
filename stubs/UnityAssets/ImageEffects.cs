// Stand-in for the image effects of Unity's Standard Assets that the viewer's 3D camera carries
// (screen-space ambient occlusion, edge detection by normals). Rendering is the engine's; here they
// are components that can be found on a camera and switched on and off.
using UnityEngine;

public class SSAOEffect : MonoBehaviour
{
}

public class EdgeDetectEffectNormals : MonoBehaviour
{
}
