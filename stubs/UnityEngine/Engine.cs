// Part of the stand-in for the Unity engine: the host interface (Engine), Time, Application, Screen, Debug, PlayerPrefs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public static class Engine
	{
		static string s_ResourcesPath, s_DataPath;
		static string AssemblyDir
		{
			get
			{
				var asm = typeof(Engine).Assembly;
				try { return Path.GetDirectoryName(new Uri(asm.CodeBase).LocalPath); } catch (Exception) { return Path.GetDirectoryName(asm.Location); }
			}
		}
		public static string ResourcesPath
		{
			get { return s_ResourcesPath ?? Path.Combine(AssemblyDir, "Resources"); }
			set { s_ResourcesPath = value; Resources.ClearCache(); }
		}
		public static string DataPath
		{
			get { if (s_DataPath == null) { s_DataPath = Path.Combine(Path.GetTempPath(), "unity-standin-data"); } Directory.CreateDirectory(s_DataPath); return s_DataPath; }
			set { s_DataPath = value; }
		}
		public static float FrameTime = 1f / 30f;
		public static Action<string> SceneLoader;

		public static void LoadScene(string name) { Runtime.LoadLevelNow(name); }
		public static void Step() { Runtime.Frame(); }
		public static void Run(int frames) { for (int i = 0; i < frames; i++) Runtime.Frame(); }
		public static void RunSeconds(float seconds)
		{
			double end = Time.s_Unscaled + seconds - 1e-6;
			while (Time.s_Unscaled < end) Runtime.Frame();
		}

		public static void SetMouse(Vector2 screenPosition, bool pressed) { Input.QueueMouse(screenPosition, pressed); }
		public static void TypeText(string text) { Input.QueueText(text); }
		public static void PressKey(KeyCode key) { Input.QueueKey(key); }
		public static void SetScreen(int width, int height) { Screen.s_Width = width; Screen.s_Height = height; }
		public static void SetLayerName(int layer, string name) { LayerMask.names[layer] = name; }

		public static void RegisterPrefab(string path, Object asset) { Resources.s_Prefabs[path] = asset; }
		public static void BeginPrefabs() { Runtime.prefabDepth++; }
		public static void EndPrefabs() { if (Runtime.prefabDepth > 0) Runtime.prefabDepth--; }
		public static IDisposable Prefabs() { BeginPrefabs(); return new Scope(); }
		sealed class Scope : IDisposable { bool done; public void Dispose() { if (!done) { done = true; EndPrefabs(); } } }

		public static IList<GameObject> Roots { get { return Runtime.roots.AsReadOnly(); } }
		public static IList<GameObject> AllGameObjects { get { return Runtime.AllLive(); } }

		public sealed class GuiLabel
		{
			public Rect rect; public string text; public Texture image;
			public override string ToString() { return rect + " " + (text ?? (image ? image.name : "")); }
		}
		public sealed class GuiTextField
		{
			public Rect rect; public string text; public string controlName;
			public override string ToString() { return rect + " [" + text + "]"; }
		}
		public static IList<GuiLabel> GuiLabels { get { return GUI.s_LastLabels.AsReadOnly(); } }
		public static IList<GuiTextField> GuiTextFields { get { return GUI.s_LastFields.AsReadOnly(); } }

		public static bool Quitted { get { return Application.s_Quit; } }
		public static IList<string> OpenedUrls { get { return Application.s_Urls.AsReadOnly(); } }
		public static void PauseApplication(bool paused) { Runtime.SendApplicationPause(paused); }

		public static void Reset()
		{
			Runtime.Reset();
			Resources.ClearCache();
			Resources.s_Prefabs.Clear();
			Input.Reset();
			GUI.Reset();
			Time.Reset();
			PlayerPrefs.s_Values = null;
			Application.s_LoadedLevelName = "";
			Application.s_Quit = false;
			Application.s_Urls.Clear();
			LayerMask.ResetNames();
		}
	}

	public static class Time
	{
		internal static double s_Time, s_Unscaled, s_FixedTime, s_LevelLoadTime;
		internal static float s_Delta, s_UnscaledDelta;
		internal static int s_FrameCount;
		internal static bool s_InFixed;
		static float s_TimeScale = 1f, s_FixedDelta = 0.02f;

		internal static double CurrentTime { get { return s_InFixed ? s_FixedTime : s_Time; } }
		internal static void BeginFrame()
		{
			s_FrameCount++;
			s_UnscaledDelta = Engine.FrameTime;
			s_Unscaled += Engine.FrameTime;
			s_Delta = Engine.FrameTime * s_TimeScale;
			s_Time += s_Delta;
		}
		internal static void Reset()
		{
			s_Time = s_Unscaled = s_FixedTime = s_LevelLoadTime = 0;
			s_Delta = s_UnscaledDelta = 0; s_FrameCount = 0; s_InFixed = false; s_TimeScale = 1f; s_FixedDelta = 0.02f;
		}

		public static float time { get { return (float)CurrentTime; } }
		/// <summary>
		/// Outside fixed steps this is always Engine.FrameTime times timeScale, not the measured
		/// frame duration that Unity reports.
		/// </summary>
		public static float deltaTime { get { return s_InFixed ? s_FixedDelta : s_Delta; } }
		public static float fixedDeltaTime { get { return s_FixedDelta; } set { s_FixedDelta = value > 0.0001f ? value : 0.0001f; } }
		public static float timeScale { get { return s_TimeScale; } set { s_TimeScale = value < 0 ? 0 : value; } }
		/// <summary>
		/// This counts simulated frames, adding Engine.FrameTime on each one, and ignores the wall
		/// clock, unlike Unity, which reports real seconds since startup.
		/// </summary>
		public static float realtimeSinceStartup { get { return (float)s_Unscaled; } }
		public static float timeSinceLevelLoad { get { return (float)(CurrentTime - s_LevelLoadTime); } }
		public static int frameCount { get { return s_FrameCount; } }
	}

	public enum RuntimePlatform
	{
		OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, OSXWebPlayer = 3, OSXDashboardPlayer = 4, WindowsWebPlayer = 5,
		WindowsEditor = 7, IPhonePlayer = 8, XBOX360 = 10, PS3 = 9, Android = 11, LinuxPlayer = 13, WP8Player = 20
	}

	public enum SystemLanguage
	{
		Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7, Danish = 8,
		Dutch = 9, English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15, Greek = 16, Hebrew = 17,
		Hungarian = 18, Icelandic = 19, Indonesian = 20, Italian = 21, Japanese = 22, Korean = 23, Latvian = 24, Lithuanian = 25,
		Norwegian = 26, Polish = 27, Portuguese = 28, Romanian = 29, Russian = 30, SerboCroatian = 31, Slovak = 32, Slovenian = 33,
		Spanish = 34, Swedish = 35, Thai = 36, Turkish = 37, Ukrainian = 38, Vietnamese = 39, Unknown = 40
	}

	public static class Application
	{
		internal static string s_LoadedLevelName = "";
		internal static bool s_Quit;
		internal static readonly List<string> s_Urls = new List<string>();

		public static string loadedLevelName { get { return s_LoadedLevelName; } }
		public static void LoadLevel(string name) { Runtime.pendingLevel = name; Runtime.pendingLevelOp = null; }
		public static AsyncOperation LoadLevelAsync(string name)
		{
			var op = new AsyncOperation();
			Runtime.pendingLevel = name; Runtime.pendingLevelOp = op;
			return op;
		}
		public static string persistentDataPath { get { return Engine.DataPath; } }
		/// <summary>
		/// Always Android here, whatever the host runs on, unlike Unity, which reports the actual
		/// platform.
		/// </summary>
		public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }
		/// <summary>
		/// Always Japanese here, unlike Unity, which reports the device's language.
		/// </summary>
		public static SystemLanguage systemLanguage { get { return SystemLanguage.Japanese; } }
		/// <summary>
		/// This only sets the flag read through Engine.Quitted and the stub keeps running, whereas
		/// a Unity player closes.
		/// </summary>
		public static void Quit() { s_Quit = true; }
		/// <summary>
		/// The URL is printed and recorded for Engine.OpenedUrls but never opened, unlike Unity,
		/// which hands it to the system browser or handler.
		/// </summary>
		public static void OpenURL(string url)
		{
			Console.Out.WriteLine("OpenURL: " + url);
			Console.Out.Flush();
			s_Urls.Add(url);
		}
	}

	public static class Screen
	{
		internal static int s_Width = 640, s_Height = 1136;
		public static int width { get { return s_Width; } }
		public static int height { get { return s_Height; } }
		/// <summary>
		/// Fixed at 326 here, and width and height stay at 640 by 1136 until Engine.SetScreen
		/// changes them, whereas Unity reports the real display.
		/// </summary>
		public static float dpi { get { return 326f; } }
	}

	public static class Debug
	{
		static void Write(string kind, object message)
		{
			string s = message == null ? "Null" : message.ToString();
			if (!(message is Exception)) s = s.Replace("\r", "").Replace("\n", "\\n");
			Console.Error.WriteLine("[" + kind + "] " + s);
		}
		public static void Log(object message) { Write("Log", message); }
		public static void LogWarning(object message) { Write("Warning", message); }
		public static void LogError(object message) { Write("Error", message); }
		public static void LogException(Exception exception) { Write("Exception", exception); }
	}

	public static class PlayerPrefs
	{
		internal static Dictionary<string, object> s_Values;
		static string s_LoadedFrom;

		// beside persistentDataPath, not in it: clearing the app's data folder keeps them, as on a phone
		static string FilePath { get { return Engine.DataPath.TrimEnd('/', '\\') + ".PlayerPrefs.txt"; } }
		static Dictionary<string, object> Values
		{
			get
			{
				string path = FilePath;
				if (s_Values != null && s_LoadedFrom == path) return s_Values;
				s_Values = new Dictionary<string, object>();
				s_LoadedFrom = path;
				if (File.Exists(path))
				{
					foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
					{
						var p = line.Split('\t');
						if (p.Length != 3) continue;
						string key = Decode(p[1]), val = Decode(p[2]);
						var ci = System.Globalization.CultureInfo.InvariantCulture;
						switch (p[0])
						{
							case "i": s_Values[key] = int.Parse(val, ci); break;
							case "f": s_Values[key] = float.Parse(val, ci); break;
							default: s_Values[key] = val; break;
						}
					}
				}
				return s_Values;
			}
		}
		static string Encode(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? "")); }
		static string Decode(string s) { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
		/// <summary>
		/// Every setter rewrites the whole file at once, while Unity keeps changes in memory until
		/// Save or quit.
		/// </summary>
		static void Set(string key, object v) { Values[key] = v; Save(); }

		public static void Save()
		{
			var sb = new StringBuilder();
			var ci = System.Globalization.CultureInfo.InvariantCulture;
			foreach (var kv in Values)
			{
				string t = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
				string v = kv.Value is float ? ((float)kv.Value).ToString("R", ci) : Convert.ToString(kv.Value, ci);
				sb.Append(t).Append('\t').Append(Encode(kv.Key)).Append('\t').Append(Encode(v)).Append('\n');
			}
			File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
		}
		public static void SetInt(string key, int value) { Set(key, value); }
		public static void SetFloat(string key, float value) { Set(key, value); }
		public static void SetString(string key, string value) { Set(key, value ?? ""); }
		public static int GetInt(string key, int defaultValue = 0) { object v; return Values.TryGetValue(key, out v) && v is int ? (int)v : defaultValue; }
		public static float GetFloat(string key, float defaultValue = 0f) { object v; return Values.TryGetValue(key, out v) && v is float ? (float)v : defaultValue; }
		public static string GetString(string key, string defaultValue = "") { object v; return Values.TryGetValue(key, out v) && v is string ? (string)v : defaultValue; }
		public static bool HasKey(string key) { return Values.ContainsKey(key); }
		public static void DeleteKey(string key) { if (Values.Remove(key)) Save(); }
		public static void DeleteAll() { Values.Clear(); Save(); }
	}
}
