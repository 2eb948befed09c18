// Stand-in for the Unity engine (UnityEngine): textures (with pixel buffers), render textures, materials,
// shaders, sprites, meshes, renderers, lights, cameras (real projection maths), GL and Graphics.
// There is no GPU here: drawing calls change nothing, pixel data lives in managed arrays.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	/// <summary>
	/// Imitates Unity's rendering types so that code using textures, materials, meshes and cameras
	/// runs without the engine. Pixels live in Color32 arrays stored bottom row first, kept in
	/// internal fields. Texture2D.ReadPixels, Graphics.Blit and ImageConversion read each other's
	/// arrays directly, and RenderTexture.active is the shared state that links them. Material and
	/// MaterialPropertyBlock store their values in dictionaries keyed by Shader.PropertyToID.
	/// </summary>
	public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
	public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
	public enum TextureFormat
	{
		Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14,
		RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
		PVRTC_RGB2 = 30, PVRTC_RGBA2 = 31, PVRTC_RGB4 = 32, PVRTC_RGBA4 = 33,
	}
	public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, DefaultHDR = 9, RFloat = 14 }
	public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
	public enum VRTextureUsage { None = 0, OneEye = 1, TwoEyes = 2 }
	[Flags] public enum RenderTextureMemoryless { None = 0, Color = 1, Depth = 2, MSAA = 4 }
	[Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
	public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
	public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
	public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
	public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

	public class Texture : Object
	{
		internal int m_Width, m_Height;

		public virtual int width { get => m_Width; set => m_Width = value; }
		public virtual int height { get => m_Height; set => m_Height = value; }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
		public TextureWrapMode wrapMode { get; set; }
		/// <summary>
		/// Always gives IntPtr.Zero here, whereas Unity returns the pointer to the graphics API
		/// texture.
		/// </summary>
		public IntPtr GetNativeTexturePtr() => IntPtr.Zero;
	}

	public sealed class Texture2D : Texture
	{
		internal Color32[] m_Pixels;

		public TextureFormat format { get; private set; }

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
		{
			m_Width = width;
			m_Height = height;
			format = textureFormat;
			m_Pixels = new Color32[width * height];
			var blank = new Color32(205, 205, 205, 205);
			for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = blank;
		}

		/// <summary>
		/// nativeTex is ignored: the result is a new blank texture of its own, whereas Unity wraps
		/// the given native texture.
		/// </summary>
		public static Texture2D CreateExternalTexture(int width, int height, TextureFormat format, bool mipChain, bool linear, IntPtr nativeTex) =>
			new Texture2D(width, height, format, mipChain, linear);

		public Color GetPixel(int x, int y)
		{
			x = wrapMode == TextureWrapMode.Repeat ? ((x % m_Width) + m_Width) % m_Width : Mathf.Clamp(x, 0, m_Width - 1);
			y = wrapMode == TextureWrapMode.Repeat ? ((y % m_Height) + m_Height) % m_Height : Mathf.Clamp(y, 0, m_Height - 1);
			return m_Pixels[y * m_Width + x];
		}
		public void SetPixel(int x, int y, Color color)
		{
			if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
			m_Pixels[y * m_Width + x] = color;
		}
		public Color[] GetPixels() => Array.ConvertAll(m_Pixels, c => (Color)c);
		public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
		{
			var r = new Color[blockWidth * blockHeight];
			for (int j = 0; j < blockHeight; j++)
				for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = m_Pixels[(y + j) * m_Width + x + i];
			return r;
		}
		public void SetPixels(Color[] colors)
		{
			if (colors.Length != m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
			for (int i = 0; i < colors.Length; i++) m_Pixels[i] = colors[i];
		}
		public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
		{
			for (int j = 0; j < blockHeight; j++)
				for (int i = 0; i < blockWidth; i++) m_Pixels[(y + j) * m_Width + x + i] = colors[j * blockWidth + i];
		}
		public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();
		public void SetPixels32(Color32[] colors)
		{
			if (colors.Length != m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
			Array.Copy(colors, m_Pixels, colors.Length);
		}
		/// <summary>
		/// Apply does nothing here, because the pixel array is the only copy; in Unity it uploads
		/// to the GPU, and makeNoLongerReadable true makes later pixel reads fail, which never
		/// happens in this stub.
		/// </summary>
		public void Apply() { }
		public void Apply(bool updateMipmaps) { }
		public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

		public bool Resize(int width, int height)
		{
			m_Width = width;
			m_Height = height;
			m_Pixels = new Color32[width * height];
			return true;
		}
		public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
		{
			this.format = format;
			return Resize(width, height);
		}

		// Reads from RenderTexture.active (or the screen, which is blank here) into this texture.
		public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
		{
			var rt = RenderTexture.active;
			for (int j = 0; j < (int)source.height; j++)
				for (int i = 0; i < (int)source.width; i++)
				{
					int sx = (int)source.x + i, sy = (int)source.y + j, dx = destX + i, dy = destY + j;
					if (dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
					Color32 c = new Color32(0, 0, 0, 255);
					if (rt != null && sx >= 0 && sy >= 0 && sx < rt.width && sy < rt.height) c = rt.m_Pixels[sy * rt.width + sx];
					m_Pixels[dy * m_Width + dx] = c;
				}
		}

		/// <summary>
		/// Only RGB24, ARGB32 and BGRA32 get their own byte order; every other format, float,
		/// 16-bit and compressed ones included, is written as 4 bytes RGBA per pixel, and
		/// LoadRawTextureData reads it back the same way, unlike Unity, which uses each format's
		/// real layout.
		/// </summary>
		public byte[] GetRawTextureData()
		{
			int bpp = BytesPerPixel;
			var data = new byte[m_Pixels.Length * bpp];
			for (int i = 0; i < m_Pixels.Length; i++)
			{
				var c = m_Pixels[i];
				switch (format)
				{
					case TextureFormat.RGB24: data[i * 3] = c.r; data[i * 3 + 1] = c.g; data[i * 3 + 2] = c.b; break;
					case TextureFormat.ARGB32: data[i * 4] = c.a; data[i * 4 + 1] = c.r; data[i * 4 + 2] = c.g; data[i * 4 + 3] = c.b; break;
					case TextureFormat.BGRA32: data[i * 4] = c.b; data[i * 4 + 1] = c.g; data[i * 4 + 2] = c.r; data[i * 4 + 3] = c.a; break;
					default: data[i * 4] = c.r; data[i * 4 + 1] = c.g; data[i * 4 + 2] = c.b; data[i * 4 + 3] = c.a; break;
				}
			}
			return data;
		}
		public void LoadRawTextureData(byte[] data)
		{
			int bpp = BytesPerPixel;
			if (data.Length < m_Pixels.Length * bpp) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
			for (int i = 0; i < m_Pixels.Length; i++)
				switch (format)
				{
					case TextureFormat.RGB24: m_Pixels[i] = new Color32(data[i * 3], data[i * 3 + 1], data[i * 3 + 2], 255); break;
					case TextureFormat.ARGB32: m_Pixels[i] = new Color32(data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3], data[i * 4]); break;
					case TextureFormat.BGRA32: m_Pixels[i] = new Color32(data[i * 4 + 2], data[i * 4 + 1], data[i * 4], data[i * 4 + 3]); break;
					default: m_Pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]); break;
				}
		}
		public void LoadRawTextureData(IntPtr data, int size)
		{
			var bytes = new byte[size];
			System.Runtime.InteropServices.Marshal.Copy(data, bytes, 0, size);
			LoadRawTextureData(bytes);
		}
		// Raw data of one mip level, as LoadRawTextureData reads it; only level 0 is kept here.
		public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
		{
			// Levels above 0 are dropped silently here, whereas Unity stores them in the texture's
			// mip chain.
			if (mipLevel != 0) return;
			int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
			var bytes = new byte[(data.Length - sourceDataStartIndex) * size];
			Buffer.BlockCopy(data, sourceDataStartIndex * size, bytes, 0, bytes.Length);
			LoadRawTextureData(bytes);
		}
		int BytesPerPixel => format == TextureFormat.RGB24 ? 3 : 4;

		public byte[] EncodeToPNG() => ImageConversion.EncodeToPNG(this);
		public byte[] EncodeToJPG() => ImageConversion.EncodeToJPG(this, 75);
		public byte[] EncodeToJPG(int quality) => ImageConversion.EncodeToJPG(this, quality);
		public bool LoadImage(byte[] data) => ImageConversion.LoadImage(this, data, false);
		public bool LoadImage(byte[] data, bool markNonReadable) => ImageConversion.LoadImage(this, data, markNonReadable);
	}

	// PNG/JPEG through System.Drawing; Unity rows run bottom-up, bitmaps top-down.
	public static class ImageConversion
	{
		public static byte[] EncodeToPNG(this Texture2D tex) => Encode(tex, System.Drawing.Imaging.ImageFormat.Png, 0);
		public static byte[] EncodeToJPG(this Texture2D tex, int quality) => Encode(tex, System.Drawing.Imaging.ImageFormat.Jpeg, quality);
		public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);

		static byte[] Encode(Texture2D tex, System.Drawing.Imaging.ImageFormat fmt, int quality)
		{
			using (var bmp = new System.Drawing.Bitmap(tex.width, tex.height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
			{
				for (int y = 0; y < tex.height; y++)
					for (int x = 0; x < tex.width; x++)
					{
						var c = tex.m_Pixels[y * tex.width + x];
						bmp.SetPixel(x, tex.height - 1 - y, System.Drawing.Color.FromArgb(c.a, c.r, c.g, c.b));
					}
				using (var ms = new MemoryStream())
				{
					if (fmt.Equals(System.Drawing.Imaging.ImageFormat.Jpeg))
					{
						var codec = Array.Find(System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders(), e => e.FormatID == fmt.Guid);
						var ps = new System.Drawing.Imaging.EncoderParameters(1);
						ps.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
						bmp.Save(ms, codec, ps);
					}
					else bmp.Save(ms, fmt);
					return ms.ToArray();
				}
			}
		}

		public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
		/// <summary>
		/// markNonReadable is ignored here; in Unity true leaves the texture unreadable from script
		/// after loading.
		/// </summary>
		public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
		{
			try
			{
				using (var ms = new MemoryStream(data))
				using (var bmp = new System.Drawing.Bitmap(ms))
				{
					tex.Resize(bmp.Width, bmp.Height);
					for (int y = 0; y < bmp.Height; y++)
						for (int x = 0; x < bmp.Width; x++)
						{
							var c = bmp.GetPixel(x, bmp.Height - 1 - y);
							tex.m_Pixels[y * bmp.Width + x] = new Color32(c.R, c.G, c.B, c.A);
						}
					return true;
				}
			}
			catch (ArgumentException)
			{
				// the engine shows a red "?" texture of 8x8 for data it cannot decode
				tex.Resize(8, 8);
				for (int i = 0; i < 64; i++) tex.m_Pixels[i] = new Color32(255, 0, 0, 255);
				return false;
			}
		}
	}

	public class RenderTexture : Texture
	{
		internal Color32[] m_Pixels;
		bool m_Created;

		public static RenderTexture active { get; set; }

		public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
		{
			m_Width = width;
			m_Height = height;
			this.depth = depth;
			this.format = format;
			m_Pixels = new Color32[width * height];
		}

		public int depth { get; set; }
		public RenderTextureFormat format { get; set; }
		public int antiAliasing { get; set; } = 1;
		public VRTextureUsage vrUsage { get; set; }
		public RenderTextureMemoryless memorylessMode { get; set; }
		public override int width { get => m_Width; set { m_Width = value; m_Pixels = new Color32[m_Width * m_Height]; } }
		public override int height { get => m_Height; set { m_Height = value; m_Pixels = new Color32[m_Width * m_Height]; } }

		/// <summary>
		/// Create only sets a flag and Release only clears it; the pixel array exists from
		/// construction, whereas Unity allocates and frees GPU memory here.
		/// </summary>
		public bool Create() { m_Created = true; return true; }
		public bool IsCreated() => m_Created;
		public void Release() { m_Created = false; }
		public void DiscardContents() { }

		public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0);
		public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default);
		public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
		public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => GetTemporary(width, height, depthBuffer, format, readWrite, 1);
		public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing) =>
			GetTemporary(width, height, depthBuffer, format, readWrite, antiAliasing, RenderTextureMemoryless.None, VRTextureUsage.None);
		public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing, RenderTextureMemoryless memorylessMode, VRTextureUsage vrUsage) =>
			GetTemporary(width, height, depthBuffer, format, readWrite, antiAliasing, memorylessMode, vrUsage, false);
		/// <summary>
		/// Every call builds a new RenderTexture and useDynamicScale is ignored; Unity reuses
		/// textures from a pool, while ReleaseTemporary here only clears the created flag and
		/// returns nothing to a pool.
		/// </summary>
		public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing, RenderTextureMemoryless memorylessMode, VRTextureUsage vrUsage, bool useDynamicScale)
		{
			var rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing, memorylessMode = memorylessMode, vrUsage = vrUsage };
			rt.Create();
			return rt;
		}
		public static void ReleaseTemporary(RenderTexture temp) { temp?.Release(); }
	}

	public class Shader : Object
	{
		static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
		static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
		static readonly HashSet<string> globalKeywords = new HashSet<string>();

		Shader(string name) { this.name = name; }

		// Every shader the code names is taken as built in: a named shader object, with no program.
		public static Shader Find(string name) => name == null ? null : new Shader(name);

		/// <summary>
		/// isSupported is always true and renderQueue always 2000 here, whatever the name; Unity
		/// reads both from the shader, and its Find returns the same object for a name, while here
		/// each call makes a new one.
		/// </summary>
		public bool isSupported => true;
		public int renderQueue => 2000;

		public static int PropertyToID(string name)
		{
			lock (ids)
			{
				if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
				return id;
			}
		}
		public static void SetGlobalFloat(string name, float value) => globals[PropertyToID(name)] = value;
		public static void SetGlobalFloat(int nameID, float value) => globals[nameID] = value;
		public static void SetGlobalInt(string name, int value) => globals[PropertyToID(name)] = (float)value;
		public static void SetGlobalInt(int nameID, int value) => globals[nameID] = (float)value;
		public static void SetGlobalTexture(string name, Texture value) => globals[PropertyToID(name)] = value;
		public static void EnableKeyword(string keyword) => globalKeywords.Add(keyword);
		public static void DisableKeyword(string keyword) => globalKeywords.Remove(keyword);
	}

	public class Material : Object
	{
		readonly Dictionary<int, object> props = new Dictionary<int, object>();
		HashSet<string> keywords = new HashSet<string>();
		int m_RenderQueue = -1;

		public Material(Shader shader) { this.shader = shader; name = ""; }
		public Material(Material source)
		{
			shader = source.shader;
			name = source.name;
			props = new Dictionary<int, object>(source.props);
			keywords = new HashSet<string>(source.keywords);
			m_RenderQueue = source.m_RenderQueue;
		}

		public Shader shader { get; set; }
		public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : shader != null ? shader.renderQueue : 2000; set => m_RenderQueue = value; }
		public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
		public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

		T Get<T>(int id, T fallback) => props.TryGetValue(id, out var v) && v is T t ? t : fallback;

		/// <summary>
		/// True here only for properties set on this material or copied from its source material;
		/// Unity checks the properties the shader declares, whether set or not.
		/// </summary>
		public bool HasProperty(string name) => props.ContainsKey(Shader.PropertyToID(name));
		public bool HasProperty(int nameID) => props.ContainsKey(nameID);
		public void SetFloat(string name, float value) => props[Shader.PropertyToID(name)] = value;
		public void SetFloat(int nameID, float value) => props[nameID] = value;
		public float GetFloat(string name) => Get(Shader.PropertyToID(name), 0f);
		public float GetFloat(int nameID) => Get(nameID, 0f);
		public void SetInt(string name, int value) => SetFloat(name, value);
		public void SetInt(int nameID, int value) => SetFloat(nameID, value);
		public int GetInt(string name) => (int)GetFloat(name);
		public void SetColor(string name, Color value) => props[Shader.PropertyToID(name)] = value;
		public void SetColor(int nameID, Color value) => props[nameID] = value;
		public Color GetColor(string name) => Get(Shader.PropertyToID(name), Color.white);
		public Color GetColor(int nameID) => Get(nameID, Color.white);
		public void SetVector(string name, Vector4 value) => props[Shader.PropertyToID(name)] = value;
		public void SetVector(int nameID, Vector4 value) => props[nameID] = value;
		public Vector4 GetVector(string name) => Get(Shader.PropertyToID(name), Vector4.zero);
		public Matrix4x4 GetMatrix(string name) => Get(Shader.PropertyToID(name), Matrix4x4.identity);
		public void SetTexture(string name, Texture value) => props[Shader.PropertyToID(name)] = value;
		public void SetTexture(int nameID, Texture value) => props[nameID] = value;
		public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
		public Texture GetTexture(int nameID) => Get<Texture>(nameID, null) ?? (m_Placeholder ? (Texture)(props[nameID] = new Texture2D(1, 1)) : null);
		internal bool m_Placeholder; // a missing material asset (Resources.Load): its textures are blank ones
		public void SetTextureOffset(string name, Vector2 value) => props[Shader.PropertyToID(name + "_ST.offset")] = value;
		public Vector2 GetTextureOffset(string name) => Get(Shader.PropertyToID(name + "_ST.offset"), Vector2.zero);
		public void SetTextureScale(string name, Vector2 value) => props[Shader.PropertyToID(name + "_ST.scale")] = value;
		public Vector2 GetTextureScale(string name) => Get(Shader.PropertyToID(name + "_ST.scale"), Vector2.one);
		public void EnableKeyword(string keyword) => keywords.Add(keyword);
		public void DisableKeyword(string keyword) => keywords.Remove(keyword);
		/// <summary>
		/// Always reports success and prepares nothing, whereas Unity activates that shader pass
		/// for the following GL drawing.
		/// </summary>
		public bool SetPass(int pass) => true;
	}

	public sealed class MaterialPropertyBlock
	{
		readonly Dictionary<int, object> props = new Dictionary<int, object>();
		public void SetFloat(string name, float value) => props[Shader.PropertyToID(name)] = value;
		public void SetFloat(int nameID, float value) => props[nameID] = value;
		public void SetColor(string name, Color value) => props[Shader.PropertyToID(name)] = value;
		public void SetColor(int nameID, Color value) => props[nameID] = value;
		public void SetVector(string name, Vector4 value) => props[Shader.PropertyToID(name)] = value;
		public void SetTexture(string name, Texture value) => props[Shader.PropertyToID(name)] = value;
		public void Clear() => props.Clear();
		public bool isEmpty => props.Count == 0;
	}

	public sealed class Sprite : Object
	{
		Sprite() { }

		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }
		public Vector2 pivot { get; private set; }
		public float pixelsPerUnit { get; private set; }
		public Vector4 border { get; private set; }
		public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

		// The pivot is given relative to the rect (0..1) and kept in pixels.
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
			new Sprite { texture = texture, rect = rect, pivot = new Vector2(rect.width * pivot.x, rect.height * pivot.y), pixelsPerUnit = pixelsPerUnit };
	}

	public sealed class Mesh : Object
	{
		Vector3[] m_Vertices = new Vector3[0];
		readonly List<int[]> m_Indices = new List<int[]> { new int[0] };
		readonly List<MeshTopology> m_Topology = new List<MeshTopology> { MeshTopology.Triangles };

		public Mesh() { }

		public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
		public int vertexCount => m_Vertices.Length;
		public Vector3[] normals { get; set; } = new Vector3[0];
		public Vector4[] tangents { get; set; } = new Vector4[0];
		public Vector2[] uv { get; set; } = new Vector2[0];
		public Vector2[] uv2 { get; set; } = new Vector2[0];
		public Color[] colors { get; set; } = new Color[0];
		public Color32[] colors32 { get; set; } = new Color32[0];
		public Bounds bounds { get; set; }
		public int[] triangles
		{
			get
			{
				var all = new List<int>();
				for (int i = 0; i < m_Indices.Count; i++) if (m_Topology[i] == MeshTopology.Triangles) all.AddRange(m_Indices[i]);
				return all.ToArray();
			}
			set
			{
				subMeshCount = 1;
				m_Indices[0] = (int[])value.Clone();
				m_Topology[0] = MeshTopology.Triangles;
			}
		}
		public int subMeshCount
		{
			get => m_Indices.Count;
			set
			{
				while (m_Indices.Count < value) { m_Indices.Add(new int[0]); m_Topology.Add(MeshTopology.Triangles); }
				while (m_Indices.Count > value && m_Indices.Count > 1) { m_Indices.RemoveAt(m_Indices.Count - 1); m_Topology.RemoveAt(m_Topology.Count - 1); }
			}
		}

		public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true);
		public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
		{
			if (submesh >= subMeshCount) subMeshCount = submesh + 1;
			m_Indices[submesh] = (int[])indices.Clone();
			m_Topology[submesh] = topology;
			if (calculateBounds) RecalculateBounds();
		}
		public int[] GetIndices(int submesh) => (int[])m_Indices[submesh].Clone();
		public int[] GetTriangles(int submesh) => GetIndices(submesh);
		public MeshTopology GetTopology(int submesh) => m_Topology[submesh];

		public void RecalculateBounds()
		{
			if (m_Vertices.Length == 0) { bounds = new Bounds(); return; }
			var b = new Bounds(m_Vertices[0], Vector3.zero);
			foreach (var v in m_Vertices) b.Encapsulate(v);
			bounds = b;
		}
		public void RecalculateNormals()
		{
			var n = new Vector3[m_Vertices.Length];
			var tri = triangles;
			for (int i = 0; i + 2 < tri.Length; i += 3)
			{
				var a = m_Vertices[tri[i]]; var b = m_Vertices[tri[i + 1]]; var c = m_Vertices[tri[i + 2]];
				var fn = Vector3.Cross(b - a, c - a);
				n[tri[i]] += fn; n[tri[i + 1]] += fn; n[tri[i + 2]] += fn;
			}
			for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
			normals = n;
		}
		/// <summary>
		/// Does nothing here, so the mesh stays readable even with markNoLongerReadable true,
		/// unlike Unity.
		/// </summary>
		public void UploadMeshData(bool markNoLongerReadable) { }
		public void Clear() => Clear(true);
		public void Clear(bool keepVertexLayout)
		{
			m_Vertices = new Vector3[0];
			normals = new Vector3[0]; tangents = new Vector4[0]; uv = new Vector2[0]; uv2 = new Vector2[0];
			colors = new Color[0]; colors32 = new Color32[0];
			subMeshCount = 1;
			m_Indices[0] = new int[0];
		}
	}

	public sealed class MeshFilter : Component
	{
		Mesh m_Mesh;
		public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
		// reading .mesh gives this filter its own copy, as the engine does
		public Mesh mesh
		{
			get
			{
				if (m_Mesh == null) m_Mesh = new Mesh();
				return m_Mesh;
			}
			set => m_Mesh = value;
		}
	}

	public class Renderer : Component
	{
		Material[] m_Materials = new Material[0];

		public bool enabled { get; set; } = true;
		public bool receiveShadows { get; set; } = true;
		public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
		public int sortingOrder { get; set; }
		/// <summary>
		/// Checks only enabled and active here; Unity makes it true only while some camera actually
		/// sees the renderer.
		/// </summary>
		public bool isVisible => enabled && gameObject.activeInHierarchy;
		public Bounds bounds
		{
			get
			{
				var mf = GetComponent<MeshFilter>();
				if (mf == null || mf.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
				var lb = mf.sharedMesh.bounds;
				var m = transform.localToWorldMatrix;
				var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
				for (int i = 0; i < 8; i++)
					b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1))));
				return b;
			}
		}
		public Material sharedMaterial
		{
			get => m_Materials.Length > 0 ? m_Materials[0] : null;
			set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
		}
		public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value.Clone(); }
		// reading .material gives this renderer its own instance of the shared material (a renderer with none: a blank one)
		public Material material
		{
			get
			{
				var m = sharedMaterial;
				if (m == null) { m = new Material((Shader)null); instanced.Add(m); sharedMaterial = m; }
				if (m != null && !instanced.Contains(m)) { m = new Material(m) { name = m.name + " (Instance)" }; instanced.Add(m); sharedMaterial = m; }
				return m;
			}
			set => sharedMaterial = value;
		}
		/// <summary>
		/// Returns a copy of the shared array without instancing, unlike Unity, where reading
		/// materials makes per-renderer instances as the material property does.
		/// </summary>
		public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
		readonly HashSet<Material> instanced = new HashSet<Material>();
	}

	public class MeshRenderer : Renderer
	{
	}

	public class LineRenderer : Renderer
	{
		Vector3[] m_Positions = new Vector3[2];
		public float startWidth { get; set; } = 1f;
		public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
		public Vector3 GetPosition(int index) => m_Positions[index];
		public void SetPositions(Vector3[] positions) => m_Positions = (Vector3[])positions.Clone();
	}

	public class Light : Behaviour
	{
		public LightType type { get; set; } = LightType.Point;
		public Color color { get; set; } = Color.white;
		public float intensity { get; set; } = 1f;
		public LightShadows shadows { get; set; }
		public float range { get; set; } = 10f;
	}

	public sealed class Camera : Behaviour
	{
		float m_FieldOfView = 60f, m_Aspect = -1f;
		Rect m_Rect = new Rect(0f, 0f, 1f, 1f);
		Matrix4x4? m_Projection, m_WorldToCamera;

		public float fieldOfView { get => m_FieldOfView; set => m_FieldOfView = value; }
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float depth { get; set; }
		public int cullingMask { get; set; } = -1;
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
		public DepthTextureMode depthTextureMode { get; set; }
		public RenderTexture targetTexture { get; set; }

		public static Camera main
		{
			get
			{
				foreach (var c in Object.FindObjectsOfType<Camera>())
					if (c.enabled && c.CompareTag("MainCamera")) return c;
				return null;
			}
		}
		public static Camera[] allCameras => Array.FindAll(Object.FindObjectsOfType<Camera>(), c => c.enabled);

		public Rect rect { get => m_Rect; set => m_Rect = value; }
		public Rect pixelRect
		{
			get
			{
				float w = targetTexture != null ? targetTexture.width : Screen.width;
				float h = targetTexture != null ? targetTexture.height : Screen.height;
				return new Rect(m_Rect.x * w, m_Rect.y * h, m_Rect.width * w, m_Rect.height * h);
			}
			set
			{
				float w = targetTexture != null ? targetTexture.width : Screen.width;
				float h = targetTexture != null ? targetTexture.height : Screen.height;
				m_Rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
			}
		}
		public int pixelWidth => (int)pixelRect.width;
		public int pixelHeight => (int)pixelRect.height;
		public float aspect
		{
			get => m_Aspect > 0f ? m_Aspect : pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;
			set => m_Aspect = value;
		}
		public void ResetAspect() => m_Aspect = -1f;

		public Matrix4x4 projectionMatrix
		{
			get
			{
				if (m_Projection.HasValue) return m_Projection.Value;
				if (!orthographic) return Matrix4x4.Perspective(m_FieldOfView, aspect, nearClipPlane, farClipPlane);
				float h = orthographicSize, w = h * aspect;
				return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
			}
			set => m_Projection = value;
		}

		// camera space looks down -Z (OpenGL convention), as the engine's matrix does
		public Matrix4x4 worldToCameraMatrix
		{
			get
			{
				if (m_WorldToCamera.HasValue) return m_WorldToCamera.Value;
				var t = transform;
				var camToWorld = Matrix4x4.TRS(t.position, t.rotation, Vector3.one);
				return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * camToWorld.inverse;
			}
			set => m_WorldToCamera = value;
		}
		public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			var view = worldToCameraMatrix.MultiplyPoint3x4(position);
			var clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
			float w = clip.w != 0f ? clip.w : 1f;
			return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -view.z);
		}
		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			var v = WorldToViewportPoint(position);
			var pr = pixelRect;
			return new Vector3(pr.x + v.x * pr.width, pr.y + v.y * pr.height, v.z);
		}
		public Vector3 ViewportToWorldPoint(Vector3 position)
		{
			float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f, d = position.z;
			Vector3 view;
			if (orthographic) view = new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, -d);
			else
			{
				float th = Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
				view = new Vector3(nx * d * th * aspect, ny * d * th, -d);
			}
			return cameraToWorldMatrix.MultiplyPoint3x4(view);
		}
		public Vector3 ScreenToViewportPoint(Vector3 position)
		{
			var pr = pixelRect;
			return new Vector3((position.x - pr.x) / pr.width, (position.y - pr.y) / pr.height, position.z);
		}
		public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
		public Ray ViewportPointToRay(Vector3 position)
		{
			var near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
			var far = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane + 1f));
			return new Ray(near, far - near);
		}
		public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

		public void Render() { }
		public void SetReplacementShader(Shader shader, string replacementTag) { }
	}

	public static class GL
	{
		public const int QUADS = 7;

		public static bool invertCulling { get; set; }

		public static void PushMatrix() { }
		public static void PopMatrix() { }
		public static void LoadOrtho() { }
		public static void LoadPixelMatrix() { }
		public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
		public static void LoadIdentity() { }
		public static void LoadProjectionMatrix(Matrix4x4 mat) { }
		public static void Begin(int mode) { }
		public static void End() { }
		public static void Vertex3(float x, float y, float z) { }
		public static void TexCoord2(float x, float y) { }
		public static void MultiTexCoord2(int unit, float x, float y) { }
		public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
		public static void IssuePluginEvent(IntPtr callback, int eventID) { }
		public static void IssuePluginEvent(int eventID) { }
	}

	public static class Graphics
	{
		public static void Blit(Texture source, RenderTexture dest) => Copy(source, dest);
		/// <summary>
		/// The material and pass are ignored here, so this is always the plain copy; Unity runs the
		/// material's shader over the source.
		/// </summary>
		public static void Blit(Texture source, RenderTexture dest, Material mat) => Copy(source, dest);
		public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Copy(source, dest);
		public static void Blit(Texture source, Material mat) { }

		// without shaders a blit is a nearest-neighbour copy of the pixels
		static void Copy(Texture source, RenderTexture dest)
		{
			var target = dest ?? RenderTexture.active;
			if (target == null) return;
			Color32[] src = source is Texture2D t2 ? t2.m_Pixels : source is RenderTexture rt ? rt.m_Pixels : null;
			if (src == null || source.width == 0 || source.height == 0) return;
			for (int y = 0; y < target.height; y++)
				for (int x = 0; x < target.width; x++)
					target.m_Pixels[y * target.width + x] = src[(y * source.height / target.height) * source.width + x * source.width / target.width];
		}

		public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera) { }
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) { }
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties) { }
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, bool castShadows, bool receiveShadows) { }
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, Rendering.ShadowCastingMode castShadows, bool receiveShadows) { }
		public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices) { }
		public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count) { }
		public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties) { }
		public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties, Rendering.ShadowCastingMode castShadows, bool receiveShadows, int layer) { }
		public static void DrawTexture(Rect screenRect, Texture texture) { }
		public static void DrawTexture(Rect screenRect, Texture texture, Material mat) { }
		public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder) { }
		public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Material mat) { }
		public static void SetRenderTarget(RenderTexture rt) { RenderTexture.active = rt; }
	}

	public class UnityException : Exception
	{
		public UnityException() { }
		public UnityException(string message) : base(message) { }
		public UnityException(string message, Exception innerException) : base(message, innerException) { }
	}
}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
	public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}
