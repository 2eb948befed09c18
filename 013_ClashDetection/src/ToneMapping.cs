/*
 * Applies adaptive tone mapping as a camera image effect. Each frame OnRenderImage draws a
 * luminance image of the source into a 256x256 texture and averages it down by halves to 2x2.
 * CalculateAdaptation then blends that result into one of two 1x1 textures used in turn, so the
 * previous frame's value feeds the current one. The apply material maps the source to the
 * destination using that adapted value. Materials are created from the four shaders on first use,
 * and the 1x1 textures are created in Start.
 */
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu("Image Effects/Tone Mapping")]
public class ToneMapping : MonoBehaviour
{
	/// <summary>
	/// dK is clamped to this range before each adaptation pass.
	/// </summary>
	public const float minDeltaK = 0.001f;
	public const float maxDeltaK = 1f;

	public float dK = 0.001f;
	public float minimumK = 0.8f;
	public float maximumK = 1.2f;
	public float N = 0.5f;

	#region Shaders/Materials
	/// <summary>
	/// Index of the 1x1 texture that holds the latest adapted value; it flips between 0 and 1.
	/// </summary>
	private int curAdaptIndex = 0;
	public Shader shaderLum;
	private Material m_materialLum;

	public Shader shaderAverage;
	private Material m_materialAverage;

	public Shader shaderAdapt;
	private Material m_materialAdapt;

	public Shader shaderApply;
	private Material m_materialApply;

	protected Material materialLum
	{
		get
		{
			if (m_materialLum == null)
			{
				m_materialLum = new Material(shaderLum);
				// The material is hidden and not saved with the scene, so it lives until OnDestroy
				// destroys it.
				m_materialLum.hideFlags = HideFlags.HideAndDontSave;
			}
			return m_materialLum;
		}
	}
	protected Material materialAverage
	{
		get
		{
			if (m_materialAverage == null)
			{
				m_materialAverage = new Material(shaderAverage);
				m_materialAverage.hideFlags = HideFlags.HideAndDontSave;
			}
			return m_materialAverage;
		}
	}
	protected Material materialAdapt
	{
		get
		{
			if (m_materialAdapt == null)
			{
				m_materialAdapt = new Material(shaderAdapt);
				m_materialAdapt.hideFlags = HideFlags.HideAndDontSave;
			}
			return m_materialAdapt;
		}
	}
	public Material materialApply
	{
		get
		{
			if (m_materialApply == null)
			{
				m_materialApply = new Material(shaderApply);
				m_materialApply.hideFlags = HideFlags.HideAndDontSave;
			}
			return m_materialApply;
		}
	}
	#endregion

	public bool Supported
	{
		get
		{
			return shaderApply.isSupported &&
					shaderLum.isSupported &&
					shaderAverage.isSupported &&
					shaderAdapt.isSupported;
		}
	}

	void Start()
	{
		// If any shader is unsupported, the effect turns off before any resources are made.
		if (!Supported)
		{
			enabled = false;
			return;
		}

		InitializeResources();
	}

	private RenderTexture[] adaptRenderTex = new RenderTexture[2];
	void InitializeResources()
	{
		for (int i = 0; i < 2; i++)
		{
			if (adaptRenderTex[i] == null)
			{
				adaptRenderTex[i] = new RenderTexture(1, 1, 32);
				adaptRenderTex[i].hideFlags = HideFlags.HideAndDontSave;
			}
		}
	}
	void OnEnable() //enables this mono object
	{
		// Supported reads every shader, so it is checked only once all four are assigned.
		if (shaderApply != null && shaderLum != null && shaderAverage != null && shaderAdapt != null)
		{
			enabled = Supported;
		}
	}
	void OnDestroy()
	{
		for (int i = 0; i < 2; i++)
		{
			if (adaptRenderTex[i] != null)
			{
				DestroyImmediate(adaptRenderTex[i]);
				adaptRenderTex[i] = null;
			}
		}
		if (m_materialLum)
		{
			DestroyImmediate(m_materialLum);
		}
		if (m_materialAverage)
		{
			DestroyImmediate(m_materialAverage);
		}
		if (m_materialAdapt)
		{
			DestroyImmediate(m_materialAdapt);
		}
		if (m_materialApply)
		{
			DestroyImmediate(m_materialApply);
		}
	}

	void OnRenderImage(RenderTexture source, RenderTexture destination)
	{

		Camera camera = GetComponent<Camera>();
		RenderTexture temp1 = aux.TextureHelper.GetRenderTexture("ToneMapping average", true, 256, 256, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);

		materialLum.SetTexture("_MainTex", source);
		Graphics.SetRenderTarget(temp1);
		GL.PushMatrix();
		GL.LoadOrtho();
		materialLum.SetPass(0);
		GL.Begin(GL.QUADS);
		// When the camera renders into a texture, the quad samples only the camera's viewport rect
		// of the source, so the average ignores the rest of the image.
		if (camera.targetTexture != null)
		{
			Rect viewport = camera.rect;
			GL.TexCoord2(viewport.position.x, viewport.position.y); GL.Vertex3(0, 0, 0);
			GL.TexCoord2(viewport.position.x + viewport.size.x, viewport.position.y);
			GL.Vertex3(1, 0, 0);
			GL.TexCoord2(viewport.position.x + viewport.size.x, viewport.position.y + viewport.size.y);
			GL.Vertex3(1, 1, 0);
			GL.TexCoord2(viewport.position.x, viewport.position.y + viewport.size.y);
			GL.Vertex3(0, 1, 0);
		}
		else
		{
			GL.TexCoord2(0.0f, 0.0f); GL.Vertex3(0.0f, 0.0f, 0.0f);
			GL.TexCoord2(1.0f, 0.0f); GL.Vertex3(1.0f, 0.0f, 0.0f);
			GL.TexCoord2(1.0f, 1.0f); GL.Vertex3(1.0f, 1.0f, 0.0f);
			GL.TexCoord2(0.0f, 1.0f); GL.Vertex3(0.0f, 1.0f, 0.0f);
		}
		GL.End();
		GL.PopMatrix();

		// Each pass halves both sides and frees the previous level: 256 goes to 128, 64 and so on
		// down to 2, which takes seven averaging blits.
		while (temp1.width > 2 || temp1.height > 2)
		{
			int widthNext = temp1.width / 2;
			int heightNext = temp1.height / 2;
			RenderTexture temp2 = aux.TextureHelper.GetRenderTexture("ToneMapping temp", true, widthNext, heightNext, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
			Graphics.Blit(temp1, temp2, materialAverage);
			aux.TextureHelper.ReleaseRenderTexture(temp1);
			temp1 = temp2;
		}

		Texture adaptTex = CalculateAdaptation(temp1);
		materialApply.SetTexture("_AdaptTex", adaptTex);
		Graphics.Blit(source, destination, materialApply);
		// The reduced texture is released only after adaptation has read it.
		aux.TextureHelper.ReleaseRenderTexture(temp1);
	}
	private void saveTexture()
	{
		Texture2D texture2D = new Texture2D(256, 256, TextureFormat.RGB24, false);
		texture2D.ReadPixels(new Rect(0, 0, 256, 256), 0, 0);
		texture2D.Apply();

		byte[] bytes = texture2D.EncodeToPNG();
		using (var stream = System.IO.File.Create("E:/ToneMapping/averageTexture.png", bytes.Length))
		{
			stream.Write(bytes, 0, bytes.Length);
			stream.Close();
		}
	}

	private bool adaptationAnable = true;
	public bool AdaptationAnable
	{
		get
		{
			return adaptationAnable;
		}
		set
		{
			adaptationAnable = value;
		}
	}
	private Texture CalculateAdaptation(Texture averageTexture)
	{
		// With adaptation off, the last adapted value is reused unchanged.
		if (!adaptationAnable)
			return adaptRenderTex[curAdaptIndex];

		int prevAvaptIndex = curAdaptIndex;
		// The two textures ping-pong: reading index 0 writes 1, and the next frame reads 1 and
		// writes 0, so a blit never reads and writes the same texture.
		curAdaptIndex = (curAdaptIndex + 1) % 2;

		dK = Mathf.Clamp(dK, minDeltaK, maxDeltaK);

		materialAdapt.SetTexture("_AverageTex", averageTexture);
		// N, the clamped step dK and the two K bounds are packed into one vector for the adapt
		// shader.
		materialAdapt.SetVector("_Params", new Vector4(N, dK, minimumK, maximumK));

		Graphics.Blit(adaptRenderTex[prevAvaptIndex], adaptRenderTex[curAdaptIndex], materialAdapt);
		return adaptRenderTex[curAdaptIndex];
	}
}
