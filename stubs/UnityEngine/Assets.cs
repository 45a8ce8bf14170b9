// Part of the stand-in for the Unity engine: Resources (files under Engine.ResourcesPath and registered prefabs), TextAsset, audio holders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		byte[] m_Bytes;
		string m_Text;
		public TextAsset() { m_Bytes = new byte[0]; }
		internal TextAsset(string name, byte[] bytes) { m_Name = name; m_Bytes = bytes; }
		public byte[] bytes { get { return (byte[])m_Bytes.Clone(); } }
		public string text
		{
			get
			{
				if (m_Text == null)
				{
					int skip = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
					m_Text = Encoding.UTF8.GetString(m_Bytes, skip, m_Bytes.Length - skip);
				}
				return m_Text;
			}
		}
		public override string ToString() { return text; }
	}

	public sealed class AudioClip : Object
	{
		[SerializeField] float m_Length;
		internal AudioClip(string name, float length) { m_Name = name; m_Length = length; }
		public float length { get { return m_Length; } }

		/// <summary>
		/// Unlike Unity, which decodes the clip, this length is only an estimate. A RIFF .wav whose
		/// fmt chunk comes before its data chunk gets the data size divided by the byte rate. Every
		/// other file counts 16000 bytes per second, so 32000 bytes give 2 seconds.
		/// </summary>
		internal static AudioClip FromBytes(string name, string ext, byte[] d)
		{
			float len = d.Length / 16000f;
			if (ext == ".wav" && d.Length >= 44 && Encoding.ASCII.GetString(d, 0, 4) == "RIFF")
			{
				int byteRate = 0, i = 12;
				while (i + 8 <= d.Length)
				{
					string id = Encoding.ASCII.GetString(d, i, 4);
					int size = BitConverter.ToInt32(d, i + 4);
					if (id == "fmt " && i + 16 <= d.Length) byteRate = BitConverter.ToInt32(d, i + 16);
					if (id == "data") { if (byteRate > 0) len = size / (float)byteRate; break; }
					i += 8 + size + (size & 1);
				}
			}
			return new AudioClip(name, len);
		}
	}

	public sealed class AudioSource : Behaviour
	{
		[SerializeField] AudioClip m_Clip;
		[SerializeField] bool m_Loop;
		[SerializeField] float m_Volume = 1f;
		[SerializeField] float m_Pitch = 1f;
		bool m_Playing, m_Paused;
		double m_StartedAt;

		public AudioClip clip { get { return m_Clip; } set { m_Clip = value; } }
		public bool loop { get { return m_Loop; } set { m_Loop = value; } }
		public float volume { get { return m_Volume; } set { m_Volume = Mathf.Clamp01(value); } }
		public float pitch { get { return m_Pitch; } set { m_Pitch = value; } }
		public float time { get { return m_Playing ? (float)(Time.s_Unscaled - m_StartedAt) * Math.Abs(m_Pitch) : 0f; } }
		public bool isPlaying
		{
			get
			{
				if (!m_Playing || m_Paused) return false;
				if (m_Loop) return true;
				return (object)m_Clip != null && time < m_Clip.length;
			}
		}
		public void Play() { m_Playing = (object)m_Clip != null; m_Paused = false; m_StartedAt = Time.s_Unscaled; }
		public void Stop() { m_Playing = false; m_Paused = false; }
		public void Pause() { if (m_Playing) m_Paused = true; }
		/// <summary>
		/// The body is empty, so nothing plays and isPlaying does not change. Unity plays the clip
		/// once on top of whatever the source is already playing.
		/// </summary>
		public void PlayOneShot(AudioClip clip) { }
	}

	public static class Resources
	{
		internal static readonly Dictionary<string, Object> s_Prefabs = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
		static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
		static readonly Dictionary<string, Object> s_Found = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
		static Font s_Arial;
		static Mesh s_Quad;
		static readonly string[] ImageExt = { ".png", ".jpg", ".jpeg" };
		static readonly string[] AudioExt = { ".wav", ".ogg", ".mp3", ".aif", ".aiff" };
		static readonly string[] FontExt = { ".ttf", ".otf" };

		internal static void ClearCache() { s_Cache.Clear(); s_Found.Clear(); s_Arial = null; s_Quad = null; }
		internal static void Forget(Object obj)
		{
			foreach (var d in new[] { s_Cache, s_Found })
				foreach (var kv in new List<KeyValuePair<string, Object>>(d)) if (ReferenceEquals(kv.Value, obj)) d.Remove(kv.Key);
		}
		internal static IEnumerable<Object> LoadedOfType(Type type)
		{
			foreach (var o in s_Cache.Values) if (!o.m_Destroyed && type.IsInstanceOfType(o)) yield return o;
		}

		static Type Filter(Type t) { return t == null || t == typeof(string) || t == typeof(byte[]) ? (t == null ? typeof(Object) : typeof(TextAsset)) : t; }
		static string KindOf(string ext)
		{
			ext = ext.ToLowerInvariant();
			if (Array.IndexOf(ImageExt, ext) >= 0) return "image";
			if (Array.IndexOf(AudioExt, ext) >= 0) return "audio";
			if (Array.IndexOf(FontExt, ext) >= 0) return "font";
			if (ext == ".meta") return null;
			return "text";
		}
		static bool KindFits(string kind, Type t)
		{
			if (t == typeof(Object)) return true;
			switch (kind)
			{
				case "image": return t.IsAssignableFrom(typeof(Texture2D));
				case "audio": return t.IsAssignableFrom(typeof(AudioClip));
				case "font": return t.IsAssignableFrom(typeof(Font));
				default: return t.IsAssignableFrom(typeof(TextAsset));
			}
		}

		public static Object Load(string path) { return Load(path, typeof(Object)); }
		public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
		public static Object Load(string path, Type systemTypeInstance)
		{
			if (string.IsNullOrEmpty(path)) return null;
			var type = Filter(systemTypeInstance);
			path = path.Replace('\\', '/').TrimStart('/');
			Object pre;
			if (s_Prefabs.TryGetValue(path, out pre) && pre)
			{
				if (type.IsInstanceOfType(pre)) return pre;
				var go = pre as GameObject ?? (pre is Component ? ((Component)pre).gameObject : null);
				if ((object)go != null && type.IsInstanceOfType(go)) return go;
				if ((object)go != null && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
			}
			if (type == typeof(Shader)) return Shader.Find(path);
			string key = type.FullName + "|" + path;
			Object found;
			if (s_Found.TryGetValue(key, out found) && !found.m_Destroyed) return found;
			found = LoadFromFiles(path, type);
			if (found != null) s_Found[key] = found;
			return found;
		}

		static Object LoadFromFiles(string path, Type type)
		{
			foreach (var file in Candidates(path))
			{
				string ext = Path.GetExtension(file);
				string kind = KindOf(ext);
				if (kind == null || !KindFits(kind, type)) continue;
				Object o;
				if (!s_Cache.TryGetValue(file, out o) || o.m_Destroyed)
				{
					o = LoadFile(file, kind);
					if (o == null) continue;
					s_Cache[file] = o;
				}
				if (type.IsInstanceOfType(o)) return o;
			}
			return null;
		}

		static IEnumerable<string> Candidates(string path)
		{
			string dir = Engine.ResourcesPath, stem = Path.GetFileName(path);
			foreach (var part in (Path.GetDirectoryName(path) ?? "").Split('/', '\\'))
			{
				if (part.Length == 0 || dir == null) continue;
				string next = Path.Combine(dir, part);
				if (!Directory.Exists(next))
				{
					next = null;
					if (Directory.Exists(dir))
						foreach (var d in Directory.GetDirectories(dir))
							if (string.Equals(Path.GetFileName(d), part, StringComparison.OrdinalIgnoreCase)) { next = d; break; }
				}
				dir = next;
			}
			if (string.IsNullOrEmpty(stem) || dir == null || !Directory.Exists(dir)) yield break;
			var files = Directory.GetFiles(dir);
			Array.Sort(files, StringComparer.Ordinal);
			foreach (var f in files)
				if (string.Equals(Path.GetFileNameWithoutExtension(f), stem, StringComparison.OrdinalIgnoreCase)) yield return f;
		}

		static Object LoadFile(string file, string kind)
		{
			byte[] data;
			try { data = File.ReadAllBytes(file); } catch (Exception e) { Debug.LogError("Resources: cannot read " + file + ": " + e.Message); return null; }
			string name = Path.GetFileNameWithoutExtension(file);
			switch (kind)
			{
				case "image":
					var tex = new Texture2D(2, 2) { name = name };
					tex.LoadImage(data);
					return tex;
				case "audio": return AudioClip.FromBytes(name, Path.GetExtension(file).ToLowerInvariant(), data);
				// The font file's bytes are read but not used here, so the Font carries only its
				// name, whereas Unity imports the font data.
				case "font": return new Font(name);
				default: return new TextAsset(name, data);
			}
		}

		public static Object GetBuiltinResource(Type type, string path)
		{
			if (typeof(Font).IsAssignableFrom(type) && path == "Arial.ttf")
			{
				if ((object)s_Arial == null || s_Arial.m_Destroyed) s_Arial = new Font("Arial");
				return s_Arial;
			}
			if (typeof(Mesh).IsAssignableFrom(type) && path == "Quad.fbx")
			{
				if ((object)s_Quad == null || s_Quad.m_Destroyed)
				{
					s_Quad = new Mesh { name = "Quad" };
					s_Quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
					s_Quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 1), new Vector2(1, 0), new Vector2(0, 1) };
					s_Quad.normals = new[] { -Vector3.forward, -Vector3.forward, -Vector3.forward, -Vector3.forward };
					s_Quad.triangles = new[] { 0, 1, 2, 1, 0, 3 };
				}
				return s_Quad;
			}
			return null;
		}

		public static void UnloadAsset(Object assetToUnload) { if ((object)assetToUnload != null) Forget(assetToUnload); }
		/// <summary>
		/// Nothing is unloaded here and the operation comes back already done, whereas Unity frees
		/// unreferenced assets in the background.
		/// </summary>
		public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation { m_Done = true }; }
	}
}
