/*
 * These tests cover the gacha, the crystal shop, the coin exchange, stamina and box expansion, and
 * the offer walls by scripted taps, checking the Data totals after each step. Per the asserts, a
 * new game holds 2 crystals and 500 coins, and each paid action takes one crystal. NewGame can
 * leave the tutorial unfinished for tests that don't need the real gacha. Showing<T> reads
 * PanelChoice's current panel to tell which screen is up. The last test calls Status.Cupsule
 * directly on a background thread, so a draw that never returns fails the join instead of hanging
 * the run.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// P11-P15: gacha, crystal shop, coin exchange, stamina and box, offer walls
public class EconomyTests
{
	public EconomyTests()
	{
		Play.NewServer();
	}

	// a new game in the periphery, past the tutorial when the real gacha is needed
	static void NewGame(bool tutorial_done = true)
	{
		Play.Start("title");
		Play.Do("tap #init");
		Assert.True(Play.Until(() => Play.InMenus()));
		if (tutorial_done) Tutorial.Instance.Finish();
	}

	static bool Showing<T>() where T : LayoutPanel
	{
		var current = PanelChoice.Instance.current;
		// An exact type match, so a subclass panel doesn't count, and its doc must be set.
		return current != null && current.GetType() == typeof(T) && current.doc;
	}

	static void Draw(string capsule_name)
	{
		Play.Do("tap #cupsule-menu", "wait 1");
		Play.TapText(capsule_name);
		// On failure the current screen text is the assert message.
		Assert.True(Play.Until(() => Showing<LayoutCupsuleResult>()), Play.Screen());
	}

	[Fact]
	public void P11_DrawForACrystalAddsTheMonsterAndShowsIt()
	{
		NewGame();
		int monsters = Data.statuses.Count;
		Draw("レアガチャ");

		var drawn = LayoutCupsule.statuses.Single();
		// 2 crystals - 1 for the rare draw.
		Assert.Equal(1, Data.crystal_num);
		Assert.Equal(monsters + 1, Data.statuses.Count);
		Assert.Contains(drawn, Data.statuses);
		Assert.True(drawn.rare >= 3);   // the rare capsule's table holds only rare monsters
		Assert.True(Play.Until(() => Play.Screen().Contains("\"" + drawn.name + "\"")));
		// one monster drawn: its detail screen follows
		Assert.True(Play.Until(() => Showing<LayoutCharacter>(), 15));
	}

	[Fact]
	public void FriendPointsAndTheDailyCapsulePayNoCrystals()
	{
		NewGame();
		Draw("フレンドガチャ");
		Assert.Equal(0, Data.friend_point);
		// The friend draw spends all friend points and leaves the 2 crystals untouched.
		Assert.Equal(2, Data.crystal_num);

		// a player without crystals still gets the daily free draw, once a day
		Data.crystal_num = 0;
		int monsters = Data.statuses.Count;
		Draw("デイリーガチャ");
		Assert.Equal(0, Data.crystal_num);
		Assert.Equal(monsters + 1, Data.statuses.Count);
		Play.Do("tap #cupsule-menu", "wait 1");
		// After its one draw the daily capsule leaves the list, while the friend capsule stays.
		Assert.DoesNotContain("デイリーガチャ", Play.Screen());
		Assert.Contains("フレンドガチャ", Play.Screen());
	}

	[Fact]
	public void ServerCapsulesWithoutTheirTermsAreListedByTheDefaultTerms()
	{
		NewGame();
		// the server has sent its capsule table, but not the capsules' terms
		SavePath.Serialize("capsules.txt", ((TextAsset)Resources.Load("default_capsules")).text, ServerData.SERVER_TERMS_PATH);
		Play.Do("tap #cupsule-menu", "wait 1");
		Assert.Contains("レアガチャ", Play.Screen());
	}

	[Fact]
	public void AFullBoxIsExpandedForACrystalBeforeTheDraw()
	{
		NewGame();
		while (Data.statuses.Count < Data.player.max_monster_box_num) Data.statuses.Add(new Status(1));
		Play.Do("tap #cupsule-menu", "wait 1");
		Play.TapText("フレンドガチャ");
		Assert.Contains("モンスターボックスがいっぱいです", Play.Screen());

		Play.Do("tap #submit");
		Assert.Equal(35, Data.player.max_monster_box_num);
		Assert.Equal(1, Data.crystal_num);
		Assert.True(Play.Until(() => Showing<LayoutCupsuleResult>()));
		// The box was filled to its old limit, 30 going by the counts, and the draw adds one: 31;
		// the limit grew to 35.
		Assert.Equal(31, Data.statuses.Count);
	}

	[Fact]
	public void P12_TheShopListsTheStoreItemsAndAnUnpaidPurchaseGivesNothing()
	{
		NewGame(false);
		Play.Do("tap #shop-menu", "tap #shop-list", "wait 1");
		var screen = Play.Screen();
		foreach (var item in new[] { "クリスタル 1個", "クリスタル 6個", "クリスタル 12個", "クリスタル 30個", "クリスタル 60個" }) {
			Assert.Contains("\"" + item + "\"", screen);
		}
		Assert.Contains("¥600", screen);

		Play.TapText("クリスタル 6個");
		// With no paid purchase the crystals stay at 2 and the shop list stays up.
		Assert.Equal(2, Data.crystal_num);
		Assert.True(Showing<LayoutShopList>());
	}

	[Fact]
	public void P13_ExchangeACrystalForCoins()
	{
		NewGame(false);
		Play.Do("tap #shop-menu", "tap #shop-coin-list", "wait 1");
		Play.TapText("コイン1,000枚");
		Assert.Contains("クリスタル1個を、コイン1,000枚と交換しますか？", Play.Screen());

		Play.Do("tap #submit");
		Assert.Equal(1, Data.crystal_num);
		// 500 + 1000 coins, and 2 - 1 crystals.
		Assert.Equal(1500, Data.coin_num);
		Assert.Contains("#coin_num \"1,500\"", Play.Screen());
	}

	[Fact]
	public void TooFewCrystalsForCoinsLeadsToTheShopAndChangesNothing()
	{
		NewGame(false);
		Play.Do("tap #shop-menu", "tap #shop-coin-list", "wait 1");
		Play.TapText("コイン6,000枚");
		Play.Do("tap #submit", "wait 1");
		Assert.Contains("クリスタルが足りません", Play.Screen());
		// The refused exchange leaves both totals as a new game has them.
		Assert.Equal(2, Data.crystal_num);
		Assert.Equal(500, Data.coin_num);

		Play.Do("tap #submit", "wait 1");
		Assert.True(Showing<LayoutShopList>());
		Assert.Contains("いちおう\\nこれでも", Play.Screen());   // the 6 crystals item covers the 5 needed
		Play.TapText("クリスタル 6個");
		Assert.Equal(2, Data.crystal_num);
		Assert.Equal(500, Data.coin_num);
	}

	[Fact]
	public void APaidPurchaseGrantsTheCrystalsOfItsIdAndResumesTheExchange()
	{
		NewGame(false);
		Play.Do("tap #shop-menu", "tap #shop-coin-list", "wait 1");
		Play.TapText("コイン6,000枚");
		Play.Do("tap #submit", "wait 1", "tap #submit", "wait 1");

		Unibiller.NextPurchaseSucceedsForTest("receipt-econ-1");
		Play.TapText("クリスタル 6個");
		// 2 + 6 bought - 5 exchanged
		Assert.Equal(3, Data.crystal_num);
		// 500 + 6000 coins from the resumed exchange.
		Assert.Equal(6500, Data.coin_num);
		Assert.True(Showing<LayoutShopCoinList>());
	}

	[Fact]
	public void P14_CureStaminaAndExpandTheBoxForACrystalEach()
	{
		NewGame(false);
		// A negative delta brings stamina down to 3.
		Data.player.AddStamina(3 - Data.player.stamina);   // a player back from quests
		Play.Do("tap #shop-menu", "tap #cure-stamina");
		Assert.Contains("スタミナを回復しますか", Play.Screen());
		Play.Do("tap #submit");
		Assert.Equal(Data.player.max_stamina, Data.player.stamina);
		Assert.Equal(1, Data.crystal_num);

		Play.Do("tap #add-monsterbox", "tap #submit");
		Assert.Equal(35, Data.player.max_monster_box_num);
		// Crystals go 2 → 1 for stamina → 0 for the box.
		Assert.Equal(0, Data.crystal_num);
	}

	[Fact]
	public void P15_OfferWallButtonsAreShownAndGrantNothing()
	{
		NewGame(false);
		Play.Do("tap #shop-menu");
		foreach (var id in new[] { "appc-reward", "appdriver-reward", "tapjoy-reward" }) {
			Assert.Contains("button #" + id, Play.Screen());
			Play.Do("tap #" + id);
		}
		// Tapping all three offer walls changes no crystals and stays on the shop menu.
		Assert.Equal(2, Data.crystal_num);
		Assert.True(Showing<LayoutShopMenu>());
	}

	[Fact]
	public void ACapsuleAskingForARarityItsMonstersLackStillDraws()
	{
		Play.Fresh();
		Status.LoadDefaultCapsule();
		// Asks for one monster at rarity 5 from the default capsule table.
		var vals = new ResourceHash { { "num", "1" }, { "rare5", "1" } };
		System.Collections.Generic.List<Status> drawn = null;
		var draw = new System.Threading.Thread(() => drawn = Status.Cupsule("1", vals, 0)) { IsBackground = true };
		draw.Start();
		// The join waits up to 10000 ms; a draw that keeps looking for a missing rarity would time
		// out here.
		Assert.True(draw.Join(10000));
		Assert.Single(drawn);
	}
}
