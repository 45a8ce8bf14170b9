using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// The periphery scene: footer and header, choosing a quest, helper and departure, parties, player name (P1-P4, P22)
public class PeripheryTests
{
	/// <summary>
	/// A new server for each test, as xUnit builds a new instance per test.
	/// </summary>
	public PeripheryTests()
	{
		Play.NewServer();
	}

	// a new game, taken to the menus (once the title has talked to the server)
	static void NewGame()
	{
		Play.Start("title");
		Assert.True(Play.Until(() => !string.IsNullOrEmpty(Data.uid) && ServerData.term_values.state == GLog.Values.State.Loaded));
		Play.Do("tap #init");
		Assert.True(Play.Until(() => Play.InMenus()));
		Play.Do("wait 2");
	}

	// a player past the tutorial (cleared quest 1-1-2), as the title would treat a returning player
	static void ReturningPlayer()
	{
		NewGame();
		Tutorial.Instance.Finish();
	}

	// taps the n-th (0-based, in reading order) tappable node of that class, or the line that shows the text
	static void Tap(string what, int n = 0)
	{
		// A line matches either as a button whose id or class comes first, or as a line holding
		// the text quoted between spaces.
		var lines = Play.Screen().Split('\n').Where(l => l.StartsWith("button " + what + " ") || l.Contains(" \"" + what + "\" ")).ToList();
		Assert.True(n < lines.Count, "nothing on screen is " + what + "\n" + Play.Screen());
		// The first "(x,y)" pair on the line is its position. Negative coordinates are allowed.
		var at = Regex.Match(lines[n], @"\((-?\d+),(-?\d+)\)");
		Play.Do("tap " + at.Groups[1].Value + " " + at.Groups[2].Value);
	}

	// spends stamina as a started quest does
	static void SpendStamina(int stamina)
	{
		Data.player.reserve_stamina = stamina;
		Data.player.SubmitReserveStamina();
	}

	[Fact]
	public void FooterAndHeaderShowThePlayerAndStaminaComesBack()
	{
		NewGame();
		var screen = Play.Screen();
		Assert.Contains("#lv \"Rank 1\"", screen);
		Assert.Contains("#stamina \"20/20\"", screen);
		Assert.Contains("#crystal_num \"2\"", screen);
		Assert.Contains("#coin_num \"500\"", screen);

		// a new monster puts a badge on the monster tab
		Data.statuses.Add(new Status(1));
		Assert.True(Play.Until(() => LayoutFooter.Instance.character_num == 1, 5));
		Play.Do("wait 0.5");
		// The badge is found by its position: x between 200 and 299 at y 65.
		Assert.Matches("text text \"1\" \\(2[0-9][0-9],65\\)", Play.Screen());

		// a quest spends 5; 7 minutes later 2 have come back
		SpendStamina(5);
		Play.Do("wait 0.5");
		Assert.Contains("#stamina \"15/20\"", Play.Screen());
		// The private field is found by name, so renaming it breaks this test at run time with a
		// null field.
		var last = typeof(PlayerStatus).GetField("last_add_stamina_time", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
		last.SetValue(Data.player, DateTime.Now.AddMinutes(-7));
		Play.Do("wait 0.5");
		// 7 minutes bring back 2 points: 15 + 2 = 17.
		Assert.Contains("#stamina \"17/20\"", Play.Screen());

		// the quest tab leads to the quest groups
		Play.Do("tap #adventure-group-list");
		Assert.Contains(".name \"ぷにぷに平原\"", Play.Screen());
	}

	[Fact]
	public void AQuestWithTooLittleStaminaOffersACrystalCure()
	{
		ReturningPlayer();
		// All 20 points are spent, leaving 0.
		SpendStamina(20);
		Play.Do("tap #adventure-group-list", "tap .line", "tap .line");
		Assert.Contains(".name \"はじめての冒険\"", Play.Screen());

		Play.Do("tap .line");
		Assert.Contains("スタミナが足りません", Play.Screen());
		// A refused quest sets no adventure.
		Assert.Null(Data.adventure);

		Play.Do("tap #submit", "wait 1");
		Assert.Equal(1, Data.crystal_num);
		// The cure costs 1 crystal (2 to 1) and fills stamina to 20. Nothing is reserved yet
		// before departure.
		Assert.Equal(20, Data.player.stamina);
		Assert.Equal("1_1_1", Data.adventure.adventure_key);
		Assert.Contains("#title-text \"助っ人をえらぶ\"", Play.Screen());
	}

	[Fact]
	public void EventGroupsComeFromTheServerTerms()
	{
		ReturningPlayer();
		// the server's term files hold an event group (stubs/GameServer/terms)
		Assert.True(Play.Until(() => ServerData.term_values.state == GLog.Values.State.Loaded && SavePath.DeSerialize("event_groups.txt", "serverterms") != null));

		Play.Do("tap #adventure-group-list");
		// The event group is not among the normal quest groups; it is reached through #go-event.
		Assert.DoesNotContain("夏祭り", Play.Screen());
		Play.Do("tap #go-event", "tap .line", "tap .line");
		var screen = Play.Screen();
		Assert.Contains(".name \"金魚すくい大会\"", screen);
		Assert.Contains(".stamina \"スタミナ 3\"", screen);

		Play.Do("tap .line", "wait 1");
		Assert.IsType<ServerAdventure>(Data.adventure);
		// Event quests are keyed by a negative group, "-1_1_1" beside the normal "1_1_1".
		Assert.Equal("-1_1_1", Data.adventure.adventure_key);
	}

	[Fact]
	public void DepartingWithAHelperReservesStaminaAndLoadsTheStage()
	{
		ReturningPlayer();
		// The helper must exist on the server before the periphery loads, since the footer fetches
		// helpers as it starts.
		var helper_uid = new OtherPlayer("すけっとマン", null, 7).uid;
		// back at the menus, as after a quest: the footer loads the helpers
		Host.Start("periphery", Engine.DataPath);
		Play.Do("tap #adventure-group-list", "tap .line", "tap .line", "tap .line");
		Assert.True(Play.Until(() => Play.Screen().Contains("すけっとマン"), 10));

		Tap("すけっとマン");
		Assert.Contains("#title-text \"出発の準備\"", Play.Screen());
		Assert.Equal(helper_uid, Data.party.helper.uid);
		// The helper takes the slot after the party's own members.
		Assert.NotNull(Data.party[Party.CHARACTER_NUM]);

		Play.Do("tap #go-adventure");
		// Departure takes 1 stamina, 20 to 19.
		Assert.Equal(19, Data.player.stamina);
		Assert.Contains("#loading-str", Play.Screen());
		Assert.True(Play.Until(() => Application.loadedLevelName == "stage"));
		Assert.Equal("1_1_1", Data.adventure.adventure_key);
		Assert.Equal(helper_uid, Data.party.helper.uid);

		// the stamina stays spent at the next start
		Play.Restart("periphery");
		Assert.Equal(19, Data.player.stamina);
	}

	[Fact]
	public void DepartureRefusesAnEmptyPartyAndOneOverTheCost()
	{
		new OtherPlayer("すけっと", null, 7);
		ReturningPlayer();
		Play.Do("tap #adventure-group-list", "tap .line", "tap .line", "tap .line");
		Assert.True(Play.Until(() => Play.Screen().Contains("#go-stage"), 10));
		// Sub party 1 starts empty, as every party after the first does in a new game.
		Play.Do("tap #go-stage", "tap #party-next", "wait 1");
		Assert.Contains("サブパーティー1", Play.Screen());

		Play.Do("tap #go-adventure");
		Assert.Contains("モンスターが参加していません", Play.Screen());
		Play.Do("tap #submit");
		Assert.Contains("#title-text \"パーティー編成\"", Play.Screen());
		Play.Do("tap #back-button");

		// three kings of cost 15 are over the rank 1 maximum of 40
		for (int i = 0; i < 3; i++) {
			Data.statuses.Add(new Status(11));
			Data.partys[1][i] = Data.statuses[Data.statuses.Count - 1];
		}
		// The party is changed behind the screen's back, so leaving and coming back makes the
		// screen read it again.
		Play.Do("tap #party-back", "wait 1", "tap #party-next", "wait 1");
		Play.Do("tap #go-adventure");
		Assert.Contains("コストが\\nオーバー", Play.Screen());
		// The refused departure reserves no stamina and does not load the stage.
		Assert.Equal(20, Data.player.stamina);
		Assert.Equal("periphery", Application.loadedLevelName);
	}

	[Fact]
	public void APartySlotIsFilledFromTheListAndEmptiedAgain()
	{
		NewGame();
		Play.Do("tap #character-menu", "tap #party", "wait 1", "tap #party-next", "wait 1");
		Assert.Contains("サブパーティー1", Play.Screen());

		Tap(".monster", 1);
		Play.Do("wait 1");
		Assert.Contains("\"<color=red>はずす</color>\"", Play.Screen());
		Tap(".line", 1);
		Assert.Contains("サブパーティー1", Play.Screen());
		var chosen = Data.partys[1][1];
		Assert.NotNull(chosen);
		Assert.Contains(".state \"Lv.1\"", Play.Screen());

		Tap(".monster", 1);
		Play.Do("wait 1");
		Assert.Contains(".note-text \"2\"", Play.Screen());
		Tap(".line", 0);
		Assert.Null(Data.partys[1][1]);
		Assert.DoesNotContain(".state \"Lv.1\"", Play.Screen());

		Play.Do("tap #party-back", "wait 1");
		Assert.Contains("メインパーティー", Play.Screen());
		// Going back to the main party also makes it the one in play.
		Assert.Equal(0, Data.party_idx);
	}

	[Fact]
	public void ThePlayerNameNeedsOneToTenCharactersAndReachesTheServer()
	{
		NewGame();
		Play.Do("tap #etc-menu", "tap #user-name");
		// An empty name is refused: the name screen stays and no name is stored.
		Play.Do("tap #submit");
		Assert.Contains("#title-text \"名前の登録\"", Play.Screen());
		Assert.True(string.IsNullOrEmpty(Data.uname));

		Play.Do("type ぷにマスター", "tap #submit");
		Assert.Equal("ぷにマスター", Data.uname);
		Assert.True(GLog.uname_changed);
		Assert.Contains(".name \"ぷにぷに平原\"", Play.Screen());

		// sent with the next call to the server, at the next start
		Host.Start("title", Engine.DataPath);
		Assert.True(Play.Until(() => !GLog.uname_changed, 10));
		Assert.Contains("ぷにマスター", Play.ServerGet("/_state"));
	}

	// the texts of every screen (Word): rich text tags
	[Fact]
	public void RichTextDrawsUnmatchedTagsAndDecimalsOfAnyCultureAndRecoloursEachQuad()
	{
		Play.Start("title");
		var word = new GameObject("word").AddComponent<Word>();
		word.outlineWidth = 0.1f;
		var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
		System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
		// The culture is restored in finally, so a failure while drawing cannot leave later tests
		// running under de-DE, where 0.5 is written 0,5.
		try {
			// a stray closing tag, an unknown outline, a decimal height on a comma-decimal device; 'a' has four outlines, 'b' one, 'c' none
			word.text = "</b>a<outline=top>b</outline><outline=no><height=0.5><outlinewidth=0>c";
			Play.Do("wait 0.1");
		} finally {
			System.Threading.Thread.CurrentThread.CurrentCulture = culture;
		}
		var mesh = word.GetComponent<MeshFilter>().mesh;
		// 8 quads of 4 vertices: 'a' and its 4 outlines make 5, 'b' and its outline make 2, and
		// 'c' makes 1.
		Assert.Equal(8 * 4, mesh.vertexCount);
		Assert.True(mesh.bounds.size.y < 1.5f, mesh.bounds.ToString());
		var red = new Color(1, 0, 0);
		word.color = red;
		Play.Do("wait 0.1");
		var w = Color.white;
		// The first vertex of each quad stands for it. The five outline quads come first and stay
		// white, and the three glyphs take the new red.
		Assert.Equal(new[] { w, w, w, w, w, red, red, red }, mesh.colors.Where((c, i) => i % 4 == 0));
	}
}
