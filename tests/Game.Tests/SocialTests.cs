/*
 * Xunit tests that drive the game's menus end to end through the Play and Host helpers, checking
 * both the screen's text and the values left in Data and ServerData. Most tests call NewPlayer and
 * then ToPeriphery, so the player is registered and past the tutorial before the menus load.
 * OtherPlayer objects post to the same server beforehand, so their scores, requests and logs are
 * already there when the menus load them.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// Rankings, friends, news, messages, help, the etc menu and the simulation screen (P16-P21, P23)
public class SocialTests
{
	public SocialTests()
	{
		// xUnit creates a new instance for each test, so each test starts on its own server with
		// none of another test's players.
		Play.NewServer();
	}

	// a new player on the title, registered on the server, past the tutorial
	static void NewPlayer()
	{
		Play.Start("title");
		// Play.Until returns whether the condition came true while the game ran; a non-empty uid
		// shows that registration with the server finished.
		Assert.True(Play.Until(() => !string.IsNullOrEmpty(Data.uid)));
		new Adventure(new AdventureCategory(new AdventureGroup(1), 1), 1).SetClear(1);
		Tutorial.Instance.Finish();
	}

	// from the title (again) to the periphery, with the server's news and friend orders loaded
	static void ToPeriphery()
	{
		// Starts the title scene again even when it is already loaded, so the menus load the
		// server's news and friend orders anew.
		Host.Start("title", Engine.DataPath);
		Play.Do("tap #start");
		// The agreement screen only appears when the stored agreement hash does not match, so the
		// tap is skipped otherwise.
		if (!LayoutAgreement.CheckAgreeHash()) Play.Do("tap #agree");
		Assert.True(Play.Until(() => Play.InMenus() && ServerData.friendorder_state == GLog.Values.State.Loaded));
		Play.Do("wait 1");
	}

	static string EtcBadge()
	{
		// The fifth message_num badge in the footer is the etc menu's; an existence style of nil
		// means it is hidden, which is reported as an empty string.
		var badge = LayoutFooter.Instance.doc.GetElementsByClassName("message_num")[4];
		return (string)badge.GetStyle("existence") == "nil" ? "" : badge.domText.text;
	}

	[Fact]
	public void RankingsShowTheTopAndThePlayersNeighbours()
	{
		NewPlayer();
		new OtherPlayer("ランカーA").Score(3000);
		new OtherPlayer("ランカーB").Score(2000);
		new OtherPlayer("ランカーC").Score(1000);
		// The player's own score goes in through an OtherPlayer built on Data.uid; with 3000,
		// 2000, 1500 and 1000 damage it ranks No.3, between ランカーB and ランカーC.
		new OtherPlayer(Data.uid, true).Score(1500);
		ToPeriphery();

		Play.Do("tap #etc-menu", "tap #ranking-adventure-group-list");
		Play.TapText("ぷにぷに平原");
		Play.TapText("はじまりの丘");
		Assert.Contains("No.3   1,500 ダメージ", Play.Screen());
		Play.TapText("はじめての冒険");
		Play.Do("wait 2");
		var around = Play.Screen();
		Assert.Contains("自分の周辺", around);
		Assert.Contains("あなた", around);
		Assert.Contains("\"ランカーC\"", around);

		Play.Do("tap #go-top", "wait 2");
		var top = Play.Screen();
		Assert.Contains("TOPランキング", top);
		Assert.Contains("\"3,000 ダメージ\"", top);
		// No.4 is ランカーC's place in the top list, so the top list reaches past the player.
		Assert.Contains("\"No.4\"", top);
	}

	[Fact]
	public void FriendRequestsAreAcceptedOrDeclinedAndAFriendRemoved()
	{
		NewPlayer();
		var bob = new OtherPlayer("ボブ");
		var carol = new OtherPlayer("キャロル");
		// State 1 makes each post an incoming request to this player, which shows in the approval
		// list.
		bob.Post("putfriend.xml", "uid_to", Data.uid, "state", "1");
		carol.Post("putfriend.xml", "uid_to", Data.uid, "state", "1");
		ToPeriphery();
		// two requests, a message and the invitation code not yet seen
		Assert.True(Play.Until(() => EtcBadge() == "4"));

		Play.Do("tap #etc-menu", "tap #friend-approval-list");
		Play.TapText("ボブ");
		Play.Do("tap #submit");
		Play.TapText("キャロル");
		Play.Do("tap #cancel");
		Assert.Contains("#friend-approval-list", Play.Screen());
		// Only the accepted request becomes a friend; the declined one is dropped along with the
		// accepted one from the pending list.
		Assert.Equal(new[] { bob.uid }, Data.player.friends.ToArray());
		Assert.Empty(Data.player.approval_friends);

		Play.Do("tap #friend-invitation");
		Assert.Contains("\"" + Data.invitation_id + "\"", Play.Screen());
		Play.Do("tap #back-button");
		// From 4 the badge falls to 1: both requests are answered and the code has been seen,
		// leaving the message.
		Assert.True(Play.Until(() => EtcBadge() == "1"));

		// the acceptance reaches the server with the queued logs, sent when the menus open again after a restart
		Play.Restart("title");
		ToPeriphery();
		Assert.Equal(new[] { bob.uid }, Data.player.friends.ToArray());
		Assert.Equal("1", EtcBadge());
		// Polls Bob's view of the friendship until the server reports frd_state 2 for this player.
		Assert.True(Play.Until(() => bob.Post("friend.xml", "uids[0]", Data.uid).Contains("frd_state=\"2\"")));
		Play.Do("tap #etc-menu", "tap #friend-list");
		Play.TapText("ボブ");
		Play.Do("tap #submit");
		Assert.Empty(Data.player.friends);
		Assert.Contains("#friend-list", Play.Screen());
		// The removal must survive a restart, so it is not just a change to the loaded lists.
		Play.Restart("periphery");
		Assert.Empty(Data.player.friends);
	}

	[Fact]
	public void LoginBonusIsGivenOnceADay()
	{
		NewPlayer();
		ToPeriphery();
		Assert.Contains(ServerData.GetInformations()[0], Play.Screen());
		// The first day of play gives no login bonus.
		Assert.DoesNotContain("ログインボーナス", Play.Screen());

		// the next day: the first day's bonus (1000 coins) and the first total day's (1 crystal)
		Data.one_date = DateTime.UtcNow.AddDays(-1);
		int coin = Data.coin_num, crystal = Data.crystal_num;
		Play.Do("tap #etc-menu", "tap #info-list");
		Assert.Contains("連続1日目", Play.Screen());
		Play.Do("tap #submit");
		Assert.Contains("通算1日目", Play.Screen());
		Play.Do("tap #submit");
		Assert.Equal(coin + 1000, Data.coin_num);
		Assert.Equal(crystal + 1, Data.crystal_num);

		Play.Do("tap #etc-menu", "tap #info-list");
		Assert.DoesNotContain("ログインボーナス", Play.Screen());
		// A second visit on the same day gives nothing more.
		Assert.Equal(coin + 1000, Data.coin_num);
	}

	[Fact]
	public void TheLoginStreakCountsConsecutiveDaysUpToTheLastRowAndRestartsAfterAGap()
	{
		NewPlayer();
		ToPeriphery();
		// Set after loading, so the next day's login counts as the fourth in a row and the fourth
		// in total.
		Data.one_day_cnt = 3;
		Data.total_day_cnt = 3;

		// day 4 has no row: the last day's (3: 1 crystal) is given
		Data.one_date = DateTime.UtcNow.AddDays(-1);
		int crystal = Data.crystal_num;
		Play.Do("tap #etc-menu", "tap #info-list");
		Assert.Contains("連続4日目", Play.Screen());
		Assert.Equal(crystal + 1, Data.crystal_num);
		Play.Do("tap #submit");

		// two days away: the streak starts again (day 1: 1000 coins)
		Data.one_date = DateTime.UtcNow.AddDays(-2);
		int coin = Data.coin_num;
		Play.Do("tap #etc-menu", "tap #info-list");
		Assert.Contains("連続1日目", Play.Screen());
		Assert.Equal(coin + 1000, Data.coin_num);
		// The total keeps counting through the break: 3, then 4 on the first login, then 5.
		Assert.Equal(5, Data.total_day_cnt);
		// every fifth day asks for a review, also before the server's points have come (a new process)
		Data.one_day_cnt = 4;
		Data.one_date = DateTime.UtcNow.AddDays(-1);
		ServerData.server_invitationpoints = null;
		Play.Do("tap #submit", "tap #etc-menu", "tap #info-list");
		Assert.Contains("連続5日目", Play.Screen());
		Play.Do("tap #submit");
		Assert.Contains("レビューする", Play.Screen());
	}

	[Fact]
	public void HelperAndInvitationPointsAreGrantedOnceInTheNews()
	{
		NewPlayer();
		// Dave is created with this player's invitation code, which counts as one invitation for
		// the news.
		var dave = new OtherPlayer("デイブ", Data.invitation_id);
		// A character log that names this player as the helper, which the news later reports as
		// one adventurer.
		dave.Post("log.xml", "logs[0][type]", "character", "logs[0][vec]", "0", "logs[0][vals][helper]", Data.uid, "logs[0][vals][friend]", "0");
		int point = Data.friend_point, coin = Data.coin_num;
		ToPeriphery();

		Assert.Contains("1人の冒険者と", Play.Screen());
		Play.Do("tap #submit");
		// Each helper brings 5 friend points.
		Assert.Equal(point + 5, Data.friend_point);

		Play.Do("tap #etc-menu", "tap #info-list");
		Assert.Contains("1人が招待コードを入力しました。", Play.Screen());
		Play.Do("tap #submit");
		// The invitation adds 100 points on top of the helper's 5, so 105 in all, along with 1000
		// coins.
		Assert.Equal(point + 105, Data.friend_point);
		Assert.Equal(coin + 1000, Data.coin_num);

		Play.Do("tap #etc-menu", "tap #info-list");
		// Once both grants are taken, the news has no alert left.
		Assert.DoesNotContain("alert-text", Play.Screen());
	}

	[Fact]
	public void AMessagesPresentIsReceivedOnce()
	{
		NewPlayer();
		ToPeriphery();
		var message = new Messages()[0];
		int crystal = Data.crystal_num, coin = Data.coin_num;

		Play.Do("tap #etc-menu", "tap #mail-list");
		// An unread message is marked NEW in the list.
		Assert.Contains("\"NEW\"", Play.Screen());
		Play.TapText(message.title);
		// Opening a message grants its crystals and coins at once.
		Assert.Equal(crystal + message.crystal, Data.crystal_num);
		Assert.Equal(coin + message.coin, Data.coin_num);

		Play.Do("tap #back-button");
		Assert.DoesNotContain("\"NEW\"", Play.Screen());
		Play.TapText(message.title);
		// Opening it again only says it was already received, and the crystal count stays put.
		Assert.Contains("すでに受け取り済みです", Play.Screen());
		Assert.Equal(crystal + message.crystal, Data.crystal_num);
	}

	[Fact]
	public void HelpPagesShowTheNotesOfACategory()
	{
		NewPlayer();
		ToPeriphery();
		Play.Do("tap #etc-menu", "tap #help-category-list");
		Play.TapText("モンスター");
		Assert.Contains("#title-text \"モンスター\"", Play.Screen());
		Play.TapText("パワーアップ");
		Assert.Contains("モンスターを合成すると", Play.Screen());
		Play.Do("tap #submit");
		Assert.Contains("\"パワーアップ\"", Play.Screen());
	}

	[Fact]
	public void TheEtcMenuOpensThePrivacyPageGoesToTheTitleAndResetsTheGame()
	{
		NewPlayer();
		ToPeriphery();
		// The privacy page's submit button opens the site's privacy page in a browser, which
		// Engine.OpenedUrls records.
		Play.Do("tap #etc-menu", "tap #privacy", "tap #submit");
		Assert.Contains("http://www.game-site.example/privacy.html", Engine.OpenedUrls);

		Play.Do("tap #load-title");
		Assert.True(Play.Until(() => Application.loadedLevelName == "title"));

		ToPeriphery();
		var uid = Data.uid;
		Data.coin_num = 7;
		// Cancelling the reset leaves the coins as they were.
		Play.Do("tap #etc-menu", "tap #renew", "tap #cancel");
		Assert.Equal(7, Data.coin_num);
		Play.Do("tap #renew", "tap #submit");
		// Confirming the reset brings the coins back to a new game's 500.
		Assert.Equal(500, Data.coin_num);
		Assert.True(Play.Until(() => Application.loadedLevelName == "title" && !string.IsNullOrEmpty(Data.uid)));
		Assert.False(Tutorial.Instance.is_firstcleared);
		// The reset registers again with the server under a new uid.
		Assert.NotEqual(uid, Data.uid);
	}

	[Fact]
	public void EscapeOnTheFirstScreenGoesBackToTheTitle()
	{
		NewPlayer();
		ToPeriphery();
		// the news, the menus' first screen, has a back button: escape there is the way back to the title
		Play.Do("key escape");
		Assert.True(Play.Until(() => Application.loadedLevelName == "title"));
	}

	[Fact]
	public void TheSimulationClearsEveryQuestUpToTheChosenGroup()
	{
		NewPlayer();
		ToPeriphery();
		// The simulation list keeps the spelling simuration in its id.
		Play.Do("tap #etc-menu", "tap #simuration-group-list");
		Play.TapText("ぷにぷに平原");
		Assert.True(Play.Until(() => Application.loadedLevelName == "title"));

		Assert.True(new AdventureGroup(1).Cleard);
		Assert.False(new AdventureGroup(2).Cleard);
		// The simulated clears raise the player's level above 1.
		Assert.True(1 < Data.player.lv);
		Play.Do("tap #start", "tap #agree");
		Assert.True(Play.Until(() => Play.InMenus()));
	}
}
