/*
 * These tests drive the monster screens end to end with scripted Play taps against a fresh server,
 * then check both the rendered screen text and the Data model. Each test starts a new game, adds
 * monsters straight into Data.statuses with Got, and finds the node that shows a given Status with
 * Tap. Where a result must also reach disk, Saved reloads the save until it matches, because the
 * write finishes later than the in-memory change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using XmlLayout;
using Xunit;

// The monster screens of the periphery scene (P5-P10), played from a new game.
public class CharacterTests
{
	/// <summary>
	/// xUnit builds a new instance for every Fact, so each test gets its own server.
	/// </summary>
	public CharacterTests()
	{
		Play.NewServer();
	}

	static void NewGame()
	{
		Play.Start("title");
		Play.Do("tap #init");
		// Until returns false if the menus never appear, so the test stops here rather than
		// tapping on the title screen.
		Assert.True(Play.Until(() => Play.InMenus()));
		Play.Do("wait 1");
	}

	// a monster got as the gacha or a capture gives one (Data.statuses.Add), at level 1 or at its max level
	static Status Got(int no, bool max_lv = false)
	{
		var status = new Status(no);
		// Setting exp to what Level2Exp gives for max_lv puts the monster at its max level without
		// touching any other field.
		if (max_lv) status.exp = status.Level2Exp(status.max_lv);
		Data.statuses.Add(status);
		return status;
	}

	// taps the line or slot that shows this monster
	static void Tap(Status status)
	{
		DomNode node = null;
		// Matches the node's "character" entry by reference, so two monsters of the same number,
		// as in the sell test, stay apart; only active nodes with an enabled collider count, since
		// those are the ones that can be tapped.
		Assert.True(Play.Until(() => (node = Engine.AllGameObjects.Where(go => go.activeInHierarchy).Select(go => go.GetComponent<DomNode>())
			.LastOrDefault(n => n && n.collider && n.collider.enabled && ReferenceEquals(n["character"], status))) != null, 5));
		var p = Camera.main.WorldToScreenPoint(node.collider.bounds.center);
		// The invariant culture keeps the decimal point a '.', so the tap command reads the same
		// in any locale.
		Play.Do(string.Format(CultureInfo.InvariantCulture, "tap {0} {1}", p.x, p.y));
	}

	static bool Shows(string text)
	{
		return Play.Screen().Contains(text);
	}

	// Data.Save writes on a thread: load the save back until it holds what is expected
	static bool Saved(Func<bool> check)
	{
		// Up to 50 tries 100 ms apart, about five seconds; the load must succeed and the check
		// must pass in the same try.
		for (int i = 0; i < 50; i++) {
			if (Data.Load() && check()) return true;
			Thread.Sleep(100);
		}
		return false;
	}

	[Fact]
	public void ListAndDetailShowTheMonstersAndTheDetailClearsTheNewMark()
	{
		NewGame();
		var got = Got(1);
		Play.Do("wait 2", "tap #character-menu");
		Assert.Contains(".center-text \"1\"", Play.Screen());

		Play.Do("tap #character-list", "wait 1");
		// Only the monster just added is unseen, so exactly one line carries the NEW mark.
		Assert.Equal(1, Play.Screen().Split('\n').Count(l => l.Contains("\"NEW\"")));
		Tap(got);
		Assert.True(Shows("#title-text \"ファイアぷに\"") && Shows("#prop-text \"火属性\""));
		Assert.True(got.shown);

		Play.Do("tap #back-button");
		Assert.False(Shows("\"NEW\""));
	}

	[Fact]
	public void SortByEachKeyIsKeptInPlayerPrefs()
	{
		NewGame();
		Got(1);
		Got(12, true);
		Play.Do("tap #character-menu", "tap #character-list");

		// Each key maps a Status to an int whose ascending order is the order the screen should
		// show; the descending keys negate their value so one ascending check serves all nine.
		var keys = new Dictionary<string, Func<Status, int>> {
			{ "createdatetime-desc", s => -s.createdate_tick }, { "lv-desc", s => -s.lv }, { "hp-desc", s => -s.max_hp },
			{ "atk-desc", s => -s.atk }, { "def-desc", s => -s.def }, { "cost-desc", s => -s.cost },
			{ "rare-desc", s => -s.rare }, { "prop-asc", s => (int)s.prop }, { "sp-asc", s => s.max_sp },
		};
		foreach (var key in keys) {
			Play.Do("tap #order-box", "tap #" + key.Key);
			var values = Data.statuses.Select(key.Value).ToList();
			// The sort reorders Data.statuses itself, so the list must equal its own ascending
			// copy; ties pass.
			Assert.Equal(values.OrderBy(v => v), values);
		}
		// sp-asc is the last key tapped, so its label stays on the title note.
		Assert.True(Shows("#title-note-text \"SP\""));

		// a restart keeps the key
		var dir = Engine.DataPath;
		// Reset followed by Host.Start on the same DataPath acts as a restart that keeps the saved
		// files and PlayerPrefs.
		Engine.Reset();
		Host.Start("periphery", dir);
		Assert.Equal("sp-asc", PlayerPrefs.GetString("character-sort"));
		Play.Do("tap #character-menu", "tap #character-list");
		Assert.True(Shows("#title-note-text \"SP\""));

		// a new game lists them in acquisition order again
		Host.Start("title", dir);
		Play.Do("tap #init");
		Assert.True(Play.Until(() => Play.InMenus()));
		Play.Do("tap #character-menu", "tap #character-list");
		Assert.True(Shows("#title-note-text \"入手\""));
	}

	[Fact]
	public void LevelUpFeedsTwoMonstersToTheBaseForCoins()
	{
		NewGame();
		var king = Data.statuses[0];
		var light = Got(4);
		var fire = Got(1);
		Play.Do("tap #character-menu", "tap #character-up-list");
		Tap(king);
		Play.Do("tap #multi-select");
		Tap(light);
		Tap(fire);
		Assert.True(Shows(".note-text \"2\""));
		Play.Do("tap #sell-submit");
		// ぷにキング is light: ライトぷに gives 5 x 1.5, ファイアぷに 5; 100 coins a feeder at level 1
		Assert.True(Shows("\"獲得経験値 12\"") && Shows("\"必要コイン 200\""));

		Play.Do("tap .submit");
		// A new game's 500 coins minus 200 for the two feeders leaves 300; the exp is 7.5 + 5 =
		// 12.5, shown and stored as 12.
		Assert.True(Play.Until(() => Data.coin_num == 300));
		Assert.Equal(12, king.exp);
		Assert.DoesNotContain(light, Data.statuses);
		Assert.DoesNotContain(fire, Data.statuses);
		Assert.True(Shows("#title-text \"ぷにキング\"") && Shows(".bar-text \"12/46\""));
		// 5 starting monsters + 2 added - 2 fed = 5.
		Assert.True(Saved(() => Data.coin_num == 300 && Data.statuses.Count == 5 && Data.statuses.Any(s => s.no == king.no && s.exp == 12)));
	}

	[Fact]
	public void ComposeTwoMaxLevelMonstersIntoOneOfTheShownResults()
	{
		NewGame();
		var fire = Got(1, true);
		var aqua = Got(2, true);
		Got(3);
		// Enough for the 6000-coin cost, leaving 10000 - 6000 = 4000.
		Data.coin_num = 10000;
		Play.Do("tap #character-menu", "tap #character-compose", "tap #multi-select");
		Tap(fire);
		Tap(aqua);
		Play.Do("tap #sell-submit");
		// each makes one dragon: フレイムドラゴン or アイスドラゴン, even chances; 3000 coins a material at level 30
		Assert.True(Play.Until(() => Shows("#need-coin \"必要コイン 6000\"") && Play.Screen().Split('\n').Count(l => l.Contains(".composed-per \"50%\"")) == 2));

		Play.Do("tap .submit");
		Assert.True(Play.Until(() => Data.coin_num == 4000 && Shows("#back-button")));
		Play.Do("wait 1");
		var made = Data.statuses.Last();
		Assert.Contains(made.name, new[] { "フレイムドラゴン", "アイスドラゴン" });
		Assert.True(Shows("#title-text \"" + made.name + "\""));
		Assert.DoesNotContain(fire, Data.statuses);
		Assert.DoesNotContain(aqua, Data.statuses);
		// 5 starting monsters + 3 added - 2 materials + 1 made = 7.
		Assert.Equal(7, Data.statuses.Count);
	}

	[Fact]
	public void SellAsksFirstAndPartyMembersCannotBeChosen()
	{
		NewGame();
		var one = Got(1);
		var two = Got(1);
		// The extra exp makes this copy differ from the first when sold.
		two.exp = 200;
		Play.Do("tap #character-menu", "tap #character-sell-list");

		// a party member or nothing chosen: nothing to sell
		Tap(Data.partys[0][0]);
		Play.Do("tap #sell-submit");
		Assert.True(Shows("\"選択数 0体\""));
		Assert.False(Shows("売ってよいですか"));

		Tap(one);
		Tap(two);
		Assert.True(Shows("\"売却額 500コイン\"") && Shows("\"選択数 2体\"") && Shows(".note-text \"2\""));
		Play.Do("tap #sell-submit");
		Assert.True(Shows("#alert-text \"売ってよいですか？\""));
		Play.Do("tap #submit");
		// 500 starting coins + 500 from the sale.
		Assert.Equal(1000, Data.coin_num);
		Assert.Equal(5, Data.statuses.Count);
		Assert.True(Saved(() => Data.coin_num == 1000 && Data.statuses.Count == 5));
	}

	[Fact]
	public void BookShowsABingoLineAndGivesItsRewards()
	{
		NewGame();
		// a new game owns No.2, 3, 6, 10 and 11: 1, 4 and 5 complete the first row of page 1
		Got(1);
		Got(4);
		Got(5);
		int crystal = Data.crystal_num, friend = Data.friend_point;
		Play.Do("wait 2", "tap #character-menu");
		// The bingo counts as soon as the three monsters are owned, before the book is opened.
		Assert.Equal(1, Data.bookstatuses.BingoCount());

		Play.Do("tap #character-book");
		Assert.True(Shows("#title-note-text \"P.1 /<height=80%>1</height>\""));
		Assert.True(Play.Until(() => UnityEngine.Object.FindObjectsOfType(typeof(BingoEffect)).Length != 0, 3));
		Assert.True(Play.Until(() => Shows("通算1ライン目"), 5));
		Play.Do("tap #submit");
		Assert.True(Shows("1ページ目ボーナス"));
		Play.Do("tap #submit");

		Assert.Equal(crystal + 1, Data.crystal_num);
		Assert.Equal(friend + 100, Data.friend_point);
		// The last monster added by Got was No.5, so a last entry of No.1 means a reward appended
		// a monster.
		Assert.Equal(1, Data.statuses.Last().no);
		Assert.Equal(0, Data.bookstatuses.BingoCount());
	}
}
