using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test plays a newly installed game from its start (host/) against a new game server stand-in,
// which runs in this process on a free loopback port (NewServer).
public static class Play
{
	/// <summary>
	/// The process id keeps two test runs on one machine out of each other's folders. The game
	/// statics and the single server port are shared, so tests in this assembly never run in
	/// parallel.
	/// </summary>
	static readonly string root = Path.Combine(Path.GetTempPath(), "game-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);
	static string data_path;
	static int installs;
	static GameServer.Server server;
	static readonly string server_url;
	static readonly int port;

	static Play()
	{
		// Port 0 lets the system choose a free port. The listener is closed at once so the server
		// can bind that port.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		server_url = "http://127.0.0.1:" + port;
		// These are set before any game starts. OtherPlayer appends paths such as "user.xml" to
		// the URL, so it must end with a slash.
		Environment.SetEnvironmentVariable("GAME_SERVER_URL", server_url + "/lineglog/");
		Environment.SetEnvironmentVariable("GA_COLLECT_URL", "http://127.0.0.1:" + port + "/collect");
	}

	// a new, empty game server: each test class's constructor starts one for each of its tests
	public static void NewServer()
	{
		// The old server is stopped first because the new one binds the same port.
		if (server != null) server.Stop();
		// Deleting the log folder is what makes the new server empty.
		if (Directory.Exists(root + ".server")) Directory.Delete(root + ".server", true);
		server = new GameServer.Server(GameServer.Options.Parse(new[] { "--port", port.ToString(), "--log-dir", root + ".server" }));
		server.Start();
		// A background thread, so a server still running does not keep the test process alive.
		new Thread(server.Run) { IsBackground = true }.Start();
	}

	// what the game server stand-in has received and keeps (its debug pages /_hits and /_state)
	public static string ServerGet(string path)
	{
		using (var client = new WebClient()) {
			// UTF-8, so Japanese names in the state page compare as written.
			client.Encoding = System.Text.Encoding.UTF8;
			return client.DownloadString(server_url + path);
		}
	}

	public static void Fresh()
	{
		// The engine is reset before the data path changes.
		Engine.Reset();
		// a data folder of its own: what the last game's threads still write goes to the old one
		data_path = Path.Combine(root, (++installs).ToString());
		Directory.CreateDirectory(data_path);
		Engine.DataPath = data_path;
		NewProcess();
	}

	// the game started again on the same data (once the last save is written)
	public static void Restart(string scene)
	{
		// The pause lets a save that was just requested take the guard. Locking the guard with an
		// empty body then waits until that save finishes.
		Thread.Sleep(500);
		lock (typeof(Data).GetField("save_guard", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)) { }
		Engine.Reset();
		NewProcess();
		Host.Start(scene, data_path);
	}

	static void NewProcess()
	{
		// the game's statics start over as in a new process
		var statics = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
		// The private statics are reset by name, so a renamed field fails here with a null
		// reference.
		typeof(SavePath).GetField("_dataPath", statics).SetValue(null, null);
		foreach (var name in new[] { "inited", "crystal_loaded" }) {
			typeof(Data).GetField(name, statics).SetValue(null, false);
		}
		typeof(Data).GetField("_crystal_num", statics).SetValue(null, 0);
		// a new process has no session with the game server yet
		foreach (var name in new[] { "csrf_id", "csrf_key" }) {
			typeof(GLog).GetField(name, statics).SetValue(null, string.Empty);
		}
		LayoutRankingList.last_adventure_key = null;
		ServerData.rankings = null;
	}

	// a new player starts the game at this scene
	public static void Start(string scene)
	{
		Fresh();
		Host.Start(scene, data_path);
	}

	public static void Do(params string[] commands)
	{
		foreach (var command in commands) Host.Command(command);
	}

	// taps the first text on screen that holds these words (a list line is tapped through its texts)
	public static void TapText(string words)
	{
		// The first matching text line wins, so the words must not also appear in an earlier line.
		var line = Screen().Split('\n').FirstOrDefault(l => l.StartsWith("text ") && l.Contains(words));
		Assert.True(line != null, "nothing on screen says " + words + "\n" + Screen());
		// Unlike Tap in the periphery tests, the position is taken from the end of the line.
		var m = Regex.Match(line, @"\((-?\d+),(-?\d+)\)$");
		Do("tap " + m.Groups[1].Value + " " + m.Groups[2].Value, "wait 1");
	}

	public static string Screen()
	{
		return Host.ScreenText();
	}

	// the periphery's menus are up (its footer is drawn once the server has answered)
	public static bool InMenus()
	{
		return Application.loadedLevelName == "periphery" && Screen().Contains("button #etc-menu");
	}

	// runs frames until the condition holds (at most the given seconds of game time; the game's own threads,
	// as GLog's saves, run in real time: they get at least a tenth of it, however fast the frames go)
	public static bool Until(Func<bool> condition, float seconds = 30f)
	{
		for (float t = 0; t < seconds; t += 0.1f) {
			if (condition()) return true;
			Engine.RunSeconds(0.1f);
			Thread.Sleep(10);
		}
		// The condition is checked once more after the last frames, so time spent in the final
		// step still counts.
		return condition();
	}

	// ---- the stage (puzzle battle), shared by the stage tests ----

	// as LayoutPartyHelper leaves it before LayoutLoading opens the stage (no quest: Puzzle.Start's default)
	public static void Enter(Adventure adventure)
	{
		Play.Start("title");
		Tutorial.Instance.Finish();
		Data.SetPlayParty(0);
		if (adventure != null) Data.SetAdventure(adventure); else Data.UnsetAdventure();
		Host.Start("stage", Engine.DataPath);
		// The stage first shows a confirmation; play starts only after #submit, with all 45 blocks
		// in place.
		Assert.True(Play.Until(() => Play.Screen().Contains("button #submit"), 20));
		Play.Do("tap #submit");
		Assert.True(Play.Until(() => Places.Instance.dungeon_state == Places.DungeonState.Play && Puzzle.Instance.blocks.Count == 45, 20));
		Play.Do("wait 2");
	}

	public static Adventure Quest(int group, int category, int no)
	{
		return new Adventure(new AdventureCategory(new AdventureGroup(group), category), no);
	}

	public static string At(Vector3 world)
	{
		var p = Camera.main.WorldToScreenPoint(world);
		return Mathf.RoundToInt(p.x) + " " + Mathf.RoundToInt(p.y);
	}

	// three touching blocks of one colour at rest (a falling one would slip from under the drag), as a drag over their screen positions
	public static string Chain()
	{
		Func<PuzzleBlock, bool> still = b => !b.die && b.rigidbody2D.velocity.magnitude < 0.1f;
		string drag = null;
		Until(() => {
			foreach (var b in Puzzle.Instance.blocks.Where(still)) {
				if (!b.is_prop) continue;
				foreach (var n1 in b.neighbors.Keys.Where(n => n.prop == b.prop && still(n))) {
					// n2 must differ from b, so the drag runs over three different blocks: b, n1,
					// then n2.
					foreach (var n2 in n1.neighbors.Keys.Where(n => n != b && n.prop == b.prop && still(n))) {
						drag = "drag " + At(b.transform.position) + " " + At(n1.transform.position) + " " + At(n2.transform.position);
						return true;
					}
				}
			}
			return false;
		}, 3);
		// If no chain is found within 3 seconds, a shake still ends the turn.
		return drag ?? "tap #shake";
	}

	public static void EndTurn()
	{
		Play.Do(Chain());
		// First the turn has to leave Play. Otherwise the wait for Play below would return at
		// once.
		Assert.True(Play.Until(() => Places.Instance.dungeon_state != Places.DungeonState.Play, 15));
		Assert.True(Play.Until(() => Places.Instance.dungeon_state == Places.DungeonState.Play || Places.Instance.finish, 20));
	}

	// (the test's shortcut) the monsters of this dungeon fall to the next attack
	public static void ClearDungeon()
	{
		// At 1 hp every monster falls to any hit. The loop still gives up after 10 turns.
		foreach (var m in Places.Instance.monsters) m.status.hp = 1;
		var seek = MapTiles.Instance.now;
		for (int i = 0; i < 10 && Places.Instance.ExistsMonsters(); i++) EndTurn();
		Assert.False(Places.Instance.ExistsMonsters());
		// Clearing the monsters is not enough: the map has to move on, or the quest has to end.
		Assert.True(Play.Until(() => MapTiles.Instance.now != seek || Places.Instance.finish, 20));
	}
}

// another player of the same server, posting the form fields GLog sends
public class OtherPlayer
{
	public readonly string uid;
	string csr_id, csr_key;

	public OtherPlayer(string name, string invitation = null, params int[] monsters)
	{
		// The first session carries no uid and creates the user. The second session is opened as
		// that user.
		Session(null);
		var user = Post("user.xml", "usr_name", name, "invitation", invitation ?? string.Empty);
		uid = Regex.Match(user, "uid=\"(\\w+)\"").Groups[1].Value;
		Session(uid);
		// its monsters (two with a leader skill unless given), as character logs
		if (monsters.Length == 0) monsters = new[] { 4, 6 };
		var fields = new List<string>();
		for (int i = 0; i < monsters.Length; i++) {
			// Each monster gets its own code, 1, 2 and so on.
			fields.AddRange(new[] { "logs[" + i + "][type]", "character", "logs[" + i + "][vec]", "1", "logs[" + i + "][vals][code]", (i + 1).ToString(), "logs[" + i + "][vals][no]", monsters[i].ToString(), "logs[" + i + "][vals][lv]", "1" });
		}
		Post("log.xml", fields.ToArray());
	}

	// the game's own player, for what only a quest would send
	public OtherPlayer(string existing_uid, bool existing)
	{
		uid = existing_uid;
		Session(uid);
	}

	void Session(string as_uid)
	{
		var csrf = Post("csrf.xml", "uid", as_uid ?? string.Empty);
		csr_id = Regex.Match(csrf, "csr_id=\"(\\w+)\"").Groups[1].Value;
		csr_key = Regex.Match(csrf, "csr_key=\"(\\w+)\"").Groups[1].Value;
	}

	public string Post(string path, params string[] fields)
	{
		var form = new NameValueCollection();
		// Before the first session there is no csr_id, so none is sent.
		if (csr_id != null) form["csr_id"] = csr_id;
		if (uid != null) form["uid"] = uid;
		// Fields go in name and value pairs. A last name without a value is dropped, and a
		// repeated name keeps its last value.
		for (int i = 0; i + 1 < fields.Length; i += 2) form[fields[i]] = fields[i + 1];
		using (var client = new WebClient()) {
			if (csr_key != null) client.Headers["csr_key"] = csr_key;
			return System.Text.Encoding.UTF8.GetString(client.UploadValues(Environment.GetEnvironmentVariable("GAME_SERVER_URL") + path, form));
		}
	}

	public void Score(int score)
	{
		// A score for quest 1-1-1.
		Post("log.xml", "logs[0][type]", "action", "logs[0][vals][agroup]", "1", "logs[0][vals][acat]", "1", "logs[0][vals][adv]", "1", "logs[0][vals][score]", score.ToString());
	}
}
