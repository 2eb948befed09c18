using System;
using UnityEngine;
using aux;

namespace view360
{
	/// <summary>
	/// Crops an equirectangular image to a 2:1 aspect within size limits, using a GPU pass.
	/// </summary>
	public class View360TextureProcessor : MonoBehaviour
	{
		public static View360TextureProcessor Instance => Singleton<View360TextureProcessor>.Instance;
		[SerializeField]
		private Material renderMat;

		[SerializeField]
		[Range(0, 50)]
		private float blendXFactor = 15;
		[SerializeField]
		[Range(0, 50)]
		private float blendYFactor = 15;

		private const float VIEW_360_TEXTURE_ASPECT = 2f;

		// Generates a texture of width <= maxWidth and height <= maxHeight from an equirect. texture of any size,
		// apllying the ideal aspect ratio of 2:1 for View360
		public Texture ProcessTexture(Texture sourceTex, int maxWidth, int maxHeight)
		{
			// Based on:
			// https://forum.unity.com/threads/applying-a-shader-to-a-texture-in-unity-runtime.283134

			Vector2Int sourceSize = new Vector2Int(sourceTex.width, sourceTex.height);
			// This is never larger than the source in either axis, since a 2:1 crop only trims the
			// longer side.
			Vector2Int targetSize = GetTargetTextureSize(sourceSize, maxWidth, maxHeight);

			// No need to process the image since it already has the smallest possible aspect ratio for View360
			if (sourceTex.width == targetSize.x && sourceTex.height == targetSize.y)
			{
				return sourceTex;
			}

			Vector4 UVs = GetUVs(sourceSize, targetSize);
			return Draw(sourceTex, targetSize, UVs);
		}

		/// <summary>
		/// For example, a 5000x2000 source becomes 4000x2000, and with a maximum width of 2048 it
		/// becomes 2048x1024.
		/// </summary>
		private Vector2Int GetTargetTextureSize(Vector2Int sourceSize, int maxWidth, int maxHeight)
		{
			const float aspect = VIEW_360_TEXTURE_ASPECT;
			int sourceWidth = sourceSize.x;
			int sourceHeight = sourceSize.y;
			int width = sourceWidth;
			int height = sourceHeight;

			// Force a ideal aspect ratio, limited by the images size
			float currentAspect = 1f * sourceWidth / sourceHeight;
			if (!Mathf.Approximately(currentAspect, aspect))
			{
				// Currently, aspect > 2:1
				if (currentAspect > aspect)
				{
					width = Convert.ToInt32(height * aspect);
				}
				// Currently, aspect < 2:1
				else
				{
					height = Convert.ToInt32(width / aspect);
				}
			}

			// Scale down the image for it not to exceed the recommended limit (maximum recommended for CardBoard)
			if (width > maxWidth)
			{
				width = maxWidth;
				height = Convert.ToInt32(width / aspect);
			}
			// Checked separately, since the height may still exceed its limit after the width was scaled down
			if (height > maxHeight)
			{
				height = maxHeight;
				width = Convert.ToInt32(aspect * height);
			}

			return new Vector2Int(width, height);
		}

		private Vector4 GetUVs(Vector2Int sourceSize, Vector2Int targetSize) {
			// Calculate and apply the UV offsets so that we only draw the central square,
			// making the image exactly as it is when seen on the sphere.

			// Maps the source size to the [0,1] region of the SubTexture processing,
			// taking scale into account. It is the complement of the shader operation,
			// that transforms the [0,1] range into the same scale as the source.
			float sourceScaleX = 1f * sourceSize.x / targetSize.x;
			float sourceScaleY = 1f * sourceSize.y / targetSize.y;

			// Inverts due to swapping after the scaling
			float scale = Mathf.Min(sourceScaleX, sourceScaleY);
			float uOffset = sourceScaleX / scale;
			float vOffset = sourceScaleY / scale;

			// Stored as scale and offset for _MainTex_ST, and the offset centres the crop. The
			// axes are swapped to match the shader.
			return new Vector4(
				/* x */ vOffset,
				/* y */ uOffset,
				/* z */ (1f - vOffset) / 2,
				/* w */ (1f - uOffset) / 2
			);
		}

		private RenderTexture Draw(Texture sourceTex, Vector2Int targetSize, Vector4 UVs)
		{
			// Store the previously active RenderTexture to restore later
			var activeRenderTexture = RenderTexture.active;

			// Create the RenderTexture we will draw to
			sourceTex.wrapMode = TextureWrapMode.Clamp; // To avoid black edges
			var rt = TextureHelper.GetRenderTexture(
				typeof(View360TextureProcessor).Name,
				true,
				targetSize.x,
				targetSize.y
			);

			// Set up current texture and scaling and smoothing on GPU
			renderMat.SetTexture("_MainTex", sourceTex);
			renderMat.SetVector("_MainTex_ST", UVs);

			// Blend strength is divided by the cube of the tiling scale, so it weakens as more of
			// the axis is kept.
			renderMat.SetFloat("_BlendX", blendXFactor / Mathf.Pow(UVs.x, 3));
			renderMat.SetFloat("_BlendY", blendYFactor / Mathf.Pow(UVs.y, 3));

			// Render the alpha texture onto the RenderTexture
			RenderTexture.active = rt;
			GL.PushMatrix();
			GL.LoadOrtho();
			// Set to match the quad's winding, and turned back off right after so later rendering
			// is unaffected.
			GL.invertCulling = true;

			renderMat.SetPass(0);
			GL.Begin(GL.QUADS);
			GL.MultiTexCoord2(0, 0, 0);
			GL.Vertex3(0, 0, 0);
			GL.MultiTexCoord2(0, 1, 0);
			GL.Vertex3(1, 0, 0);
			GL.MultiTexCoord2(0, 1, 1);
			GL.Vertex3(1, 1, 1);
			GL.MultiTexCoord2(0, 0, 1);
			GL.Vertex3(0, 1, 0);
			GL.End();

			GL.invertCulling = false;
			GL.PopMatrix();

			// Restore the previously used active RenderTexture
			RenderTexture.active = activeRenderTexture;

			return rt;
		}
	}
}
