/*
 * Drives the stage scene end to end through the Play harness, against the new server made in the
 * constructor. Each test enters a quest and acts through tap and wait commands, then polls with
 * Play.Until until the game settles. It then asserts on the game singletons and on the text dump
 * that Play.Screen returns. Enter, Quest, Chain, EndTurn, ClearDungeon and At come from the static
 * import of Play. Most steps wait for the dungeon to reach the Play state before acting, because
 * input given earlier would land on a screen that is still moving.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Play;

// The puzzle battle: a player who has done the tutorial enters a quest and plays it.
public class StageTests
{
	/// <summary>
	/// xUnit makes a new instance for every test, so every test runs against its own new server.
	/// </summary>
	public StageTests()
	{
		Play.NewServer();
	}

	[Fact]
	public void EnteringTheStageShowsTheStoryThenMonstersAndAFullBoard()
	{
		Play.Start("title");
		// The tutorial is finished and no adventure is set, and then the stage scene is started
		// straight from the host, not through the title's start flow.
		Tutorial.Instance.Finish();
		Data.UnsetAdventure();
		Host.Start("stage", Engine.DataPath);
		// The story alert has to be dismissed with submit before the monsters and the board
		// appear.
		Assert.True(Play.Until(() => Play.Screen().Contains("button #submit"), 20));
		Assert.Contains("text #alert-title \"はじめての冒険\"", Play.Screen());
		Play.Do("tap #submit");

		// The wait needs both the Play state and all 45 blocks, so the screen dump counted below
		// already holds a full board.
		Assert.True(Play.Until(() => Places.Instance.dungeon_state == Places.DungeonState.Play && Puzzle.Instance.blocks.Count == 45, 20));
		var screen = Play.Screen();
		Assert.Contains("object MonsterCharacter", screen);
		Assert.Equal(45, screen.Split('\n').Count(l => l.StartsWith("block ")));
		// The header pairs the quest name with the position of the dungeon, here the first of
		// three.
		Assert.Contains("はじめての冒険\\n(1/3)", screen);
	}

	[Fact]
	public void ATracedChainFliesToTheCharactersOfItsColourAndAddsTime()
	{
		Enter(Quest(1, 1, 1));
		Play.Do(Chain());
		Assert.False(Puzzle.Instance.game_timer_first);
		// Blocks fly to the characters over time, so the test polls for any recorded result and
		// then waits 1.5 seconds for the rest. The c && check skips empty or destroyed slots by
		// using Unity's object truth test.
		Assert.True(Play.Until(() => Characters.Instance.characters.Any(c => c && c.GetComponent<CharacterChucker>().block_results.Count > 0), 3));
		Play.Do("wait 1.5");
		var hit = Characters.Instance.characters.Where(c => c && c.GetComponent<CharacterChucker>().block_results.Count > 0).ToList();
		// Each hit character records at least three blocks, and all of them share one prop, the
		// colour the chain was traced in.
		Assert.All(hit, c => Assert.True(3 <= c.GetComponent<CharacterChucker>().block_results[0].num));
		var prop = hit[0].status.prop;
		Assert.All(hit, c => Assert.Equal(prop, c.status.prop));

		// a second chain adds puzzle_plus_time to what is left
		float left = Puzzle.Instance.combo_timer, at = Time.time;
		Play.Do(Chain());
		// Worked example: combo_timer was 4.0, 0.5 s has passed and puzzle_plus_time is 2.0, so
		// the timer must exceed 4.0 - 0.5 + 2.0 - 0.1 = 5.4. The 0.1 absorbs frame timing.
		Assert.True(Puzzle.Instance.combo_timer > left - (Time.time - at) + Data.adventure.puzzle_plus_time - 0.1f);
	}

	[Fact]
	public void WhenTheTimerRunsOutTheCharactersAttackTheTargetedMonster()
	{
		Enter(Quest(1, 1, 2));
		var monsters = Places.Instance.monsters.ToList();
		var target = monsters.Last();
		// Tapping the screen point at the last monster's centre makes it the target and puts a
		// scope object on screen.
		Play.Do("tap " + At(target.GetComponent<Monster>().getCenter()));
		Assert.Equal(target, Places.Instance.target_monster);
		Assert.Contains("object MonsterScope", Play.Screen());

		int before = target.status.hp;
		EndTurn();
		// Either the hp falls or the monster dies, and both count as the attack landing.
		Assert.True(target.status.hp < before || target.status.die);
		// every point of damage is scored (a blow that fells a monster scores in full)
		var lost = monsters.Sum(m => m.status.max_hp - Mathf.Max(m.status.hp, 0));
		Assert.True(0 < lost && lost <= Data.party.score);
	}

	[Fact]
	public void MonstersCountDownAndHitThePartyHp()
	{
		Enter(Quest(1, 1, 1));
		var monster = Places.Instance.monsters[0];
		// The loop runs for at most enemy_coin turns, taken as the monster's countdown. It stops
		// early once the party has been hit.
		int turns = (int)monster.status.enemy_coin;
		for (int i = 0; i < turns && Data.party.hp == Data.party.max_hp; i++) {
			// Each turn is one tap on the first block. The round then waits for the state to leave
			// Play and to come back before the next tap.
			Play.Do("tap " + At(Puzzle.Instance.blocks[0].transform.position));
			Assert.True(Play.Until(() => Places.Instance.dungeon_state != Places.DungeonState.Play, 15));
			Assert.True(Play.Until(() => Places.Instance.dungeon_state == Places.DungeonState.Play, 20));
		}
		Assert.True(Data.party.hp < Data.party.max_hp);
		// The HP text uses a thousands separator, so the value is formatted the same way before it
		// is looked up.
		Assert.Contains("HP " + Data.party.hp.ToString("#,0") + "/", Play.Screen());
	}

	[Fact]
	public void ClearedDungeonsLeadOnToTheBossAndItemsArePickedUp()
	{
		Enter(Quest(1, 1, 2));
		// Halving hp leaves room for the potion to heal, which shows up as the hp rising above
		// this value.
		Data.party.hp = Data.party.max_hp / 2;
		int hp = Data.party.hp;
		ClearDungeon();
		// the walk passes the potion of dungeon 3 (the leader picks it up) and stops at the monsters of dungeon 4
		Assert.True(Play.Until(() => MapTiles.Instance.now == 3 && Places.Instance.dungeon_state == Places.DungeonState.Play, 20));
		Assert.Contains("(3/4)", Play.Screen());
		Assert.True(Play.Until(() => Data.party.hp > hp, 10));
		ClearDungeon();
		// the boss dungeon warns first
		Assert.True(Play.Until(() => Play.Screen().Contains("\"BOSS\""), 20));
		Assert.True(Data.CurrentDungeon().is_boss);
	}

	[Fact]
	public void DefeatOffersToContinueForACrystalOrToQuit()
	{
		Enter(Quest(1, 1, 1));
		// One crystal pays for exactly one continue: it is spent, and hp comes back in full.
		Data.crystal_num = 1;
		Data.party.hp = 0;
		Assert.True(Play.Until(() => Play.Screen().Contains("\"GAME OVER\""), 5));
		Assert.True(Play.Until(() => Play.Screen().Contains("続けますか"), 10));
		Play.Do("tap #submit");
		Assert.Equal(0, Data.crystal_num);
		Assert.Equal(Data.party.max_hp, Data.party.hp);
		Assert.DoesNotContain("\"GAME OVER\"", Play.Screen());

		// no crystal left: the shop is offered, then the player quits
		Data.party.hp = 0;
		Assert.True(Play.Until(() => Play.Screen().Contains("\"GAME OVER\""), 5));
		Assert.True(Play.Until(() => Play.Screen().Contains("続けますか"), 10));
		Play.Do("tap #submit");
		Assert.Contains("クリスタルが足りません", Play.Screen());
		// Two cancels are needed, one for each dialog, before the quest ends and the menus return.
		Play.Do("tap #cancel");
		Play.Do("tap #cancel");
		Assert.True(Play.Until(() => Play.InMenus(), 20));
	}

	[Fact]
	public void PauseAndQuitGoesBackToTheMenus()
	{
		Enter(Quest(1, 1, 1));
		Play.Do("tap #pause");
		Assert.Contains("終了してよろしいですか", Play.Screen());
		Play.Do("tap #cancel");
		Assert.True(Play.Until(() => Play.InMenus(), 20));
	}

	[Fact]
	public void ClearingTheQuestRewardsThePlayerAndReturnsToTheMenus()
	{
		Enter(Quest(1, 1, 1));
		// a helper who is not a friend came along, as chosen on the helper list
		ServerData.LoadHelpers();
		Assert.True(Play.Until(() => !string.IsNullOrEmpty(Data.uid) && ServerData.helper_state == GLog.Values.State.Loaded));
		var helper = new OtherPlayer("すけっと");
		ServerData.LoadHelpers();
		Assert.True(Play.Until(() => ServerData.helper_state == GLog.Values.State.Loaded && ServerData.get_helpers().Exists(u => u.uid == helper.uid)));
		Data.party.helper = ServerData.get_helpers().Find(u => u.uid == helper.uid);
		int coins = Data.coin_num, exp = Data.player.exp;
		// There are at most four dungeon passes. Each one waits for Play or finish, and the loop
		// stops as soon as finish is set.
		for (int i = 0; i < 4 && !Places.Instance.finish; i++) {
			Assert.True(Play.Until(() => Places.Instance.dungeon_state == Places.DungeonState.Play || Places.Instance.finish, 20));
			if (!Places.Instance.finish) ClearDungeon();
		}
		Assert.True(Play.Until(() => Play.Screen().Contains("\"CLEAR!!\""), 20));
		Assert.True(Play.Until(() => Play.Screen().Contains("To Be Continued"), 20));
		Assert.True(Play.Until(() => Play.Screen().Contains("button #submit"), 20));
		Play.Do("tap #submit");
		Assert.True(Play.Until(() => Play.Screen().Contains("button #panel"), 10));
		Play.Do("tap #panel", "wait 3");
		Assert.True(Data.adventure.Cleard);
		Assert.True(Data.coin_num > coins);
		Assert.True(Data.player.exp > exp);
		// The final score is shown with a thousands separator.
		Assert.Contains("\"" + Data.party.iscore.ToString("#,0") + "\"", Play.Screen());
		int won = Data.coin_num, rank_exp = Data.player.exp;

		while (Places.Instance.beat_monsters.Count > 0) Play.Do("tap #cancel");
		Play.Do("tap #panel");
		// the helper is offered as a friend: the request goes to the server
		Assert.True(Play.Until(() => Play.Screen().Contains("すけっと"), 10));
		Play.Do("tap #submit");
		Assert.True(Play.Until(() => Play.Screen().Contains("ランキング") && ServerData.rankings != null, 15));
		// the score went to the server with the result log and came back as the player's rank
		Assert.Equal(Data.party.iscore, ServerData.rankings[Data.adventure.adventure_key].val);
		// Rank 1 holds because the new server has only this player's score.
		Assert.Equal(1, ServerData.rankings[Data.adventure.adventure_key].rank);
		Play.Do("tap #submit");
		Assert.True(Play.Until(() => Play.InMenus(), 30));
		// The friend request is found in the server's state dump as an entry addressed to the
		// helper's uid.
		Assert.True(Play.Until(() => Play.ServerGet("/_state").Contains("\"to\": \"" + helper.uid + "\"")));

		// the rewards are kept at the next start
		Play.Restart("periphery");
		Assert.Equal(won, Data.coin_num);
		Assert.Equal(rank_exp, Data.player.exp);
	}

	[Fact]
	public void AQuestPlaceWhoseOnlyMonsterHasNoChanceLeavesTheOthers()
	{
		Play.Fresh();
		var dungeon = Quest(1, 1, 1).dungeons[1];
		// Of the two entries in mons, the one ending in :0 is left out, so monster no 2 is the
		// only one listed.
		dungeon.hash = new ResourceHash { { "mnum", "1" }, { "mons", "0_1:0,1_2:100" }, { "mpowers", "" }, { "lv", "1" } };
		Assert.Equal(new[] { 2 }, dungeon.monsters.Select(m => m.no));
	}
}
