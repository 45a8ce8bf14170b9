using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using static Play;

// The puzzle battle's extras: special blocks, combos, shuffle and hint, SP and skills, reordering the party (S5-S8).
public class StageExtrasTests
{
	public StageExtrasTests()
	{
		// A fresh server for every test.
		Play.NewServer();
	}

	// n settled blocks in a row, each touching the one before (any colours), away from those to avoid
	static List<PuzzleBlock> Path(int n, IEnumerable<PuzzleBlock> avoid = null)
	{
		// Wait until there are at least 45 blocks and all move slower than 0.5, so positions stay
		// put while the path is built; give up after 10 s.
		Assert.True(Play.Until(() => Puzzle.Instance.blocks.Count >= 45 && Puzzle.Instance.blocks.All(b => b.rigidbody2D.velocity.magnitude < 0.5f), 10));
		// Only blocks low on the board, and at least 2.5 from every avoided block, so a second
		// path cannot touch the first.
		var free = Puzzle.Instance.blocks.Where(b => !b.die && b.transform.position.y < -0.7f && (avoid == null || avoid.All(a => (a.transform.position - b.transform.position).magnitude > 2.5f))).ToList();
		// Lowest blocks are tried first; each start grows greedily by its nearest unused block.
		foreach (var start in free.OrderBy(b => b.transform.position.y)) {
			var path = new List<PuzzleBlock> { start };
			while (path.Count < n) {
				var last = path[path.Count - 1];
				var next = free.Where(b => !path.Contains(b)).OrderBy(b => (b.transform.position - last.transform.position).sqrMagnitude).First();
				// Above 1.35 the nearest block is too far to touch, so this start cannot give n.
				if ((next.transform.position - last.transform.position).magnitude > 1.35f) break;
				path.Add(next);
			}
			if (path.Count == n) return path;
		}
		// Assert.Fail throws, so the return below is never reached.
		Assert.Fail("no row of " + n + " touching blocks");
		return null;
	}

	// (the test's shortcut) the board shows these colours: the given blocks in theirs, every other one Water
	static void Paint(IList<PuzzleBlock> blocks, params PuzzleBlock.Property[] props)
	{
		// Every block goes Water first, so no stray block shares the painted colours.
		foreach (var b in Puzzle.Instance.blocks) b.prop = PuzzleBlock.Property.Water;
		// Colours cycle when there are fewer than blocks; an empty block list leaves the whole
		// board Water, but a non-empty list needs at least one colour.
		for (int i = 0; i < blocks.Count; i++) blocks[i].prop = props[i % props.Length];
		// A short wait, so the screen shows the new colours.
		Play.Do("wait 0.1");
	}

	// a cleared block dies at once (and goes back to the pool for the refill soon after)
	static void Cleared(IEnumerable<PuzzleBlock> blocks)
	{
		Assert.All(blocks, b => Assert.True(b.die));
	}

	static string Drag(IEnumerable<PuzzleBlock> blocks)
	{
		return "drag " + string.Join(" ", blocks.Select(b => At(b.transform.position)));
	}

	static string Tap(Component c)
	{
		return "tap " + At(c.transform.position);
	}

	// the blocks set moving (faster than 1 a second) in the half second of a tap on this button (where they land is random)
	static int Pushed(string button)
	{
		var moved = new HashSet<PuzzleBlock>();
		// The screen dump gives each button's position as "button #name (x,y)".
		var at = Regex.Match(Play.Screen(), "button " + button + @" \((\d+),(\d+)\)");
		var p = new Vector2(int.Parse(at.Groups[1].Value), int.Parse(at.Groups[2].Value));
		// Press and release with no frame between make a tap.
		Engine.SetMouse(p, true);
		Engine.SetMouse(p, false);
		// Step frame by frame for half a second, counting every block that moves faster than 1 at
		// any moment.
		for (float t = 0; t < 0.5f; t += Engine.FrameTime) {
			Engine.RunSeconds(Engine.FrameTime);
			moved.UnionWith(Puzzle.Instance.blocks.Where(b => b.rigidbody2D.velocity.magnitude > 1));
		}
		return moved.Count;
	}

	static int Count(PuzzleBlock.Property prop)
	{
		return Puzzle.Instance.blocks.Count(b => !b.die && b.prop == prop);
	}

	static StatusOwner Leader { get { return Characters.Instance.characters[0]; } }

	// the skill a row of askills names, as its cut-in ends (ActiveSkillPanel.stop_wait); other values, as the server's terms may give them
	static ActiveSkills.ASkillObj Cast(string obj, StatusOwner owner, string vals = null)
	{
		// Skill rows are numbered from 1 to Skill.Length; the first row with this obj is used.
		int no = Enumerable.Range(1, Skill.Length).First(n => new Skill(n).hash["obj"] == obj);
		var skill = new Skill(no);
		if (vals != null) {
			// Only vals changes; every other key is copied from the row.
			skill.hash = new ResourceHash();
			foreach (var kv in new Skill(no).hash) skill.hash[kv.Key] = kv.Value;
			skill.hash["vals"] = vals;
		}
		return ActiveSkillPanel.CreateASkillObj(skill, owner);
	}

	// the time/turn counters shown over the party's cards (or one card)
	static string Counters(StatusOwner owner = null)
	{
		// Unity's Object test: a null or destroyed owner falls back to the whole party.
		var on = owner ? (Component)owner : Characters.Instance;
		return string.Join(",", on.GetComponentsInChildren<TimerPanel>().Select(t => t.transform.Find("Counter").GetComponent<Word>().text));
	}

	// ---- S5 special blocks ----

	[Fact]
	public void TappedSpecialBlocksCureThePartyAddTimeAndBlowUpTheirSurroundings()
	{
		Enter(Quest(1, 1, 2));
		var row = Path(9);
		Paint(new[] { row[0], row[4], row[8] }, PuzzleBlock.Property.Cure, PuzzleBlock.Property.Time, PuzzleBlock.Property.Bomb);
		PuzzleBlock cure = row[0], time = row[4], bomb = row[8];
		var screen = Play.Screen();
		Assert.Contains("block Cure (", screen);
		Assert.Contains("block Time (", screen);
		Assert.Contains("block Bomb (", screen);

		// one tap is enough for a special block; time goes beyond the turn's full time
		float max = Puzzle.Instance.max_combo_timer;
		Play.Do(Tap(time));
		// One second of slack for the frames spent on the tap.
		Assert.True(Puzzle.Instance.combo_timer > max + Data.adventure.timer_plus - 1);
		Cleared(new[] { time });

		// Half HP leaves room for the cure to show.
		Data.party.hp = Data.party.max_hp / 2;
		int hp = Data.party.hp;
		Play.Do(Tap(cure));
		Assert.True(Play.Until(() => Data.party.hp > hp, 3));

		// the bomb takes every block within its reach, whatever their colour
		var near = Puzzle.Instance.blocks.Where(b => b != bomb && (b.transform.position - bomb.transform.position).magnitude < bomb.check_radius * 2 - 0.3f).ToList();
		// The 0.3 margin keeps only blocks well inside the blast's reach.
		Assert.True(near.Count >= 3);
		Play.Do(Tap(bomb));
		// (a blast of seven or more leaves a new bomb, as a chain of seven does)
		Cleared(near.Concat(new[] { bomb }));
	}

	[Fact]
	public void AChainOfSevenAddsABombAndOneOfEightSetsOffAChainReaction()
	{
		Enter(Quest(1, 1, 1));
		var seven = Path(7);
		Paint(seven, PuzzleBlock.Property.Fire);
		Play.Do(Drag(seven), "wait 0.5");
		// Seven give exactly one bomb and no combo mode.
		Assert.True(Play.Until(() => Count(PuzzleBlock.Property.Bomb) == 1, 3));
		Assert.False(Puzzle.Instance.combo_mode);

		// on a new turn (the seven's timer may run out while the refill settles)
		Assert.True(Play.Until(() => Puzzle.Instance.game_timer_first && Places.Instance.dungeon_state == Places.DungeonState.Play, 30));
		var eight = Path(8);
		Paint(eight, PuzzleBlock.Property.Fire);
		// Water count before the chain; it must later fall by more than 10 with no input.
		int water = Count(PuzzleBlock.Property.Water);
		Play.Do(Drag(eight), "wait 0.5");
		Assert.True(Play.Until(() => Puzzle.Instance.combo_mode, 3));
		// nobody touches: the Water blocks around the cleared ones go by themselves; the timer does not run down
		float timer = Puzzle.Instance.combo_timer;
		Assert.True(Play.Until(() => Count(PuzzleBlock.Property.Water) < water - 10, 3));
		Assert.True(Puzzle.Instance.combo_mode);
		// The combo timer has not fallen during the chain reaction.
		Assert.True(timer <= Puzzle.Instance.combo_timer);
		Assert.True(Play.Until(() => !Puzzle.Instance.combo_mode, 5));
	}

	[Fact]
	public void ATappedEggCapturesItsMonsterAndTheClearOffersToKeepIt()
	{
		Enter(Quest(1, 1, 2));
		// (the test's shortcuts) this quest's monsters always leave an egg (till the next stage clears the hooks); one of the two falls
		Status.hook_status += (s, key, val) => key == "sper" ? 100 : val;
		// Only the first monster falls; the hook makes its egg certain.
		var monster = Places.Instance.monsters[0].status;
		monster.hp = 0;
		Assert.True(Play.Until(() => Count(PuzzleBlock.Property.Egg) == 1, 5));
		var egg = Puzzle.Instance.blocks.First(b => b.prop == PuzzleBlock.Property.Egg);
		Assert.True(Play.Until(() => egg.rigidbody2D.velocity.magnitude < 0.3f, 5));
		Assert.Contains("block Egg (", Play.Screen());
		Play.Do(Tap(egg));
		Assert.Equal(new[] { monster }, Places.Instance.beat_monsters.ToArray());

		// (the test's shortcut) the other monsters fall on the way to the goal
		while (!Places.Instance.finish) {
			Assert.True(Play.Until(() => Places.Instance.dungeon_state == Places.DungeonState.Play || Places.Instance.finish, 20));
			foreach (var m in Places.Instance.monsters) m.status.hp = 0;
			Play.Do("wait 1");
		}
		// a full box: one crystal makes room
		while (Data.statuses.Count < Data.player.max_monster_box_num) Data.statuses.Add(new Status(1));
		// One crystal, the price the full box asks; 584 shows it spent.
		Data.crystal_num = 1;
		Assert.True(Play.Until(() => Play.Screen().Contains("button #submit"), 30));
		Play.Do("tap #submit");
		Assert.True(Play.Until(() => Play.Screen().Contains("button #panel"), 10));
		Play.Do("tap #panel", "wait 3");
		while (!Play.Screen().Contains("モンスターをつかまえた")) Play.Do("tap #panel", "wait 1");
		var screen = Play.Screen();
		Assert.Contains("モンスターボックスがいっぱいです", screen);
		Assert.True(screen.Contains("\"" + monster.name + "\""), screen);
		int box = Data.player.max_monster_box_num;
		Play.Do("tap #submit");
		Assert.Contains(monster, Data.statuses);
		Assert.Equal(0, Data.crystal_num);
		// The box grew, and the kept monster is no longer waiting in beat_monsters.
		Assert.True(box < Data.player.max_monster_box_num);
		Assert.Empty(Places.Instance.beat_monsters);
		Status.ClearHookStatus();
	}

	// ---- S6 shuffle and hint ----

	[Fact]
	public void AnIdleBoardHintsAGroupAndTheShuffleButtonsPushEveryBlock()
	{
		Enter(Quest(1, 1, 1));
		// Enter has left the board untouched for 2 s
		var hint = Puzzle.Instance.blocks.Where(b => b.hint).ToList();
		Assert.True(hint.Count >= 3);
		Assert.Single(hint.Select(b => b.prop).Distinct());
		// A chain from the first hint block reaches all of them, so the hint is one linked group.
		Assert.Equal(hint.Count, Puzzle.Instance.CalcChain(hint.Take(1).ToList(), true).Count);

		Assert.True(Puzzle.Instance.game_timer_first);
		Assert.True(Pushed("#shake") > 30);
		Assert.DoesNotContain(Puzzle.Instance.blocks, b => b.hint);
		// shuffling starts the turn's timer
		Assert.False(Puzzle.Instance.game_timer_first);
		Assert.True(Play.Until(() => Puzzle.Instance.combo_timer < Puzzle.Instance.max_combo_timer, 2));

		Assert.True(Pushed("#puzzle") > 30);
		Play.Do("wait 2");
		Assert.True(Play.Until(() => Puzzle.Instance.blocks.Count(b => b.hint) >= 3, 3));
	}

	// ---- S7 SP and skills ----

	[Fact]
	public void CoinsOfLongChainsFillSpAndAFullCardCastsItsSkill()
	{
		Enter(Quest(1, 1, 1));
		var row = Path(5);
		Paint(row, PuzzleBlock.Property.Fire);
		Play.Do(Drag(row), "wait 0.3");
		// A chain of five drops three coins, and each coin gives one SP: 3 in all.
		Assert.Equal(3, Play.Screen().Split('\n').Count(l => l.StartsWith("object BlockCoin")));
		Assert.True(Play.Until(() => Characters.Instance.characters.Sum(c => c.status.sp) == 3, 3));
		Assert.DoesNotContain("Ready!!", Play.Screen());

		// the leader's card is one coin short
		var leader = Leader;
		var card = leader.GetComponentInChildren<CharacterPanel>();
		// One coin short of full.
		leader.status.sp = Data.party.max_sps[0] - 1;
		// a chain whose third block lies at the left edge, under the leader
		Assert.True(Play.Until(() => Puzzle.Instance.blocks.Count >= 45 && Puzzle.Instance.blocks.All(b => b.rigidbody2D.velocity.magnitude < 0.5f), 10));
		// Build the chain backwards: the leftmost low block last, its nearest before it, and that
		// one's nearest first.
		var settled = Puzzle.Instance.blocks.Where(b => b.transform.position.y < -0.7f).ToList();
		var third = settled.OrderBy(b => b.transform.position.x).First();
		var second = settled.Where(b => b != third).OrderBy(b => (b.transform.position - third.transform.position).sqrMagnitude).First();
		var first = settled.Where(b => b != third && b != second).OrderBy(b => (b.transform.position - second.transform.position).sqrMagnitude).First();
		row = new List<PuzzleBlock> { first, second, third };
		Paint(row, PuzzleBlock.Property.Fire);
		// Height before the drag, to see the card stand up.
		float low = card.transform.position.y;
		Play.Do(Drag(row));
		Assert.True(Play.Until(() => leader.status.sp == Data.party.max_sps[0], 3));
		// the bar is hidden while the monsters attack or the next wave comes in
		Assert.True(Play.Until(() => Play.Screen().Contains("\"Ready!!\""), 20));
		// a full card stands up
		Assert.True(card.transform.position.y > low + 0.1f);

		var skill = leader.status.active_skill;
		Play.Do("tap " + At(card.collider.bounds.center));
		var screen = Play.Screen();
		Assert.Contains("text #name \"" + skill.name + "\"", screen);
		Assert.Contains("text #note-text \"" + skill.white_note + "\"", screen);
		// Time stops while the cut-in shows, and the SP is spent at the tap.
		Assert.Equal(0f, Time.timeScale);
		Assert.Equal(0, leader.status.sp);

		Assert.True(Play.Until(() => Time.timeScale == 1f, 5));
		Play.Do("wait 0.5");
		Assert.DoesNotContain("text #name", Play.Screen());
		var obj = leader.GetComponentsInChildren<ActiveSkills.ASkillObj>().Single(a => !a.is_passive);
		Assert.Equal(skill.obj, obj.GetType());
		Assert.Equal("Turn 1", Counters());
		Assert.Single(leader.GetComponent<CharacterChucker>().block_results);
		// no second cast while the skill lasts; the turn's end takes it away
		leader.status.sp = Data.party.max_sps[0];
		Play.Do("tap " + At(card.collider.bounds.center));
		// Time keeps running: this tap did not cast.
		Assert.Equal(1f, Time.timeScale);
		EndTurn();
		Play.Do("wait 0.2");
		// Unity's destroyed objects test false, so the skill object is gone.
		Assert.False(obj);
		Assert.Equal("", Counters());
	}

	[Fact]
	public void PassiveSkillsOfTheLeaderAndAFriendHelperStartAfterTheStory()
	{
		Play.Start("title");
		Tutorial.Instance.Finish();
		Host.Start("periphery", Engine.DataPath);
		// (the test's shortcut) a friend, as the game knows its friends
		var friend = new OtherPlayer("なかま", null, 5);
		Data.player.friends.Add(friend.uid);
		ServerData.LoadFriends();
		Assert.True(Play.Until(() => ServerData.friend_state == GLog.Values.State.Loaded, 10));
		Play.Do("tap #adventure-group-list", "tap .line", "tap .line", "tap .line");
		Assert.True(Play.Until(() => Play.Screen().Contains("なかま"), 10), Play.Screen());
		Play.TapText("なかま");
		Play.Do("tap #go-adventure");
		Assert.True(Play.Until(() => Application.loadedLevelName == "stage" && Play.Screen().Contains("button #submit"), 20), Play.Screen());

		// Attack before the passives start, once the story is closed.
		var atks = Data.party.atks;
		Assert.Empty(Characters.Instance.GetComponentsInChildren<ActiveSkills.ASkillObj>());
		Play.Do("tap #submit");
		Assert.True(Play.Until(() => Places.Instance.dungeon_state == Places.DungeonState.Play, 20));
		Play.Do("wait 1.5");
		var passives = Characters.Instance.GetComponentsInChildren<ActiveSkills.ASkillObj>().ToList();
		// The leader sits at index 0 and the friend helper at Party.CHARACTER_NUM. The two 10 %
		// raises give 1.2 times if added and 1.21 if multiplied, so both pass; for 100 that is 120
		// or 121.
		Assert.Equal(new[] { 0, Party.CHARACTER_NUM }, passives.Select(p => Data.party.GetCharacterIndex(p.status)).OrderBy(i => i).ToArray());
		Assert.All(passives, p => Assert.True(p.is_passive));
		// both raise the whole party's attack by 10 %, and no counter shows
		Assert.All(Enumerable.Range(0, atks.Length), i => Assert.InRange(Data.party.atks[i], atks[i] * 1.2f - 2, atks[i] * 1.21f + 2));
		Assert.Equal("", Counters());
	}

	// ---- S8 reordering ----

	[Fact]
	public void DraggingACardSidewaysReordersThePartyEvenIntoAnEmptySlotAndDownShowsTheSkills()
	{
		Play.Start("title");
		Tutorial.Instance.Finish();
		// (the test's shortcut) the main party's last slot is empty
		Data.partys[0][4] = null;
		Data.SetPlayParty(0);
		Data.SetAdventure(Quest(1, 1, 1));
		Host.Start("stage", Engine.DataPath);
		Assert.True(Play.Until(() => Play.Screen().Contains("button #submit"), 20));
		Play.Do("tap #submit");
		Assert.True(Play.Until(() => Places.Instance.dungeon_state == Places.DungeonState.Play, 20));

		var party = Enumerable.Range(0, 5).Select(i => Data.party[i]).ToList();
		var xs = Enumerable.Range(0, 5).Select(i => Characters.Instance.ChuckerX(i)).ToList();
		// 0.7 above the row lands on the cards.
		var y = Characters.Instance.transform.position.y + 0.7f;
		string Col(int i) { return At(new Vector3(xs[i], y, 0)); }
		// the leader goes to the third place, past the second
		Play.Do("drag " + Col(0) + " " + Col(1) + " " + Col(2), "wait 1");
		// The leader goes to the third place, the two before it move left, and the empty slot
		// stays last.
		Assert.Equal(new[] { party[1], party[2], party[0], party[3], null }, Enumerable.Range(0, 5).Select(i => Data.party[i]).ToArray());
		// The four cards follow the party's new order.
		Assert.Equal(new[] { 0, 1, 2, 3 }, Enumerable.Range(0, 4).Select(i => Data.party.GetCharacterIndex(Characters.Instance.characters[i].status)).ToArray());
		// Each card has moved to its new column, to two decimals.
		Assert.All(Enumerable.Range(0, 4), i => Assert.Equal(xs[i], Characters.Instance.characters[i].transform.localPosition.x, 2));
		// the fourth one goes into the empty slot
		Play.Do("drag " + Col(3) + " " + Col(4), "wait 1");
		Assert.Null(Data.party[3]);
		Assert.Equal(party[3], Data.party[4]);
		Assert.Equal(xs[4], Characters.Instance.characters[4].transform.localPosition.x, 2);
		// dragging from the empty slot does nothing
		Play.Do("drag " + Col(3) + " " + Col(1), "wait 1");
		Assert.Null(Data.party[3]);

		// down (a drag held there, which host commands cannot hold): the party's skills in their order
		Engine.SetMouse(ScreenAt(Col(2)), true);
		// Eight steps of 20 px, held down and 160 px in all, so the move counts as a drag down.
		for (int k = 1; k <= 8; k++) Engine.SetMouse(ScreenAt(Col(2)) + new Vector2(0, -1) * 20 * k, true);
		Engine.RunSeconds(1);
		var titles = Play.Screen().Split('\n').Where(l => l.StartsWith("text .skill-title")).ToList();
		Assert.Equal(4, titles.Count);
		// The third title belongs to the card in the third place, the old leader.
		Assert.Contains("\"" + party[0].active_skill.name + "\"", titles[2]);
		Engine.SetMouse(ScreenAt(Col(2)) + new Vector2(0, -1) * 160, false);
		Engine.RunSeconds(1);
		Assert.DoesNotContain("text .skill-title", Play.Screen());
		// The drag down did not reorder the party.
		Assert.Equal(party[0], Data.party[2]);
	}

	// ---- the rules these rest on ----

	[Fact]
	public void ChainsLinkTouchingBlocksOfOneColourThroughRainbowsAndGoingBackDropsTheLast()
	{
		Enter(Quest(1, 1, 1));
		var row = Path(3);
		Paint(row, PuzzleBlock.Property.Fire, PuzzleBlock.Property.Rainbow, PuzzleBlock.Property.Nature);
		foreach (var b in Puzzle.Instance.blocks) {
			foreach (var n in b.neighbors.Keys) {
				// Linked blocks lie within check_radius plus the other's radius, with 0.05 to
				// spare.
				Assert.True((n.transform.position - b.transform.position).magnitude < b.check_radius + n.radius + 0.05f);
				Assert.True(n.prop == b.prop || n.prop == PuzzleBlock.Property.Rainbow || b.prop == PuzzleBlock.Property.Rainbow);
			}
		}
		Assert.Contains(row[1], row[0].neighbors.Keys);
		Assert.Contains(row[2], row[1].neighbors.Keys);
		// Fire and Nature never link directly, even when they touch.
		Assert.DoesNotContain(row[2], row[0].neighbors.Keys);
		// a rainbow links two colours
		Play.Do(Drag(row));
		Cleared(row);

		// a block of the same colour that does not touch is not linked
		var one = Path(1)[0];
		// The low block farthest from the first, so the two cannot touch.
		var far = Puzzle.Instance.blocks.Where(b => b.transform.position.y < -0.7f).OrderByDescending(b => (b.transform.position - one.transform.position).sqrMagnitude).First();
		var apart = new List<PuzzleBlock> { one, far };
		Paint(apart, PuzzleBlock.Property.Fire);
		Play.Do(Drag(apart), "wait 0.5");
		Assert.All(apart, b => Assert.False(b.die));

		// going back onto the one before drops the last: two are not enough (on a new turn, its timer not yet running)
		Assert.True(Play.Until(() => Puzzle.Instance.game_timer_first && Places.Instance.dungeon_state == Places.DungeonState.Play, 30));
		row = Path(3);
		Paint(row, PuzzleBlock.Property.Fire);
		// Going back onto row[1] drops row[2], and two blocks do not clear.
		Play.Do(Drag(new[] { row[0], row[1], row[2], row[1] }), "wait 0.5");
		Assert.All(row, b => Assert.False(b.die));
		Play.Do(Drag(row));
		Cleared(row);
	}

	[Fact]
	public void EachLaterChainOfATurnAddsOneComboToItsDamage()
	{
		Enter(Quest(1, 1, 1));
		var prop = (PuzzleBlock.Property)(byte)Leader.status.prop;
		var four = Path(4);
		// The three avoid the four, so the two chains never merge into one.
		var three = Path(3, four);
		Paint(three.Concat(four).ToList(), prop);
		Play.Do(Drag(three));
		Play.Do(Drag(four));
		Cleared(four);
		var chuckers = Characters.Instance.characters.Where(c => c.status.prop == Leader.status.prop).Select(c => c.GetComponent<CharacterChucker>()).ToList();
		// Two results each once nothing is attacking, one for each chain.
		Assert.True(Play.Until(() => Puzzle.Instance.attacking_num == 0 && chuckers.All(c => c.block_results.Count == 2), 5));
		Assert.All(chuckers, c => Assert.Equal(new[] { 3, 4 }, c.block_results.Select(r => r.num).ToArray()));
		Assert.All(chuckers, c => Assert.Equal(new[] { 1, 2 }, c.block_results.Select(r => r.combo_no).ToArray()));

		// each chain's attack grows by 5 % a combo
		var monster = Places.Instance.monsters.Single().GetComponent<Monster>();
		float unused;
		// Damage for each result: atk × NumBias(num) × bias, rounded, at a multiplier of 1 +
		// combo_no × COMBO_NUM_BIAS; the second chain has combo_no 2.
		int expected = chuckers.Sum(c => c.block_results.Sum(r => monster.CalcDamage(c.status, Mathf.RoundToInt(r.atk * PuzzleBlock.NumBias(r.num) * r.bias), 1 + r.combo_no * Characters.COMBO_NUM_BIAS, out unused)));
		Assert.True(Play.Until(() => Places.Instance.dungeon_state != Places.DungeonState.Play, 10));
		Assert.True(Play.Until(() => Data.party.score > 0, 10));
		// The score must equal the sum exactly.
		Assert.Equal(expected, Data.party.iscore);

		// the next turn counts from one again
		Assert.True(Play.Until(() => Places.Instance.dungeon_state == Places.DungeonState.Play, 20));
		var row = Path(3);
		Paint(row, prop);
		Play.Do(Drag(row), "wait 0.5");
		Assert.True(Play.Until(() => chuckers.All(c => c.block_results.Count == 1), 5));
		Assert.All(chuckers, c => Assert.Equal(1, c.block_results[0].combo_no));
	}

	[Fact]
	public void AttackSkillsHitTheTargetedMonsterOrAllOfThemAndSlowHoldsTheirAttacksBack()
	{
		Enter(Quest(1, 1, 2));
		var monsters = Places.Instance.monsters.ToList();
		Assert.Equal(2, monsters.Count);
		var target = monsters[1];
		var other = monsters[0];
		// Tapping a monster makes it the target.
		Play.Do("tap " + At(target.GetComponent<Monster>().getCenter()));
		Assert.Equal(target, Places.Instance.target_monster);

		// a quarter of every monster's HP
		var hps = monsters.Select(m => m.status.hp).ToList();
		Cast("MagicHP", Leader);
		Play.Do("wait 0.2");
		// Each HP loses its quarter, rounded: 101 becomes 101 − 25 = 76.
		Assert.Equal(hps.Select(hp => hp - Mathf.RoundToInt(hp * 0.25f)).ToArray(), monsters.Select(m => m.status.hp).ToArray());

		// a fifth of the target's HP and of the party's
		hps = monsters.Select(m => m.status.hp).ToList();
		int party_hp = Data.party.hp;
		Cast("DoubleEdged", Leader);
		Play.Do("wait 0.2");
		// The target loses its fifth (250 becomes 200); the other monster keeps its HP.
		Assert.Equal(hps[1] - Mathf.RoundToInt(hps[1] * 0.2f), target.status.hp);
		Assert.Equal(hps[0], other.status.hp);
		Assert.Equal(party_hp - Mathf.RoundToInt(party_hp * 0.2f), Data.party.hp);

		// every monster's count goes back two turns
		var coins = monsters.Select(m => m.status.coin).ToList();
		Cast("Slow", Leader);
		Play.Do("wait 0.2");
		// Each count drops by exactly 2.
		Assert.Equal(coins.Select(c => c - 2).ToArray(), monsters.Select(m => m.status.coin).ToArray());

		// the angrier the lower the party's HP: an attack of max_hp/hp
		Data.party.hp = Data.party.max_hp / 4;
		Cast("AngerAttack", Leader);
		Play.Do("wait 0.2");
		var result = Leader.GetComponent<CharacterChucker>().block_results.Single();
		// With HP a quarter of max the bias is about 4; hp is floored, so it can be a little more.
		Assert.Equal((float)Data.party.max_hp / Data.party.hp, result.bias, 3);

		// magic from the caster on the target only
		hps = monsters.Select(m => m.status.hp).ToList();
		Cast("Magic", Leader);
		Play.Do("wait 0.2");
		Assert.True(target.status.hp < hps[1]);
		Assert.Equal(hps[0], other.status.hp);
	}

	[Fact]
	public void PartySkillsHealAndRaiseThePartyAndABarrierHalvesItsDamageForItsTurns()
	{
		Enter(Quest(1, 1, 1));
		Data.party.hp = Data.party.max_hp / 2;
		int hp = Data.party.hp;
		Cast("CureHp", Leader);
		Play.Do("wait 0.1");
		// CureHp shows a counter of 2 over the caster.
		Assert.Equal("2", Counters());
		Assert.True(Play.Until(() => Data.party.hp > hp, 3));
		Assert.True(Play.Until(() => Counters() == "", 3));

		// raised along the whole row, from the caster outwards
		var atks = Data.party.atks;
		// Defence before the raises.
		var defs = Data.party.defs;
		Cast("UpAttack", Characters.Instance.characters[2]);
		Cast("UpDeffence", Characters.Instance.characters[2]);
		Assert.True(Play.Until(() => Enumerable.Range(0, 5).All(i => Data.party.atks[i] > atks[i] && Data.party.defs[i] > defs[i]), 5));
		// Defence rises 1.5 times, up to a further 10 % on top, with 1 to spare.
		Assert.All(Enumerable.Range(0, 5), i => Assert.InRange(Data.party.defs[i], defs[i] * 1.5f - 1, defs[i] * 1.5f * 1.1f + 1));

		// a monster attack on the party: halved behind the barrier for its two turns, then full again
		var monster = Places.Instance.monsters.Single();
		int Hit()
		{
			// One below enemy_coin, so the turn's end brings the monster's attack.
			monster.status.coin = monster.status.enemy_coin - 1;
			// Full HP before each hit; the loss is the damage.
			int before = Data.party.hp = Data.party.max_hp;
			// (the test's shortcut) the turn's time runs out at once
			Play.Do(Chain());
			// The turn runs out almost at once.
			Puzzle.Instance.combo_timer = 0.1f;
			Assert.True(Play.Until(() => Places.Instance.dungeon_state != Places.DungeonState.Play, 5));
			Assert.True(Play.Until(() => Places.Instance.dungeon_state == Places.DungeonState.Play, 20));
			Play.Do("wait 0.2");
			return before - Data.party.hp;
		}
		atks = Data.party.atks;
		var barrier = Leader;
		var shout = Characters.Instance.characters[1];
		Cast("Barrier", barrier);
		Cast("ChangeStatus", shout);
		Play.Do("wait 0.2");
		Assert.Equal("Turn 2", Counters(barrier));
		Assert.Equal("Turn 2", Counters(shout));
		Assert.True(Enumerable.Range(0, 5).All(i => Data.party.atks[i] > atks[i]));
		// (the test's shortcut) the monster holds out, and hits each card above the least damage (which varies by one)
		monster.status.local_hook_status += (status, param, val) => param == "atk" ? val + 100 : param == "maxhp" ? 100000 : val;
		// With 100000 HP the monster outlasts the three hits.
		monster.status.hp = 100000;
		int half = Hit();
		Assert.Equal("Turn 1", Counters(barrier));
		Assert.Equal("Turn 1", Counters(shout));
		// The second hit is still halved, within 5.
		Assert.InRange(Hit(), half - 5, half + 5);
		Assert.Equal("", Counters(barrier));
		Assert.Equal("", Counters(shout));
		// The raise ends with its turns, and attack is back where it was.
		Assert.Equal(atks, Data.party.atks);
		// Without the barrier the hit is twice the halved one, within 8.
		Assert.InRange(Hit(), half * 2 - 8, half * 2 + 8);

		// a raise that holds only while the party's HP is at most half
		Data.party.hp = Data.party.max_hp;
		// A 30 % attack raise for the whole party for 2 turns, only while HP is at most 50 %.
		Cast("ChangeStatus", shout, "atk:30,atk_unit:%,character:all,turn:2,lefthp:50,lefthp_unit:%");
		Play.Do("wait 0.2");
		Assert.Equal(atks, Data.party.atks);
		Data.party.hp = Data.party.max_hp / 2;
		// Read with no frame between, so the raise checks HP each time attack is read.
		Assert.True(Enumerable.Range(0, 5).All(i => Data.party.atks[i] > atks[i]));
	}

	[Fact]
	public void BoardSkillsAddBombsEnlargeAndRecolourBlocksAndLowerTheComboStart()
	{
		Enter(Quest(1, 1, 1));
		Cast("Bomb", Leader);
		// One cast adds three bombs.
		Assert.True(Play.Until(() => Count(PuzzleBlock.Property.Bomb) == 3, 3));

		Cast("BigBlock", Leader);
		Play.Do("wait 1.5");
		var big = Puzzle.Instance.blocks.Where(b => b.size == 2).ToList();
		// Five blocks become size 2, their circles 2 to one decimal.
		Assert.Equal(5, big.Count);
		Assert.All(big, b => Assert.Equal(2f, b.circle.size, 1));

		// Every block Water first, so only the cast's blocks count.
		Paint(new PuzzleBlock[0]);
		Cast("PropBlock", Leader);
		Play.Do("wait 1");
		Assert.Equal(10, Count(PuzzleBlock.Property.Fire));
		// two colours: the other goes on when the first runs out
		Paint(new PuzzleBlock[0]);
		// Ten blocks split as 2 of the first colour and 8 of the other.
		Cast("PropBlock", Leader, "sblock:10,block_prop0:2,block_prop2:8");
		Play.Do("wait 1");
		Assert.Equal(2, Count(PuzzleBlock.Property.Fire));
		Assert.Equal(8, Count(PuzzleBlock.Property.Nature));

		// five in a row start combo mode for 10 seconds
		Cast("ChainNum", Leader);
		Play.Do("wait 0.2");
		// Combo mode now starts at 5 in a row for 10 seconds, then goes back to 8.
		Assert.Equal(5, Puzzle.Instance.combo_start_num);
		Assert.Equal("10", Counters());
		var row = Path(5);
		Paint(row, PuzzleBlock.Property.Fire);
		Play.Do(Drag(row), "wait 0.5");
		Assert.True(Play.Until(() => Puzzle.Instance.combo_mode, 3));
		// 12 seconds gives the 10-second counter some slack.
		Assert.True(Play.Until(() => Counters() == "", 12));
		Play.Do("wait 0.2");
		Assert.Equal(8, Puzzle.Instance.combo_start_num);
	}

	[Fact]
	public void LastSkillCastsTheLastSkillAgainAndRandomSkillCastsAnyRow()
	{
		Enter(Quest(1, 1, 1));
		Cast("Bomb", Leader);
		// LastSkill recasts this skill and does not replace it as the last one.
		var bomb_no = ActiveSkillPanel.last_skill_no;
		Assert.True(Play.Until(() => Count(PuzzleBlock.Property.Bomb) == 3, 3));
		Cast("LastSkill", Characters.Instance.characters[1]);
		Assert.True(Play.Until(() => Count(PuzzleBlock.Property.Bomb) == 6, 3));
		Assert.Equal(bomb_no, ActiveSkillPanel.last_skill_no);

		var random = Cast("RandomSkill", Leader);
		int random_no = random.skill.no;
		// RandomSkill gives way to the row it chose, which must be a real row from 1 to
		// Skill.Length.
		Assert.True(Play.Until(() => ActiveSkillPanel.last_skill_no != random_no, 5));
		Assert.InRange(ActiveSkillPanel.last_skill_no, 1, Skill.Length);
	}

	static Vector2 ScreenAt(string at)
	{
		var xy = at.Split(' ');
		// At gives "x y"; this turns it back into a screen point for SetMouse.
		return new Vector2(float.Parse(xy[0]), float.Parse(xy[1]));
	}
}
