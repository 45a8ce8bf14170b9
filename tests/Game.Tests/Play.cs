using System;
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
	static readonly string data_path = Path.Combine(Path.GetTempPath(), "game-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);
	static GameServer.Server server;
	static readonly string server_url;
	static readonly int port;

	static Play()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		server_url = "http://127.0.0.1:" + port;
		Environment.SetEnvironmentVariable("GAME_SERVER_URL", server_url + "/lineglog/");
		Environment.SetEnvironmentVariable("GA_COLLECT_URL", "http://127.0.0.1:" + port + "/collect");
	}

	// a new, empty game server: each test class's constructor starts one for each of its tests
	public static void NewServer()
	{
		if (server != null) server.Stop();
		if (Directory.Exists(data_path + ".server")) Directory.Delete(data_path + ".server", true);
		server = new GameServer.Server(GameServer.Options.Parse(new[] { "--port", port.ToString(), "--log-dir", data_path + ".server" }));
		server.Start();
		new Thread(server.Run) { IsBackground = true }.Start();
	}

	// what the game server stand-in has received and keeps (its debug pages /_hits and /_state)
	public static string ServerGet(string path)
	{
		using (var client = new WebClient()) {
			client.Encoding = System.Text.Encoding.UTF8;
			return client.DownloadString(server_url + path);
		}
	}

	public static void Fresh()
	{
		Engine.Reset();
		if (Directory.Exists(data_path)) Directory.Delete(data_path, true);
		Engine.DataPath = data_path;
		Directory.CreateDirectory(data_path);
		File.Delete(data_path + ".PlayerPrefs.txt");
		// the game's statics start over as in a new process
		var statics = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
		foreach (var name in new[] { "inited", "crystal_loaded" }) {
			typeof(Data).GetField(name, statics).SetValue(null, false);
		}
		typeof(Data).GetField("_crystal_num", statics).SetValue(null, 0);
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

	public static string Screen()
	{
		return Host.ScreenText();
	}

	// runs frames until the condition holds (at most the given seconds of game time)
	public static bool Until(Func<bool> condition, float seconds = 30f)
	{
		for (float t = 0; t < seconds; t += 0.1f) {
			if (condition()) return true;
			Engine.RunSeconds(0.1f);
		}
		return condition();
	}
}
