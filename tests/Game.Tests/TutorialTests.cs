using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// The tutorial (U1, U2): a new player is led through the stage lessons of quest 1-1-1, then through the
// periphery lessons until departing for quest 1-1-2; balloons, finger and cursor, and touches filtered meanwhile.
public class TutorialTests
{
	public TutorialTests()
	{
		Play.NewServer();
	}

	// the texts of the tutorial balloons on screen
	static string Balloon()
	{
		return string.Join("|", Play.Screen().Split('\n').Where(l => l.StartsWith("text #tutorial-text ")));
	}

	static void Expect(string words, float seconds = 10)
	{
		Assert.True(Play.Until(() => Balloon().Contains(words), seconds), "no balloon says " + words + "\n" + Play.Screen());
		// A short wait follows every balloon before the next input.
		Play.Do("wait 0.7");
	}

	// a tap on the balloon (anywhere on the screen)
	static void Next(string then)
	{
		Play.Do("tap 320 568");
		Expect(then);
	}

	static Vector2 Pos(string line)
	{
		var ms = Regex.Matches(line, @"\((-?\d+),(-?\d+)\)");
		// The last (x,y) pair in a line is taken when a line holds more than one.
		var m = ms[ms.Count - 1];
		return new Vector2(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
	}

	// the finger, shown or not: it hangs under the hinted balls, off screen when they lie in the bottom row
	static GameObject Finger()
	{
		return Engine.AllGameObjects.FirstOrDefault(go => go.activeInHierarchy && go.name.StartsWith("TutorialFinger"));
	}

	// taps what the finger points at (the finger hangs just under it)
	static void TapPointed()
	{
		var screen = Play.Screen().Split('\n');
		var finger = screen.FirstOrDefault(l => l.StartsWith("object TutorialFinger"));
		Assert.True(finger != null || Finger() != null, "no finger\n" + string.Join("\n", screen));
		// When the dump does not list the finger, its object position is projected to the screen
		// instead.
		var f = finger != null ? Pos(finger) : (Vector2)Camera.main.WorldToScreenPoint(Finger().transform.position);
		// Container buttons (body, lists, scroll panels, line boxes) are left out so that only
		// tappable targets qualify.
		var target = screen.Where(l => (l.StartsWith("button ") && !l.StartsWith("button body") && !l.StartsWith("button #list") && !l.StartsWith("button .scroll-panel") && !l.StartsWith("button .line-box"))
		                                || l.StartsWith("object CharacterFront") || l.StartsWith("block Egg"))
			.Select(l => Pos(l)).Where(p => Mathf.Abs(p.x - f.x) <= 45 && 0 < p.y - f.y && p.y - f.y <= 130)
			.OrderBy(p => p.y - f.y).ToList();
		Assert.True(target.Count > 0, "nothing above the finger\n" + string.Join("\n", screen));
		Play.Do("tap " + target[0].x + " " + target[0].y, "wait 0.5");
	}

	// the longest run (up to 6) of touching balls of one colour on the board, as a drag (none: shuffle)
	static string Chain()
	{
		var blocks = Play.Screen().Split('\n').Select(l => Regex.Match(l, @"^block (Fire|Water|Nature|Bright|Dark) \((-?\d+),(-?\d+)\)$"))
			.Where(m => m.Success && int.Parse(m.Groups[3].Value) < 415)
			.Select(m => new KeyValuePair<string, Vector2>(m.Groups[1].Value, new Vector2(int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value)))).ToList();
		List<int> best = new List<int>();
		Action<List<int>> walk = null;
		walk = path => {
			// The path is mutated while walking, so the best one is copied, not kept.
			if (path.Count > best.Count) best = new List<int>(path);
			// Runs are capped at 6, which bounds the search depth.
			if (path.Count >= 6) return;
			var last = blocks[path[path.Count - 1]];
			for (int i = 0; i < blocks.Count; i++) {
				// Neighbours are balls of the same colour less than 95 px apart not yet in the
				// path.
				if (!path.Contains(i) && blocks[i].Key == last.Key && (blocks[i].Value - last.Value).magnitude < 95) {
					path.Add(i);
					walk(path);
					path.RemoveAt(path.Count - 1);
				}
			}
		};
		for (int i = 0; i < blocks.Count && best.Count < 6; i++) walk(new List<int> { i });
		// Fewer than 3 balls is no chain, so the board is shuffled instead.
		if (best.Count < 3) return "tap #shake";
		return "drag " + string.Join(" ", best.Select(i => blocks[i].Value.x + " " + blocks[i].Value.y));
	}

	// traces chains until a balloon says these words (or the lesson is skipped)
	static void TraceUntil(string words, float seconds, Func<bool> skipped = null)
	{
		skipped = skipped ?? (() => false);
		// seconds counts passes, not real time: 60 allows at most 60 chains, each followed by 0.5
		// s.
		for (float t = 0; t < seconds && !Balloon().Contains(words) && !skipped(); t += 1) Play.Do(Chain(), "wait 0.5");
		// A skipped lesson shows no balloon to expect.
		if (!skipped()) Expect(words);
	}

	[Fact]
	public void ANewPlayerLearnsTheBattleStepByStepInTheFirstQuest()
	{
		Play.Start("title");
		Play.Do("tap #start", "tap #agree");
		Assert.True(Play.Until(() => Application.loadedLevelName == "stage" && Play.Screen().Contains("button #submit"), 60));
		Assert.Equal("1_1_1", Data.adventure.adventure_key);
		Play.Do("tap #submit");
		Expect("ようこそ", 20);
		Next("簡単");

		// trace: the board is open, the rest is closed; the finger shows a chain
		Next("やってみて");
		Assert.True(Play.Until(() => Finger() != null, 5));
		// A tap on the balloon does not move the trace lesson on.
		Play.Do("tap 320 568");
		Assert.Contains("やってみて", Balloon());
		Play.Do("wait 2", Chain());
		Expect("攻撃</color>ポイント");

		// shuffle: only the shuffle button answers
		Next("シャッフルボタン");
		// Taps on the balloon and the puzzle are ignored; only the shuffle button answers.
		Play.Do("tap 320 568", "tap #puzzle");
		Assert.Contains("シャッフルボタン", Balloon());
		Play.Do("tap #shake");
		Expect("ターン終了");

		// timer: after a chain the timer runs down to the attack
		Play.Do("tap 320 568", "wait 1", Chain());
		Expect("攻撃</color></height>が、始まるぞ", 20);
		Next("次は");
		Next("右下");
		Next("へっていくよ");
		Next("攻撃</color>してくるよ");
		Next("ＨＰ</color>がへるよ");
		Next("ゲームオーバー");
		Next("もう一度");

		// the monster falls and leaves an egg, tapped to catch it
		Play.Do("tap 320 568", "wait 1");
		TraceUntil("倒したぞ", 60);
		Next("タマゴをタップ");
		Play.Do("wait 1");
		TapPointed();
		Assert.Single(Places.Instance.beat_monsters);

		// the boss, then the special skill of the first full card
		Expect("冒険クリアだ", 20);
		Play.Do("tap 320 568", "wait 1");
		TraceUntil("必殺技</color></height><height=150%>で", 150, () => Tutorial.Instance.seek == Tutorial.SeekNo.Touch5);
		// Touch5 here means the skill lesson was skipped.
		if (Tutorial.Instance.seek == Tutorial.SeekNo.Touch5) {
			// the boss fell before any card's gauge was full: the game skips the skill lesson and the stage clears
			Assert.True(Play.Until(() => Places.Instance.finish, 30));
		} else {
			Next("必殺技ゲージ");
			Next("エネルギー");
			Next("光っているモンスター");
			// A tap elsewhere does not move the lesson on; only the pointed monster does.
			Play.Do("tap 320 950");
			Assert.Contains("光っているモンスター", Balloon());
			TapPointed();
			Assert.True(Play.Until(() => Characters.Instance.GetComponentsInChildren<ActiveSkills.ASkillObj>().Any(s => !s.is_passive), 10));
			Expect("どんどんタッチ", 10);
			Play.Do("tap 320 568", "wait 1");
			Assert.Equal("", Balloon());
		}
		// The tutorial progress is saved as the int of the seek; Touch5 marks the stage lessons
		// done.
		Assert.Equal(Tutorial.SeekNo.Touch5, (Tutorial.SeekNo)(int)SavePath.DeSerialize("Tutorial"));
	}

	[Fact]
	public void AfterTheFirstQuestTheMenusAreTaughtUntilTheNextQuestAndAResumedGameGoesOn()
	{
		// the tutorial stage is behind this player: quest 1-1-1 cleared, the stage lessons done
		Play.Start("title");
		Play.Quest(1, 1, 1).SetClear(1);
		// Starting at Touch5 skips the stage lessons and begins with the menu lessons.
		Tutorial.Instance.seek = Tutorial.SeekNo.Touch5;
		Play.Do("tap #start", "tap #agree");
		Assert.True(Play.Until(() => Play.InMenus()));
		Expect("おめでとう", 10);

		// name
		Next("名前を教えて");
		Play.Do("tap 320 568", "wait 1", "type ぷにお", "tap #submit");
		Expect("パワーアップする方法");
		Assert.Equal("ぷにお", Data.uname);

		// power-up: the footer leads, other buttons are closed
		Next("「モンスター」メニュー");
		Play.Do("tap #shop-menu");
		// The shop menu is closed, so its tap leaves the title unchanged.
		Assert.DoesNotContain("ショップ", Play.Screen().Split('\n').First(l => l.StartsWith("text #title-text")));
		Play.Do("tap #character-menu");
		Expect("パワーアップ合成");
		Play.Do("tap #character-up-list");
		Expect("このモンスターをパワーアップ");
		TapPointed();
		Expect("空いている場所");
		TapPointed();
		Expect("さっき仲間になった");
		TapPointed();
		Expect("合成してみよう");
		// The base monster is captured before combining so its exp can be checked after.
		var fed = LayoutCharacterUp.base_status;
		TapPointed();
		Expect("レベルが上がった", 20);
		Assert.True(fed.exp > 0);

		// gacha, after a restart: the lesson comes back
		Next("「ガチャ」タッチして");
		// The friend gacha needs 200 friend points; the restart checks the gacha lesson is
		// resumed.
		Assert.True(Data.friend_point >= 200);
		Host.Start("title", Engine.DataPath);
		Play.Do("tap #start");
		Assert.True(Play.Until(() => Play.InMenus()));
		Expect("「ガチャ」タッチして");
		Play.Do("tap #cupsule-menu");
		Expect("どちらかが必要");
		Next("200フレンドポイント");
		Next("フレンドガチャ");
		int count = Data.statuses.Count;
		TapPointed();
		Expect("「レア」なモンスター", 30);
		Assert.Equal(count + 1, Data.statuses.Count);
		var drawn = Data.statuses.Last();

		// team: the drawn monster takes the place of one of its colour
		Next("「モンスター」を");
		TeamLesson();
		Assert.Contains(drawn, Data.partys[Data.party_idx]);

		// quest: group, category, stamina, then off to quest 1-1-2
		Play.Do("tap #adventure-group-list");
		Expect("第1章");
		TapPointed();
		Expect("ストーリーを選んでね");
		TapPointed();
		Expect("スタミナが必要");
		Next("レッツゴー");
		TapPointed();
		Assert.True(Play.Until(() => Application.loadedLevelName == "stage"));
		Assert.Equal("1_1_2", Data.adventure.adventure_key);
		// Departing for quest 1-1-2 ends the tutorial.
		Assert.False(Tutorial.Instance.is_tutorial);

		// from now on the title goes straight to the menus
		Host.Start("title", Engine.DataPath);
		Play.Do("tap #start");
		Assert.True(Play.Until(() => Play.InMenus()));
		Play.Do("wait 2");
		Assert.Equal("", Balloon());
	}

	// the team lesson, from the monster menu to the quest lesson
	static void TeamLesson()
	{
		Play.Do("tap #character-menu");
		Expect("「チーム編成」");
		Play.Do("tap #party");
		Expect("同じ属性");
		TapPointed();
		Expect("さっき手に入れた");
		TapPointed();
		Expect("冒険に出かけよう");
	}

	[Fact]
	public void ATeamLessonResumedAfterARestartSwapsInTheRarestMonsterOutsideTheParty()
	{
		// the gacha lesson is behind this player, but the game was restarted since: the drawn monster is not known
		Play.Start("title");
		Play.Quest(1, 1, 1).SetClear(1);
		// Team1 resumes at the team lesson, with the drawn monster no longer known.
		Tutorial.Instance.seek = Tutorial.SeekNo.Team1;
		// (the test's shortcut) two monsters of the leader's colour join, the rarer one last
		var prop = Data.partys[Data.party_idx][0].prop;
		var kin = Enumerable.Range(1, Status.Length).Select(n => new Status(n)).Where(s => s.prop == prop).OrderBy(s => s.rare).ToList();
		var rare = kin.Last();
		// The swap can show the rarer pick only if the two rarities differ.
		Assert.True(kin[0].rare < rare.rare);
		Data.statuses.Add(kin[0]);
		Data.statuses.Add(rare);
		Play.Do("tap #start", "tap #agree");
		Assert.True(Play.Until(() => Play.InMenus()));
		Expect("「モンスター」を");
		TeamLesson();
		// The rarest monster of the leader's colour outside the party is the one swapped in.
		Assert.Contains(rare, Data.partys[Data.party_idx]);
	}
}
