/*
 * Runs the title scene, each test against a new server. Start routes by tutorial progress, the
 * agreement is kept and asked again when the terms text changes, and init resets the save.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class TitleTests
{
	public TitleTests()
	{
		Play.NewServer();
	}

	[Fact]
	public void StartTakesANewPlayerToTheTutorialStageAndAReturningOneToThePeriphery()
	{
		Play.Start("title");
		Play.Do("tap #start", "tap #agree");
		Assert.True(Play.Until(() => Application.loadedLevelName == "stage"));
		Assert.Equal("1_1_1", Data.adventure.adventure_key);

		// Clearing quest 1_1_1 counts as finishing the tutorial, so the next start opens the menus
		// and not the stage.
		new Adventure(new AdventureCategory(new AdventureGroup(1), 1), 1).SetClear(1);
		Host.Start("title", Engine.DataPath);
		Play.Do("tap #start");
		Assert.True(Play.Until(() => Play.InMenus()));
	}

	[Fact]
	public void AgreeingIsStoredAndAChangedTextAsksAgain()
	{
		Play.Start("title");
		Play.Do("tap #start");
		Assert.Contains("利用規約", Play.Screen());

		Play.Do("tap #agree");
		Assert.True(LayoutAgreement.CheckAgreeHash());

		// the server sends a new text: the title asks again
		SavePath.Serialize("agreement.txt", "新しい利用規約", "serverterms");
		Host.Start("title", Engine.DataPath);
		Play.Do("tap #start");
		Assert.Contains("新しい利用規約", Play.Screen());
	}

	[Fact]
	public void InitOnTheTitleStartsANewGame()
	{
		Play.Start("title");
		Data.coin_num = 7;
		Play.Do("tap #init");

		// Init replaces any coin count with the starting 500 and fills five party slots.
		Assert.Equal(500, Data.coin_num);
		Assert.Equal(5, Data.partys[0].Count(s => s != null));
		Assert.True(Play.Until(() => Play.InMenus()));
	}
}
