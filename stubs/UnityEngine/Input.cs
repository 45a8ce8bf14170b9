// Part of the stand-in for the Unity engine: Input (fed by the host through Engine), immediate-mode GUI, GUIStyle and text enums.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
	public enum KeyCode
	{
		None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
		Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		Delete = 127, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Menu = 319,
		Mouse0 = 323, Mouse1 = 324, Mouse2 = 325,
	}

	public static class Input
	{
		struct MouseEvent { public Vector2 pos; public bool pressed; }
		static readonly Queue<MouseEvent> s_MouseQueue = new Queue<MouseEvent>();
		static readonly List<KeyCode> s_KeyQueue = new List<KeyCode>();
		static readonly HashSet<KeyCode> s_KeysDown = new HashSet<KeyCode>();
		static readonly StringBuilder s_TypedQueue = new StringBuilder();
		internal static string s_FrameTyped = "";
		static Vector3 s_MousePos;
		static bool s_Pressed, s_Down, s_Up;

		internal static void QueueMouse(Vector2 p, bool pressed) { s_MouseQueue.Enqueue(new MouseEvent { pos = p, pressed = pressed }); }
		internal static void QueueText(string t) { s_TypedQueue.Append(t); }
		internal static void QueueKey(KeyCode k) { s_KeyQueue.Add(k); if (k == KeyCode.Backspace) s_TypedQueue.Append('\b'); }

		internal static void BeginFrame()
		{
			s_Down = s_Up = false;
			if (s_MouseQueue.Count > 0)
			{
				var e = s_MouseQueue.Dequeue();
				s_MousePos = new Vector3(e.pos.x, e.pos.y, 0);
				if (e.pressed != s_Pressed) { s_Pressed = e.pressed; if (s_Pressed) s_Down = true; else s_Up = true; }
			}
			s_KeysDown.Clear();
			foreach (var k in s_KeyQueue) s_KeysDown.Add(k);
			s_KeyQueue.Clear();
			s_FrameTyped = s_TypedQueue.ToString();
			s_TypedQueue.Length = 0;
		}
		internal static void Reset()
		{
			s_MouseQueue.Clear(); s_KeyQueue.Clear(); s_KeysDown.Clear(); s_TypedQueue.Length = 0; s_FrameTyped = "";
			s_MousePos = Vector3.zero; s_Pressed = s_Down = s_Up = false;
		}

		public static Vector3 mousePosition { get { return s_MousePos; } }
		/// <summary>
		/// Only button 0 is ever reported here, whereas Unity also reports the right and middle
		/// buttons.
		/// </summary>
		public static bool GetMouseButton(int button) { return button == 0 && s_Pressed; }
		public static bool GetMouseButtonDown(int button) { return button == 0 && s_Down; }
		public static bool GetMouseButtonUp(int button) { return button == 0 && s_Up; }
		public static bool GetKeyDown(KeyCode key) { return s_KeysDown.Contains(key); }
		/// <summary>
		/// This is the same as GetKeyDown, so a key counts as down only for the one frame after it
		/// was queued. Unity keeps GetKey true for as long as the key is held.
		/// </summary>
		public static bool GetKey(KeyCode key) { return s_KeysDown.Contains(key); }
	}

	public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
	public enum TextAlignment { Left, Center, Right }
	public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

	[Serializable]
	public class RectOffset
	{
		public int left, right, top, bottom;
		public RectOffset() { }
		public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
	}

	[Serializable]
	public class GUIStyleState
	{
		public Texture2D background;
		public Color textColor = Color.black;
	}

	[Serializable]
	public class GUIStyle
	{
		public GUIStyleState normal = new GUIStyleState();
		public RectOffset border = new RectOffset();
		public Font font;
		public int fontSize;
		public TextAnchor alignment;
		public bool richText;
		public Vector2 contentOffset;
		public static GUIStyle none { get { return new GUIStyle(); } }
	}

	public static class GUI
	{
		internal static List<Engine.GuiLabel> s_Labels = new List<Engine.GuiLabel>(), s_LastLabels = new List<Engine.GuiLabel>();
		internal static List<Engine.GuiTextField> s_Fields = new List<Engine.GuiTextField>(), s_LastFields = new List<Engine.GuiTextField>();
		static string s_NextName, s_Focus;
		static bool s_TypedUsed;

		public static int depth { get; set; }

		internal static void BeginFrame()
		{
			s_Labels = new List<Engine.GuiLabel>(); s_Fields = new List<Engine.GuiTextField>();
			s_LastLabels = s_Labels; s_LastFields = s_Fields;
			s_TypedUsed = false;
		}
		internal static void Reset()
		{
			s_Labels = new List<Engine.GuiLabel>(); s_Fields = new List<Engine.GuiTextField>();
			s_LastLabels = s_Labels; s_LastFields = s_Fields;
			s_NextName = s_Focus = null; s_TypedUsed = false; depth = 0;
		}

		public static void Label(Rect position, string text) { s_Labels.Add(new Engine.GuiLabel { rect = position, text = text }); }
		/// <summary>
		/// The style argument is ignored and nothing is drawn; the label is only recorded for
		/// Engine.GuiLabels.
		/// </summary>
		public static void Label(Rect position, Texture image, GUIStyle style) { s_Labels.Add(new Engine.GuiLabel { rect = position, image = image }); }

		public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
		{
			string name = s_NextName; s_NextName = null;
			text = text ?? "";
			bool target = s_Focus != null ? s_Focus == name : s_Fields.Count == 0;
			if (target && !s_TypedUsed && Input.s_FrameTyped.Length > 0)
			{
				s_TypedUsed = true;
				var sb = new StringBuilder(text);
				foreach (char ch in Input.s_FrameTyped)
				{
					if (ch == '\b') { if (sb.Length > 0) sb.Length--; }
					else if (ch != '\r' && ch != '\n') sb.Append(ch);
				}
				text = sb.ToString();
				if (maxLength > 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
			}
			s_Fields.Add(new Engine.GuiTextField { rect = position, text = text, controlName = name });
			return text;
		}
		public static void SetNextControlName(string name) { s_NextName = name; }
		public static void FocusControl(string name) { s_Focus = name; }
	}
}
