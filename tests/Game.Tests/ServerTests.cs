using System.Linq;
using UnityEngine;
using Xunit;

public class ServerTests
{
	public ServerTests()
	{
		Play.NewServer();
	}

	[Fact]
	public void ANewGameRegistersAUserOnTheServer()
	{
		Play.Start("title");
		Play.Do("tap #init");
		// uid and ukey are both set only after the server has answered the registration. The
		// quoted uid must then appear in the server's state.
		Assert.True(Play.Until(() => !string.IsNullOrEmpty(Data.uid) && !string.IsNullOrEmpty(Data.ukey)));
		Assert.Contains("\"" + Data.uid + "\"", Play.ServerGet("/_state"));
	}

	[Fact]
	public void TermFilesBringEventsMessagesAndInfos()
	{
		Play.Start("title");
		// The term files load during the title, and their informations hold exactly one entry.
		Assert.True(Play.Until(() => ServerData.GetInformations().Count == 1));
		// The term value comes back as the string "150", and TermText writes it out with its
		// label.
		Assert.Equal("150", new AdventureGroup(1).term_hash["exp"]);
		Assert.Contains("経験値", ServerData.TermText(new AdventureGroup(1).term_hash));
		Assert.Single(new Messages());
	}

	[Fact]
	public void TermFormulasAreCalculatedInTheUsualOrder()
	{
		// a term's calc column, as ServerData checks it
		Assert.True(ServerData.CheckTerm("10-2-3==5 && 8/2/2==2"));
		// Multiplication binds before addition: 2*3+1 is 7, not 6.
		Assert.False(ServerData.CheckTerm("6==2*3+1"));
		// The hour here is 2*3+1 = 7, so time gives 7*60 = 420 minutes.
		Assert.True(ServerData.CheckTerm("time(2010,1,1,2*3+1,0)==420"));
		// Hour 1 and minute -1 give 60 - 1 = 59.
		Assert.True(ServerData.CheckTerm("2*(-3)==-6 && 8/-2==-4 && time(2010,1,1,1,-1)==59"));
		Assert.True(ServerData.CheckTerm("time()==0"));
		// A nested time call can stand as an argument; here it gives the 5 minutes.
		Assert.True(ServerData.CheckTerm("time(2010,1,1,0,time(2010,1,1,0,5))==5"));
		var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
		// German culture writes decimals with a comma, yet "0.5" must still read as a half.
		System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
		try {
			Assert.True(ServerData.CheckTerm("0.5*4==2"));
		} finally {
			System.Threading.Thread.CurrentThread.CurrentCulture = culture;
		}
	}

	[Fact]
	public void QueuedEconomyAndCharacterLogsAreSentToTheServer()
	{
		Play.Start("title");
		Play.Do("tap #init");
		Assert.True(Play.Until(() => Play.InMenus()));
		// the footer asks for the queue to be sent; each log is removed once sent
		Assert.True(Play.Until(() => GLog.Instance.log_state == GLog.Values.State.NoLoad && SavePath.List("glogs").Count == 0));
		// The hits page lists each received log as JSON-like text with its type and fields.
		var hits = Play.ServerGet("/_hits");
		Assert.Contains("\"type\": \"economy\"", hits);
		Assert.Contains("\"reason\": \"init\"", hits);
		Assert.Contains("\"type\": \"character\"", hits);
	}

	[Fact]
	public void AnEventQuestsBackgroundIsDownloadedBeforeTheStage()
	{
		Play.Start("title");
		Play.Do("tap #init");
		Assert.True(Play.Until(() => Play.InMenus() && SavePath.DeSerialize("event_groups.txt", "serverterms") != null));
		// as the party screen's departure does, for the server's event quest
		Data.SetPlayParty(0);
		Data.SetAdventure(new ServerAdventure(new ServerAdventureCategory(new ServerAdventureGroup(-1), 1), 1));
		LayoutLoading.Instance.Show("stage");
		Assert.True(Play.Until(() => Application.loadedLevelName == "stage"));
		Assert.NotNull(ServerData.IndividualFiles.Get("bks/9.png"));
		// its story shows the event's actor, an image of the server's terms
		Assert.True(Play.Until(() => Engine.AllGameObjects.Any(go => go.GetComponent<XmlLayout.DomNode>() && go.GetComponent<XmlLayout.DomNode>().id == "act" && go.renderer), 20));
		// the category's last quest: its story goes on to the fight, whose dust cloud plays
		Assert.True(Play.Until(() => Engine.AllGameObjects.Any(go => go.name == "Bokosuka(Clone)" && go.GetComponent<ParticleSystem>().isPlaying), 20));
	}

	[Fact]
	public void ScreenViewsReachTheAnalyticsCollectUrl()
	{
		Play.Start("title");
		Play.Do("tap #init");
		Assert.True(Play.Until(() => Play.InMenus()));
		Assert.True(Play.Until(() => Play.ServerGet("/_hits").Contains("screenview"), 60));
	}

	[Fact]
	public void ALogIsSavedWhileACallToTheServerIsOnItsWay()
	{
		Play.Start("title");
		// The count is taken first, since the title may already have saved logs.
		int saved = SavePath.List("glogs").Count;
		GLog.Instance.PutServer(new GLog.Values { path = "helper.xml" });
		new GLog.Values { path = "log.xml" }.Send();
		// no frame runs: the call is still on its way while the log's thread saves it
		var watch = System.Diagnostics.Stopwatch.StartNew();
		while (SavePath.List("glogs").Count == saved && watch.ElapsedMilliseconds < 5000) System.Threading.Thread.Sleep(50);
		Assert.Equal(saved + 1, SavePath.List("glogs").Count);
	}

	[Fact]
	public void AnEventQuestWithoutItsDungeonFileTakesNoneOfAnothers()
	{
		Play.Start("title");
		Assert.True(Play.Until(() => SavePath.DeSerialize("dungeons-1_1_1.txt", "serverterms") != null));
		var category = new ServerAdventureCategory(new ServerAdventureGroup(-1), 1);
		// Quest 1 of the event category has its own dungeon file, which holds four dungeons.
		Assert.Equal(4, ServerDungeon.MakeDungeons(new ServerAdventure(category, 1)).Count);
		// Quest 2 has no file of its own and gets an empty list, not quest 1's dungeons.
		Assert.Empty(ServerDungeon.MakeDungeons(new ServerAdventure(category, 2)));
	}
}
