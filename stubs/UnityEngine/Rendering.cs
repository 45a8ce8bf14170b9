// Part of the stand-in for the Unity engine: Camera, Mesh, renderers, materials, shaders, textures, fonts, TextMesh, ParticleSystem.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class Camera : Behaviour
	{
		[SerializeField] bool m_Orthographic;
		[SerializeField] float m_OrthographicSize = 5f;
		[SerializeField] float m_FieldOfView = 60f;
		[SerializeField] float m_NearClipPlane = 0.3f;
		[SerializeField] float m_FarClipPlane = 1000f;

		public bool orthographic { get { return m_Orthographic; } set { m_Orthographic = value; } }
		public float orthographicSize { get { return m_OrthographicSize; } set { m_OrthographicSize = value; } }
		public float fieldOfView { get { return m_FieldOfView; } set { m_FieldOfView = value; } }
		public float nearClipPlane { get { return m_NearClipPlane; } set { m_NearClipPlane = value; } }
		public float farClipPlane { get { return m_FarClipPlane; } set { m_FarClipPlane = value; } }
		public float aspect { get { return Screen.width / (float)Screen.height; } }

		public static Camera main
		{
			get
			{
				Camera found = null;
				Runtime.FindLive(go =>
				{
					if (go.tag != "MainCamera") return false;
					var c = go.GetComponent<Camera>();
					if ((object)c == null || !c.enabled) return false;
					found = c; return true;
				});
				return found;
			}
		}

		// camera space: x right, y up, z forward (the camera looks along its +z); scale of the transform is ignored.
		Vector3 ToNdc(Vector3 screen) { return new Vector3(screen.x / Screen.width * 2f - 1f, screen.y / Screen.height * 2f - 1f, screen.z); }
		float HalfH(float z) { return m_Orthographic ? m_OrthographicSize : Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad) * z; }

		public Vector3 ScreenToWorldPoint(Vector3 p)
		{
			var n = ToNdc(p);
			float hh = HalfH(p.z);
			var local = new Vector3(n.x * hh * aspect, n.y * hh, p.z);
			return transform.position + transform.rotation * local;
		}
		public Vector3 WorldToScreenPoint(Vector3 world)
		{
			var local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
			float hh = HalfH(local.z);
			if (hh == 0) hh = 1e-6f;
			return new Vector3((local.x / (hh * aspect) + 1f) * 0.5f * Screen.width, (local.y / hh + 1f) * 0.5f * Screen.height, local.z);
		}
		public Ray ScreenPointToRay(Vector3 p)
		{
			var n = ToNdc(p);
			var rot = transform.rotation;
			if (m_Orthographic)
				return new Ray(transform.position + rot * new Vector3(n.x * m_OrthographicSize * aspect, n.y * m_OrthographicSize, m_NearClipPlane), rot * Vector3.forward);
			float t = Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
			var dir = new Vector3(n.x * t * aspect, n.y * t, 1f);
			return new Ray(transform.position + rot * (dir * m_NearClipPlane), rot * dir);
		}
	}

	public sealed class Mesh : Object
	{
		static readonly Vector3[] NoV3 = new Vector3[0];
		Vector3[] m_Vertices = NoV3, m_Normals = NoV3;
		Vector4[] m_Tangents = new Vector4[0];
		Vector2[] m_UV = new Vector2[0], m_UV2 = new Vector2[0];
		Color[] m_Colors = new Color[0];
		int[] m_Triangles = new int[0];
		Bounds m_Bounds;
		internal object m_Owner;

		public Mesh() { }
		internal override Object CloneAsset()
		{
			var m = (Mesh)base.CloneAsset();
			m.m_Owner = null;
			m.m_Vertices = (Vector3[])m_Vertices.Clone(); m.m_Normals = (Vector3[])m_Normals.Clone(); m.m_Tangents = (Vector4[])m_Tangents.Clone();
			m.m_UV = (Vector2[])m_UV.Clone(); m.m_UV2 = (Vector2[])m_UV2.Clone(); m.m_Colors = (Color[])m_Colors.Clone(); m.m_Triangles = (int[])m_Triangles.Clone();
			return m;
		}
		static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

		public Vector3[] vertices { get { return Copy(m_Vertices); } set { m_Vertices = Copy(value); RecalculateBounds(); } }
		public Vector3[] normals { get { return Copy(m_Normals); } set { m_Normals = Copy(value); } }
		public Vector4[] tangents { get { return Copy(m_Tangents); } set { m_Tangents = Copy(value); } }
		public Vector2[] uv { get { return Copy(m_UV); } set { m_UV = Copy(value); } }
		public Vector2[] uv1 { get { return Copy(m_UV2); } set { m_UV2 = Copy(value); } }
		public Vector2[] uv2 { get { return Copy(m_UV2); } set { m_UV2 = Copy(value); } }
		public Color[] colors { get { return Copy(m_Colors); } set { m_Colors = Copy(value); } }
		public Color32[] colors32
		{
			get { var r = new Color32[m_Colors.Length]; for (int i = 0; i < r.Length; i++) r[i] = m_Colors[i]; return r; }
			set { var c = new Color[value == null ? 0 : value.Length]; for (int i = 0; i < c.Length; i++) c[i] = value[i]; m_Colors = c; }
		}
		public int[] triangles { get { return Copy(m_Triangles); } set { m_Triangles = Copy(value); } }
		public int vertexCount { get { return m_Vertices.Length; } }
		public Bounds bounds { get { return m_Bounds; } set { m_Bounds = value; } }
		public void Clear()
		{
			m_Vertices = NoV3; m_Normals = NoV3; m_Tangents = new Vector4[0]; m_UV = new Vector2[0]; m_UV2 = new Vector2[0];
			m_Colors = new Color[0]; m_Triangles = new int[0]; m_Bounds = new Bounds();
		}
		public void MarkDynamic() { }
		public void RecalculateBounds()
		{
			if (m_Vertices.Length == 0) { m_Bounds = new Bounds(); return; }
			Vector3 min = m_Vertices[0], max = m_Vertices[0];
			foreach (var v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
			var b = new Bounds(); b.SetMinMax(min, max); m_Bounds = b;
		}
		public void RecalculateNormals()
		{
			var n = new Vector3[m_Vertices.Length];
			for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
			{
				int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
				if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
				var f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
				n[a] += f; n[b] += f; n[c] += f;
			}
			for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
			m_Normals = n;
		}
	}

	public sealed class MeshFilter : Component
	{
		[SerializeField] Mesh m_Mesh;
		public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; } }
		public Mesh mesh
		{
			get
			{
				if ((object)m_Mesh == null || m_Mesh.m_Destroyed) { m_Mesh = new Mesh(); m_Mesh.m_Owner = this; }
				else if (!ReferenceEquals(m_Mesh.m_Owner, this))
				{
					var copy = (Mesh)m_Mesh.CloneAsset();
					copy.m_Name = m_Mesh.m_Name + " Instance";
					copy.m_Owner = this;
					m_Mesh = copy;
				}
				return m_Mesh;
			}
			set { m_Mesh = value; } // as Unity: the mesh stays shared until the getter makes this filter its own copy
		}
	}

	public class Renderer : Component
	{
		[SerializeField] bool m_Enabled = true;
		[SerializeField] Material[] m_Materials = new Material[0];
		[SerializeField] int m_SortingOrder;
		MaterialPropertyBlock m_Block;

		public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
		public int sortingOrder { get { return m_SortingOrder; } set { m_SortingOrder = value; } }
		public bool isVisible { get { return m_Enabled && gameObject.activeInHierarchy; } }

		public Material sharedMaterial
		{
			get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
			set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
		}
		public Material material
		{
			get
			{
				if (m_Materials.Length == 0 || (object)m_Materials[0] == null) return null;
				m_Materials[0] = Own(m_Materials[0]);
				return m_Materials[0];
			}
			set { sharedMaterial = value; if ((object)value != null) value.m_Owner = this; }
		}
		public Material[] materials
		{
			get { for (int i = 0; i < m_Materials.Length; i++) if ((object)m_Materials[i] != null) m_Materials[i] = Own(m_Materials[i]); return (Material[])m_Materials.Clone(); }
			set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); foreach (var m in m_Materials) if ((object)m != null) m.m_Owner = this; }
		}
		Material Own(Material m)
		{
			if (ReferenceEquals(m.m_Owner, this)) return m;
			var c = new Material(m);
			c.m_Name = m.m_Name + " (Instance)";
			c.m_Owner = this;
			return c;
		}

		public Bounds bounds
		{
			get
			{
				var mf = GetComponent<MeshFilter>();
				if ((object)mf == null || (object)mf.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
				return Physics.WorldAabb(transform, mf.sharedMesh.bounds);
			}
		}

		public void SetPropertyBlock(MaterialPropertyBlock properties)
		{
			if (properties == null) { m_Block = null; return; }
			m_Block = new MaterialPropertyBlock();
			m_Block.CopyFrom(properties);
		}
		public void GetPropertyBlock(MaterialPropertyBlock dest)
		{
			dest.Clear();
			if (m_Block != null) dest.CopyFrom(m_Block);
		}
	}

	public sealed class MeshRenderer : Renderer { }

	public sealed class MaterialPropertyBlock
	{
		internal readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
		internal void CopyFrom(MaterialPropertyBlock o) { foreach (var kv in o.m_Values) m_Values[kv.Key] = kv.Value; }
		public void Clear() { m_Values.Clear(); }
		public void AddFloat(string name, float value) { m_Values[name] = value; }
		public void AddColor(string name, Color value) { m_Values[name] = value; }
		public void SetFloat(string name, float value) { m_Values[name] = value; }
		public void SetColor(string name, Color value) { m_Values[name] = value; }
		public float GetFloat(string name) { object v; return m_Values.TryGetValue(name, out v) && v is float ? (float)v : 0f; }
	}

	public sealed class Shader : Object
	{
		static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
		Shader(string name) { m_Name = name; }
		public static Shader Find(string name)
		{
			if (name == null) return null;
			Shader s;
			// This stub creates a Shader for any non-null name, unlike Unity, which returns null
			// when no shader of that name exists.
			if (!s_Shaders.TryGetValue(name, out s) || s.m_Destroyed) s_Shaders[name] = s = new Shader(name);
			return s;
		}
	}

	public class Material : Object
	{
		[SerializeField] Shader m_Shader;
		Dictionary<string, object> m_Props = new Dictionary<string, object>();
		internal object m_Owner;

		public Material(Shader shader) { m_Shader = shader; m_Name = ""; }
		public Material(Material source)
		{
			if ((object)source == null) return;
			m_Shader = source.m_Shader; m_Name = source.m_Name;
			m_Props = new Dictionary<string, object>(source.m_Props);
		}
		internal override Object CloneAsset() { var m = (Material)base.CloneAsset(); m.m_Owner = null; m.m_Props = new Dictionary<string, object>(m_Props); return m; }

		public Shader shader { get { return m_Shader; } set { m_Shader = value; } }
		public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
		public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
		public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }
		public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }

		/// <summary>
		/// In Unity, HasProperty checks the properties the shader declares; in this stub only names
		/// already set on this material, plus _MainTex and _Color, count.
		/// </summary>
		public bool HasProperty(string name) { return m_Props.ContainsKey(name) || name == "_MainTex" || name == "_Color"; }
		public void SetTexture(string name, Texture t) { m_Props[name] = t; }
		public Texture GetTexture(string name) { object v; return m_Props.TryGetValue(name, out v) ? v as Texture : null; }
		public void SetColor(string name, Color c) { m_Props[name] = c; }
		public Color GetColor(string name) { object v; return m_Props.TryGetValue(name, out v) && v is Color ? (Color)v : (name == "_Color" ? Color.white : Color.clear); }
		public void SetFloat(string name, float f) { m_Props[name] = f; }
		public float GetFloat(string name) { object v; return m_Props.TryGetValue(name, out v) && v is float ? (float)v : 0f; }
		void SetTextureScale(string name, Vector2 s) { m_Props[name + "_ST.scale"] = s; }
		Vector2 GetTextureScale(string name) { object v; return m_Props.TryGetValue(name + "_ST.scale", out v) ? (Vector2)v : Vector2.one; }
		void SetTextureOffset(string name, Vector2 o) { m_Props[name + "_ST.offset"] = o; }
		Vector2 GetTextureOffset(string name) { object v; return m_Props.TryGetValue(name + "_ST.offset", out v) ? (Vector2)v : Vector2.zero; }
	}

	public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, PVRTC_RGB2 = 30, PVRTC_RGBA2 = 31, PVRTC_RGB4 = 32, PVRTC_RGBA4 = 33, ETC_RGB4 = 34 }
	public enum FilterMode { Point, Bilinear, Trilinear }
	public enum TextureWrapMode { Repeat, Clamp }

	public class Texture : Object
	{
		[SerializeField] internal int m_Width, m_Height;
		[SerializeField] FilterMode m_FilterMode = FilterMode.Bilinear;
		[SerializeField] TextureWrapMode m_WrapMode;
		[SerializeField] float m_MipMapBias;
		public virtual int width { get { return m_Width; } set { m_Width = value; } }
		public virtual int height { get { return m_Height; } set { m_Height = value; } }
		public FilterMode filterMode { get { return m_FilterMode; } set { m_FilterMode = value; } }
		public TextureWrapMode wrapMode { get { return m_WrapMode; } set { m_WrapMode = value; } }
		public float mipMapBias { get { return m_MipMapBias; } set { m_MipMapBias = value; } }
	}

	public sealed class Texture2D : Texture
	{
		TextureFormat m_Format;
		bool m_Mipmap;
		Color[] m_Pixels;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.ARGB32, true) { }
		public Texture2D(int width, int height, TextureFormat format, bool mipmap) { m_Width = width; m_Height = height; m_Format = format; m_Mipmap = mipmap; m_Name = ""; }
		internal override Object CloneAsset() { var t = (Texture2D)base.CloneAsset(); if (m_Pixels != null) t.m_Pixels = (Color[])m_Pixels.Clone(); return t; }

		Color[] Pixels { get { if (m_Pixels == null || m_Pixels.Length != m_Width * m_Height) m_Pixels = new Color[Math.Max(0, m_Width * m_Height)]; return m_Pixels; } }

		public Color GetPixel(int x, int y)
		{
			if (m_Width <= 0 || m_Height <= 0) return Color.clear;
			// This stub always clamps coordinates that fall outside the texture and ignores
			// wrapMode, unlike Unity, which clamps or repeats them according to the wrap mode.
			x = Mathf.Clamp(x, 0, m_Width - 1); y = Mathf.Clamp(y, 0, m_Height - 1);
			return Pixels[y * m_Width + x];
		}
		public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) Pixels[y * m_Width + x] = c; }
		public Color[] GetPixels() { return (Color[])Pixels.Clone(); }
		public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
		{
			var r = new Color[Math.Max(0, blockWidth * blockHeight)];
			for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = GetPixel(x + i, y + j);
			return r;
		}
		public void SetPixels(Color[] colors) { SetPixels(0, 0, m_Width, m_Height, colors); }
		public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
		{
			for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) { int k = j * blockWidth + i; if (colors != null && k < colors.Length) SetPixel(x + i, y + j, colors[k]); }
		}
		/// <summary>
		/// Empty in this stub: in Unity, Apply uploads pixel changes to the GPU, while here
		/// GetPixel reads the same array that SetPixel writes, so changes show without it.
		/// </summary>
		public void Apply() { }
		/// <summary>
		/// Empty in this stub: in Unity, Compress turns the texture into a compressed format, while
		/// here the format and the pixels stay as they are.
		/// </summary>
		public void Compress(bool highQuality) { }
		internal void Resize(int width, int height) { m_Width = width; m_Height = height; m_Pixels = null; }

		/// <summary>
		/// This stub reads only the width and height from a PNG or JPEG header and leaves every
		/// pixel as the default Color, unlike Unity, which decodes the image data.
		/// </summary>
		public bool LoadImage(byte[] data)
		{
			int w, h;
			if (!ImageSize(data, out w, out h)) return false;
			m_Width = w; m_Height = h; m_Pixels = null;
			return true;
		}
		internal static bool ImageSize(byte[] d, out int w, out int h)
		{
			w = h = 0;
			if (d == null) return false;
			if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
			{
				w = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
				h = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
				return w > 0 && h > 0;
			}
			if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
			{
				int i = 2;
				while (i + 9 < d.Length)
				{
					if (d[i] != 0xFF) { i++; continue; }
					int marker = d[i + 1];
					if (marker == 0xFF) { i++; continue; }
					if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
					int len = (d[i + 2] << 8) | d[i + 3];
					if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
					{
						h = (d[i + 5] << 8) | d[i + 6];
						w = (d[i + 7] << 8) | d[i + 8];
						return w > 0 && h > 0;
					}
					i += 2 + len;
				}
			}
			return false;
		}

		/// <summary>
		/// This stub lays out the rectangles and resizes the atlas, but it copies no pixels from
		/// the given textures, and Resize clears this texture's pixels, unlike Unity, which fills
		/// the atlas with the packed images.
		/// </summary>
		public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize)
		{
			int n = textures.Length;
			var order = new int[n];
			for (int i = 0; i < n; i++) order[i] = i;
			Array.Sort(order, (a, b) => textures[b].height.CompareTo(textures[a].height));
			int size = 1;
			var px = new int[n]; var py = new int[n];
			for (size = 1; ; size *= 2)
			{
				int x = 0, y = 0, rowH = 0; bool fits = true;
				foreach (int i in order)
				{
					int tw = textures[i].width + padding, th = textures[i].height + padding;
					if (x + tw > size && x > 0) { x = 0; y += rowH; rowH = 0; }
					if (x + tw > size || y + th > size) { fits = false; break; }
					px[i] = x; py[i] = y; x += tw; rowH = Math.Max(rowH, th);
				}
				if (fits || size >= 16384) break;
			}
			float scale = size > maximumAtlasSize ? maximumAtlasSize / (float)size : 1f;
			int atlas = Math.Min(size, maximumAtlasSize);
			Resize(atlas, atlas);
			var rects = new Rect[n];
			for (int i = 0; i < n; i++)
				rects[i] = new Rect(px[i] * scale / atlas, py[i] * scale / atlas, textures[i].width * scale / atlas, textures[i].height * scale / atlas);
			return rects;
		}
	}

	public struct CharacterInfo
	{
		public int index;
		public Rect uv;
		public Rect vert;
		public float width;
		public int size;
		public FontStyle style;
		public bool flipped;
	}

	public sealed class Font : Object
	{
		public delegate void FontTextureRebuildCallback();
		[SerializeField] Material m_Material;
		[SerializeField] int m_FontSize = 16;

		public Font() : this("Font") { }
		public Font(string name)
		{
			m_Name = name;
			var tex = new Texture2D(256, 256) { name = "Font Texture" };
			m_Material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
			m_Material.mainTexture = tex;
		}
		public Material material { get { return m_Material; } set { m_Material = value; } }
		public FontTextureRebuildCallback textureRebuildCallback { get; set; }

		/// <summary>
		/// Empty in this stub, and nothing here ever invokes textureRebuildCallback, unlike Unity,
		/// which adds the characters to the font texture and calls the callback when it rebuilds.
		/// </summary>
		public void RequestCharactersInTexture(string characters, int size) { }
		public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }

		internal static bool IsWide(char ch) { return ch >= 0x2000 || (ch >= 0x1100 && ch <= 0x11FF); }
		public bool GetCharacterInfo(char ch, out CharacterInfo info, int size) { return GetCharacterInfo(ch, out info, size, FontStyle.Normal); }
		/// <summary>
		/// This stub returns true for every character, with advance, vertex and UV values computed
		/// from the character code, unlike Unity, which returns false for characters not yet
		/// requested into the font texture.
		/// </summary>
		public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
		{
			int s = size > 0 ? size : m_FontSize;
			bool halfWidthForm = ch >= 0xFF61 && ch <= 0xFFDC;
			float adv = IsWide(ch) && !halfWidthForm ? s : s * 0.5f;
			int cell = ch % 256;
			info = new CharacterInfo
			{
				index = ch, size = size, style = style, flipped = false, width = adv,
				vert = new Rect(0, 0, adv, -s),
				uv = new Rect((cell % 16) / 16f, (cell / 16) / 16f, 1f / 16f, 1f / 16f),
			};
			return true;
		}
	}

	public sealed class TextMesh : Component
	{
		[SerializeField] string m_Text = "";
		[SerializeField] Font m_Font;
		[SerializeField] int m_FontSize;
		[SerializeField] FontStyle m_FontStyle;
		[SerializeField] float m_CharacterSize = 1f;
		[SerializeField] float m_LineSpacing = 1f;
		[SerializeField] float m_OffsetZ;
		[SerializeField] float m_TabSize = 4f;
		[SerializeField] TextAlignment m_Alignment;
		[SerializeField] TextAnchor m_Anchor;
		[SerializeField] bool m_RichText = true;
		[SerializeField] Color m_Color = Color.white;
		public string text { get { return m_Text; } set { m_Text = value; } }
		public Font font { get { return m_Font; } set { m_Font = value; } }
		public int fontSize { get { return m_FontSize; } set { m_FontSize = value; } }
		public FontStyle fontStyle { get { return m_FontStyle; } set { m_FontStyle = value; } }
		public float characterSize { get { return m_CharacterSize; } set { m_CharacterSize = value; } }
		public float lineSpacing { get { return m_LineSpacing; } set { m_LineSpacing = value; } }
		public float offsetZ { get { return m_OffsetZ; } set { m_OffsetZ = value; } }
		public float tabSize { get { return m_TabSize; } set { m_TabSize = value; } }
		public TextAlignment alignment { get { return m_Alignment; } set { m_Alignment = value; } }
		public TextAnchor anchor { get { return m_Anchor; } set { m_Anchor = value; } }
		public bool richText { get { return m_RichText; } set { m_RichText = value; } }
		public Color color { get { return m_Color; } set { m_Color = value; } }
	}

	public sealed class ParticleSystem : Component
	{
		[SerializeField] float m_Duration = 5f;
		[SerializeField] float m_EmissionRate = 10f;
		[SerializeField] float m_GravityModifier;
		[SerializeField] bool m_Loop = true;
		[SerializeField] Color m_StartColor = Color.white;
		float m_Time;
		bool m_Playing;
		int m_Count;

		public float duration { get { return m_Duration; } }
		public float emissionRate { get { return m_EmissionRate; } set { m_EmissionRate = value; } }
		public float gravityModifier { get { return m_GravityModifier; } set { m_GravityModifier = value; } }
		public bool loop { get { return m_Loop; } set { m_Loop = value; } }
		public Color startColor { get { return m_StartColor; } set { m_StartColor = value; } }
		public float time { get { return m_Time; } set { m_Time = value; } }
		public bool isPlaying { get { return m_Playing; } }

		/// <summary>
		/// This stub only adds to a counter and creates no particles, unlike Unity, which emits
		/// real particles.
		/// </summary>
		public void Emit(int count) { m_Count += Math.Max(0, count); }
		/// <summary>
		/// This stub ignores every argument and only increments the counter, unlike Unity, which
		/// creates one particle with the given position, velocity, size, lifetime and color.
		/// </summary>
		public void Emit(Vector3 position, Vector3 velocity, float size, float lifetime, Color32 color) { m_Count++; }
		public void Play() { m_Playing = true; }
		public void Stop() { m_Playing = false; }
		public void Simulate(float t, bool withChildren, bool restart)
		{
			if (restart) { m_Time = 0; m_Count = 0; }
			m_Time += t;
			if (m_Loop && m_Duration > 0) m_Time %= m_Duration; else if (m_Time > m_Duration) m_Time = m_Duration;
			m_Playing = false;
		}
	}
}
