/*
 * Starts a new game from Data.Reset, saves and loads it back, and writes raw saves through
 * SavePath, each test on a fresh data folder and a new server. The constructor gives each test a
 * folder of its own and a main camera. Saves are written on threads, so WaitSaved polls the save
 * files before anything is asserted about them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

public class SaveDataTests
{
	public SaveDataTests()
	{
		Play.NewServer();
		Play.Fresh();
		var camera = new GameObject("Main Camera");
		camera.tag = "MainCamera";
		camera.AddComponent<Camera>();
	}

	/// <summary>
	/// Empty slots read as 0, so an empty five-slot party gives new int[5].
	/// </summary>
	static int[] Nos(Party party)
	{
		return party.Select(s => s == null ? 0 : s.no).ToArray();
	}

	/// <summary>
	/// Maps any monster number into 1..Status.Length. For example, were Status.Length 100, 286
	/// would become 86 and 95 would stay 95.
	/// </summary>
	static int Wrapped(int no)
	{
		return (no - 1) % Status.Length + 1;
	}

	[Fact]
	public void NewGameGivesStarterMonstersAndMoney()
	{
		Data.Reset();

		Assert.Equal(new[] { 95, 3, 14, 286, 6 }.Select(Wrapped).ToArray(), Nos(Data.partys[0]));
		Assert.Equal(6, Data.partys.Count);
		Assert.All(Data.partys.Skip(1), p => Assert.Equal(new int[5], Nos(p)));
		Assert.Equal(500, Data.coin_num);
		Assert.True(2 <= Data.crystal_num);
		Assert.Equal(200, Data.friend_point);
	}

	// Data.Save writes each save to a new file on a thread: wait until the given number are written
	static void WaitSaved(int count)
	{
		// It returns once the file count matches and the total size is non-zero and the same on
		// two polls 100 ms apart. After 10 seconds it gives up without failing.
		long last = -1;
		var watch = Stopwatch.StartNew();
		while (watch.ElapsedMilliseconds < 10000) {
			var files = SavePath.Files("data", null);
			long size = files.Sum(f => new FileInfo(f).Length);
			if (files.Count == count && size == last && 0 < size) return;
			last = size;
			Thread.Sleep(100);
		}
	}

	[Fact]
	public void SavedGameLoadsBackInAFreshState()
	{
		Data.Reset();
		WaitSaved(1);
		Data.coin_num = 1234;
		Data.statuses.Add(new Status(7));
		Data.Save();
		WaitSaved(2);
		var saved = Nos(Data.partys[0]);

		// Empties the in-memory state, so every value asserted below can only come from Load.
		Data.statuses = new Statuses();
		Data.partys = new List<Party>();
		Data.coin_num = 0;
		Data.player = null;
		Assert.True(Data.Load());

		Assert.Equal(saved, Nos(Data.partys[0]));
		// There are six monsters: the five starters and the one added, last at index 5.
		Assert.Equal(6, Data.statuses.Count);
		Assert.Equal(Wrapped(7), Data.statuses[5].no);
		Assert.Equal(1234, Data.coin_num);
		Assert.NotNull(Data.player);
	}

	[Fact]
	public void EachSaveIsEncryptedAnewAndALongerNameIsASaveOfItsOwn()
	{
		Assert.True(SavePath.Serialize("coins", 5));
		Thread.Sleep(2);
		Assert.True(SavePath.Serialize("coins", 5));
		var files = SavePath.Files("coins", null);
		Assert.Equal(2, files.Count);
		// The same value saved twice gives different bytes on disk.
		Assert.NotEqual(File.ReadAllBytes(files[0]), File.ReadAllBytes(files[1]));
		// loading "coins" neither reads nor deletes the newer "coins.txt"
		Assert.True(SavePath.Serialize("coins.txt", 7));
		Assert.Equal(5, SavePath.DeSerialize("coins"));
		Assert.Equal(7, SavePath.DeSerialize("coins.txt"));
	}
}
