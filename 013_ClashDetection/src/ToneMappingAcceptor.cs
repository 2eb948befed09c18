/*
 * Runs a ToneMapping component's apply material over this camera's image, so a second camera
 * shares the same adapted result. With no donor set, the image is copied unchanged.
 */
using UnityEngine;

public class ToneMappingAcceptor : MonoBehaviour
{
	private ToneMapping donor;

	protected Material materialApply
	{
		get
		{
			if (donor != null)
			{
				return donor.materialApply;
			}
			return null;
		}
	}

	public void Init(ToneMapping donor)
	{
		this.donor = donor;
	}

	void OnRenderImage(RenderTexture source, RenderTexture destination)
	{
		if (materialApply != null)
		{
			Graphics.Blit(source, destination, materialApply);
			return;
		}

		Graphics.Blit(source, destination);
	}
}
