// The start: does the host's part of the Unity player. It sets the screen, the data and resources
// folders, hands the game's scene code to the engine stand-in, loads a scene and runs frames,
// reading one command a line from standard input (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using XmlLayout;

public static class Host
{
	/// <summary>
	/// Seconds of engine time run after each input command, so the scene has reacted before the
	/// next command or a screen dump.
	/// </summary>
	const float AFTER_INPUT = 0.5f;

	static int Main(string[] args)
	{
		string scene = "title";
		string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "save");
		// "--data DIR" sets the save folder; any other argument names the scene, so with several
		// scene names the last one wins.
		for (int i = 0; i < args.Length; i++) {
			if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
			else scene = args[i];
		}
		Start(scene, data);
		string line;
		// Ends at the end of input, when the engine reports it has quit, or when a command returns
		// false; an exception from one command is printed and reading goes on.
		while (!Engine.Quitted && (line = Console.ReadLine()) != null) {
			try {
				if (!Command(line)) break;
			} catch (Exception e) {
				Console.WriteLine("error: " + e.Message);
			}
		}
		return 0;
	}

	// the player starts the game on this data folder
	public static void Start(string scene, string data)
	{
		Directory.CreateDirectory(data);
		Engine.DataPath = Path.GetFullPath(data);
		// CodeBase is a URI, hence the Uri step to a local path; Resources is the folder next to
		// the assembly that holds Scenes.
		Engine.ResourcesPath = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Scenes).Assembly.CodeBase).LocalPath), "Resources");
		Engine.SetScreen(640, 1136);
		Engine.SceneLoader = Scenes.Load;
		Engine.LoadScene(scene);
		// A second of frames after loading, so the first command meets a scene that has already
		// run its start-up.
		Engine.RunSeconds(1f);
	}

	// one command line; false to quit
	public static bool Command(string line)
	{
		var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		// Blank lines and lines whose first word starts with // are skipped and count as success;
		// the trimmed line goes on whole so "type" keeps inner spaces.
		if (words.Length == 0 || words[0].StartsWith("//")) return true;
		return Run(words, line.Trim());
	}

	static bool Run(string[] words, string line)
	{
		switch (words[0]) {
		case "tap":
			var at = Point(words, 1);
			Engine.SetMouse(at, true);
			// Press and release come in back-to-back calls at the same point, with no frames run
			// between them.
			Engine.SetMouse(at, false);
			Engine.RunSeconds(AFTER_INPUT);
			break;
		case "hold":
			var hold = Point(words, 1);
			Engine.SetMouse(hold, true);
			// The duration is always the last word, so both "hold 100 200 1.5" and "hold #ok 1.5"
			// work.
			Engine.RunSeconds(Number(words[words.Length - 1]));
			Engine.SetMouse(hold, false);
			Engine.RunSeconds(AFTER_INPUT);
			break;
		case "drag":
			var points = new List<Vector2>();
			// Words after the command are read as X Y pairs, and an odd trailing word is ignored;
			// fewer than two numbers leaves the list empty, so points[0] throws and Main prints
			// the error.
			for (int i = 1; i + 1 < words.Length; i += 2) points.Add(new Vector2(Number(words[i]), Number(words[i + 1])));
			Engine.SetMouse(points[0], true);
			for (int i = 1; i < points.Count; i++) {
				// Each segment is walked in four pressed steps: from (0,0) to (40,0) the mouse
				// visits x 10, 20, 30 and 40.
				for (int k = 1; k <= 4; k++) Engine.SetMouse(Vector3.Lerp(points[i - 1], points[i], k / 4f), true);
			}
			Engine.SetMouse(points[points.Count - 1], false);
			Engine.RunSeconds(AFTER_INPUT);
			break;
		case "wait":
			Engine.RunSeconds(Number(words[1]));
			break;
		case "type":
			// Everything after the first space of the trimmed line, so "type a  b" types "a  b"
			// with both spaces.
			Engine.TypeText(line.Substring(line.IndexOf(' ') + 1));
			Engine.RunSeconds(AFTER_INPUT);
			break;
		case "key":
			// Key names match KeyCode members case-insensitively: "key return" gives
			// KeyCode.Return.
			Engine.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true));
			Engine.RunSeconds(AFTER_INPUT);
			break;
		case "screen":
			Console.Write(ScreenText());
			break;
		case "quit":
			return false;
		default:
			Console.WriteLine("error: unknown command " + words[0]);
			break;
		}
		return true;
	}

	static float Number(string s)
	{
		// Invariant culture, so "0.5" parses the same under any system locale.
		return float.Parse(s, CultureInfo.InvariantCulture);
	}

	// "X Y", "#id" or ".class": a screen point
	static Vector2 Point(string[] words, int at)
	{
		string target = words[at];
		if (target.StartsWith("#") || target.StartsWith(".")) {
			// Nodes() sorts nodes with an enabled collider last, so LastOrDefault prefers a
			// tappable match over a plain one with the same id or class.
			var node = Nodes().LastOrDefault(n => target[0] == '#' ? n.id == target.Substring(1) : n.HasClass(target.Substring(1)));
			if (!node) throw new ArgumentException("nothing on screen is " + target);
			return ScreenPoint(node.gameObject);
		}
		// Otherwise this word and the next are the coordinates, as in "tap 320 568".
		return new Vector2(Number(words[at]), Number(words[at + 1]));
	}

	// live layout nodes, those with a collider first
	static IEnumerable<DomNode> Nodes()
	{
		// The key is 1 for an enabled collider and 0 otherwise, and OrderBy is stable, so nodes
		// with enabled colliders end up after the rest, each group in AllGameObjects order.
		return Engine.AllGameObjects.Where(go => go.activeInHierarchy).Select(go => go.GetComponent<DomNode>()).Where(n => n && n.attributes != null)
			.OrderBy(n => n.collider && n.collider.enabled ? 1 : 0);
	}

	static bool InLayout(GameObject go)
	{
		// Walks from the object up through its parents looking for a DomDocument; ScreenText uses
		// this to keep layout objects out of the plain "object" lines.
		for (var t = go.transform; t; t = t.parent) {
			if (t.GetComponent<DomDocument>()) return true;
		}
		return false;
	}

	static Camera CameraOf(GameObject go)
	{
		// The first camera found on the object or an ancestor, falling back to Camera.main.
		for (var t = go.transform; t; t = t.parent) {
			if (t.camera) return t.camera;
		}
		return Camera.main;
	}

	static Vector2 ScreenPoint(GameObject go)
	{
		Bounds b;
		// Centre of the enabled collider's bounds, else of the renderer's bounds, else the
		// object's position.
		if (go.collider && go.collider.enabled) b = go.collider.bounds;
		else if (go.renderer) b = go.renderer.bounds;
		else b = new Bounds(go.transform.position, Vector3.zero);
		var cmr = CameraOf(go);
		// Without any camera the point is (0,0), which still passes OnScreen, so such an object is
		// listed at (0,0).
		return cmr ? (Vector2)cmr.WorldToScreenPoint(b.center) : Vector2.zero;
	}

	static bool OnScreen(Vector2 p)
	{
		// Both edges are inclusive, so a point exactly on the border still counts as on screen.
		return 0 <= p.x && p.x <= Screen.width && 0 <= p.y && p.y <= Screen.height;
	}

	static string Name(DomNode node)
	{
		if (!string.IsNullOrEmpty(node.id)) return "#" + node.id;
		var cls = node.attributes["class"];
		// Only the first class is shown: class "btn big" gives ".btn", which Point can look up
		// again.
		if (!string.IsNullOrEmpty(cls)) return "." + cls.Split(' ')[0];
		return node.tagName;
	}

	static string At(Vector2 p)
	{
		return "(" + Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.y) + ")";
	}

	// what a player sees: texts, what can be tapped, and other objects
	public static string ScreenText()
	{
		var sb = new System.Text.StringBuilder();
		sb.AppendLine("scene " + Application.loadedLevelName);
		var lines = new List<KeyValuePair<Vector2, string>>();
		foreach (var go in Engine.AllGameObjects) {
			if (!go.activeInHierarchy) continue;
			var node = go.GetComponent<DomNode>();
			var text = node as DomText;
			var p = ScreenPoint(go);
			if (!OnScreen(p)) continue;
			// Texts need an enabled renderer and non-empty text; newlines are escaped so every
			// item stays on one output line.
			if (text) {
				if (text.renderer && text.renderer.enabled && !string.IsNullOrEmpty(text.text)) {
					lines.Add(new KeyValuePair<Vector2, string>(p, "text " + Name(text) + " \"" + text.text.Replace("\n", "\\n") + "\" " + At(p)));
				}
			} else if (node) {
				var ts = go.GetComponent<TouchSide>();
				// A button is a layout node with an enabled TouchSide and an enabled collider; its
				// href is appended when set.
				if (ts && ts.enabled && node.collider && node.collider.enabled) {
					var href = node.attributes["href"];
					lines.Add(new KeyValuePair<Vector2, string>(p, "button " + Name(node) + " " + At(p) + (string.IsNullOrEmpty(href) ? "" : " href=" + href)));
				}
			} else if (go.renderer && go.renderer.enabled && !InLayout(go)) {
				// a block shows its colour (or kind) to the player
				var block = go.GetComponent<BlockCircle>();
				// Reached only for rendered objects that carry no DomNode and sit outside any
				// layout.
				lines.Add(new KeyValuePair<Vector2, string>(p, (block ? "block " + block.prop : "object " + go.name) + " " + At(p)));
			}
		}
		// Screen y grows upward, so descending y lists items top to bottom; rounding y lets items
		// on one row sort left to right by x.
		foreach (var line in lines.OrderByDescending(l => Mathf.RoundToInt(l.Key.y)).ThenBy(l => l.Key.x)) sb.AppendLine(line.Value);
		foreach (var label in Engine.GuiLabels) sb.AppendLine("label \"" + label.text + "\"");
		foreach (var field in Engine.GuiTextFields) sb.AppendLine("textfield \"" + field.text + "\"");
		// "end" closes every dump, so whoever reads standard output knows the screen listing is
		// complete.
		sb.AppendLine("end");
		return sb.ToString();
	}
}
