using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts every test on a clean engine and an empty data folder, as a newly installed game.
public static class Play
{
	static readonly string data_path = Path.Combine(Path.GetTempPath(), "game-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);

	public static void Fresh()
	{
		Engine.Reset();
		if (Directory.Exists(data_path)) Directory.Delete(data_path, true);
		Engine.DataPath = data_path;
		Directory.CreateDirectory(data_path);
		File.Delete(data_path + ".PlayerPrefs.txt");
	}
}
