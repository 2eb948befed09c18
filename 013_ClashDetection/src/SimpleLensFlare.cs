/*
 * Draws a tinted quad two units toward the directional light as a flare. The quad is hidden when
 * scene geometry lies between this object and the light, or when realtime shadows are off.
 */
using UnityEngine;
using aux;

public class SimpleLensFlare : MonoBehaviour
{
	private GameObject go;
	public Light dirLight;
	private MeshRenderer mr;
	public Material flareMat;
	private Vector3 shift;

	void Start()
	{
		go = GameObject.CreatePrimitive(PrimitiveType.Quad);
		Collider col = go.GetComponent<Collider>();
		if (col != null)
		{
			col.enabled = false;
			// The collider is removed so the quad takes no part in physics.
			Destroy(col);
		}
		mr = go.GetComponent<MeshRenderer>();
		mr.material = flareMat;
	}

	void LateUpdate()
	{
		if (SceneBuilder.Instance != null && Singleton<SettingsService>.Instance.CurrentSettings.AreRealtimeShadowsSetByUserEnabled)
		{
			Color newCol = dirLight.color;
			newCol.a = 0.3f;
			mr.material.SetColor("_TintColor", newCol);

			shift = dirLight.transform.rotation * new Vector3(0, 0, -2); //-x -> right

			// The flare fades with the sun's elevation: a ToSun.y of -0.02 or lower gives 0, 0.03
			// or higher gives 1, and 0.005 gives 0.5.
			float shiftMultiplier = (SceneBuilder.Instance.ToSun.y + 0.02f) * 20;

			if (shiftMultiplier > 1)
				shiftMultiplier = 1;
			if (shiftMultiplier < 0)
				shiftMultiplier = 0;


			go.transform.localScale = Vector3.one * 2 * dirLight.intensity * shiftMultiplier;
			go.transform.position = transform.position + shift;
			go.transform.localRotation = Quaternion.LookRotation(shift);


			Ray ray = new Ray(transform.position, shift);
			// A hit along the ray toward the light means the light is blocked, so the flare is
			// hidden.
			if (SceneBuilder.Instance.Raycast(ray, out _, true))
			{
				mr.enabled = false;
				return;
			}
			else
				mr.enabled = true;
			return;
		}

		mr.enabled = false;
	}
}
