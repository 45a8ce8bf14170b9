/*
 * Builds the puzzle battle scene in world space. The board pool sits low with 2D physics walls,
 * and the puzzle and its prefabs hang under it. The UI camera is pulled back until the play width
 * fills the screen. The scene also holds the stage places, background wall, map, party, particle
 * trails, a dimming overlay and screen panels. Most parts that are spawned later are made through
 * InPrefab, so they exist as assets for components to copy. Touch is split by layer: UI is 5,
 * monster and character cards use Default 0, and blocks and board walls use 8.
 */
using UnityEngine;
using System;

public partial class Scenes
{
	/// <summary>
	/// Blocks and board walls use this layer, and the stage camera's touch mask includes it.
	/// </summary>
	public const int PUZZLE_LAYER = 8;
	// 盤面(WinPanelPool)の位置: 画面の下。盤面の上端(HEIGHT)が y=0 になるところ
	// (ブロックは世界座標の y が HEIGHT より上だと隣り合わない)。その上にキャラクター、
	// 壁の前にモンスター(Monster は世界座標 y=1.5 あたりに降りる)
	const float BOARD_Y = -7f;
	const float CHARACTERS_Y = 0.7f;
	/// <summary>
	/// With BOARD_Y and Puzzle.HEIGHT, this sets the wall's vertical span. The wall sits at z 0.5,
	/// behind objects at z 0.
	/// </summary>
	const float WALL_TOP = 11.6f;
	const float WALL_Z = 0.5f;
	// カメラが見る中心(画面の下端が盤面の下端より少し下)
	const float VIEW_Y = 2.8f;

	// パズルバトルのシーン
	static void Stage()
	{
		// 盤面: パズルの Start が、クエストなしで開いたときの既定を入れる。ほかより先に Start させるので最初に置く
		var pool = new GameObject("WinPanelPool");
		pool.transform.position = new Vector3(0, BOARD_Y, 0);
		// The walls and the Puzzle are children of the pool, so their local coordinates start at
		// the board position y = -7.
		Walls(pool.transform);
		var puzzle = Child("Puzzle", pool.transform).AddComponent<Puzzle>();
		puzzle.vblock = BlockPrefab().transform;
		// The combo number is a word prefab. ComboNum is added to it after WordPrefab returns.
		puzzle.vcombo = WordPrefab("ComboNum", 0.8f, TextAnchor.MiddleCenter).transform;
		puzzle.vcombo.gameObject.AddComponent<ComboNum>();
		puzzle.vremoveeffect = InPrefab(() => {
			var remove = new GameObject("RemoveEffect");
			Child("Particle", remove.transform).AddComponent<ParticleSystem>();
			return remove.AddComponent<EmitParticle>();
		}).transform;
		// WinPanelPool goes onto the pool after the Puzzle child and walls already exist.
		pool.AddComponent<WinPanelPool>();
		// 盤面の枠(LayoutStagePuzzle はこの下端から壁の下端までに広がる)
		var frame = pool.AddComponent<BoxCollider>();
		frame.isTrigger = true;
		// The frame runs from the pool's origin up to Puzzle.HEIGHT: centred at HEIGHT/2,
		// PLACE_WIDTH wide and 0.1 deep, as a trigger.
		frame.center = new Vector3(0, Puzzle.HEIGHT / 2, 0);
		frame.size = new Vector3(Places.PLACE_WIDTH, Puzzle.HEIGHT, 0.1f);
		var stage_puzzle = Child("LayoutStagePuzzle", pool.transform);
		// LayoutStagePuzzle is anchored at the frame's top-left corner, 0.5 toward the camera.
		stage_puzzle.transform.localPosition = new Vector3(-Places.PLACE_WIDTH / 2, Puzzle.HEIGHT, -0.5f);
		stage_puzzle.AddComponent<LayoutStagePuzzle>().path = "resources:/UIs/stage-puzzle.xml";


		// The touch mask becomes 32 | 1 | 256 = 289, covering the UI, Default and puzzle layers.
		var cmr = UICamera();
		// タップするもの: レイアウト(UI)、モンスターとキャラクターのカード(Default)
		cmr.GetComponent<TouchDirector>().layer_mask = (1 << UI_LAYER) | (1 << 0) | (1 << PUZZLE_LAYER);
		// ステージのカメラ: 幅 PLACE_WIDTH が画面の幅になるように下がる
		var born = cmr.gameObject.AddComponent<PlaceCameraBorn>();
		// The camera helper looks straight ahead (zero rotation), centred vertically on y =
		// VIEW_Y, with a width radius of PLACE_WIDTH.
		born.euler = Vector3.zero;
		born.vertical = CameraBorn.Vertical.CENTER;
		born.radius = Places.PLACE_WIDTH;
		born.position = new Vector3(0, VIEW_Y, 0);
		// The camera starts 0.7 below the view height and PlaceDistance back along -z. This reads
		// Screen, which the host has already set to 640×1136.
		cmr.transform.position = new Vector3(0, VIEW_Y - 0.7f, -PlaceDistance(cmr));

		var choice = Common(cmr);

		// ステージの進行
		var places = Child("Places", cmr.transform);
		// Places is a child of the camera, PlaceDistance in front of it, so it follows the camera
		// and sits where PLACE_WIDTH spans the screen width.
		places.transform.localPosition = new Vector3(0, 0, PlaceDistance(cmr));
		var pcol = places.AddComponent<BoxCollider>();
		pcol.isTrigger = true;
		// The collider is 6 tall and centred at y 3, so its bottom edge is at the Places origin.
		pcol.size = new Vector3(Places.PLACE_WIDTH, 6, 0.1f);
		pcol.center = new Vector3(0, 3, 0);
		var ppa = places.AddComponent<PanelAssistant>();
		ppa.fit = PanelAssistant.Fit.WIDTH;
		ppa.vertical = PanelAssistant.Vertical.UP;
		// 見えない地面の板(タッチの優先度はモンスターより下)
		places.AddComponent<MeshRenderer>().enabled = false;
		// TouchSide on the ground makes touches here hit Places, behind the monsters in touch
		// priority.
		places.AddComponent<TouchSide>();
		var pl = places.AddComponent<Places>();
		pl.vmonster = MonsterPrefab().transform;
		pl.vpartspanel = PanelPrefab("Parts", "parts", typeof(Parts)).transform;
		// The story-end panel prefab is built here. Its component is fetched as LayoutStory, cast
		// to LayoutStoryEnd and given its own Bokosuka effect.
		pl.vstoryendpanel = PanelPrefab("StoryEnd", "story-end", typeof(LayoutStoryEnd)).transform;
		((LayoutStoryEnd)pl.vstoryendpanel.GetComponent<LayoutStory>()).vbokosuka = StageEffect("Bokosuka").transform;

		// 背景の壁。モンスターはこの前に立つ
		var wall = Quad("GWall", "Places/back1");
		// The wall is centred midway between the board top (BOARD_Y + HEIGHT) and WALL_TOP. It is
		// scaled to that span in height and 0.5 wider than the play width.
		wall.transform.position = new Vector3(0, (BOARD_Y + Puzzle.HEIGHT + WALL_TOP) / 2, WALL_Z);
		wall.transform.localScale = new Vector3(Places.PLACE_WIDTH + 0.5f, WALL_TOP - BOARD_Y - Puzzle.HEIGHT, 1);
		var gwall = wall.AddComponent<GWall>();
		gwall.vbosspanel = PanelPrefab("BossPanel", "boss", typeof(BossPanel)).transform;

		// マップ(ダンジョンの道のり)
		var map = Child("MapTiles", cmr.transform);
		// The map sits 10 in front of the camera and stays with it.
		map.transform.localPosition = new Vector3(0, 0, 10);
		map.AddComponent<AdPanelAssistant>();
		Child("Born", map.transform);
		var chara = Quad("Chara", "UIs/imgs/white");
		chara.transform.parent = map.transform;
		// The map character quad is sized to one tile.
		chara.transform.localScale = Vector3.one * MapTiles.TILE_SIZE;
		chara.AddComponent<MapChara>();
		map.AddComponent<MapTiles>().vtile = MapTilePrefab().transform;

		// パーティ
		var characters = new GameObject("Characters");
		characters.transform.position = new Vector3(0, CHARACTERS_Y, 0);
		var chs = characters.AddComponent<Characters>();
		chs.vcharacter = CharacterPrefab().transform;
		chs.vattacker = InPrefab(() => {
			var attacker = Quad("Attacker", "UIs/imgs/white");
			attacker.AddComponent<CharacterAttacker>();
			attacker.transform.localScale = Vector3.one * 0.4f;
			return attacker;
		}).transform;
		chs.vdrag = InPrefab(() => new GameObject("Drag")).transform;
		// These two material names match the names that CharacterPrefab gives its front quads;
		// CharacterFront is set at the front quad.
		chs.panel_materials = new Material[] { PanelMaterial("CharacterFront"), PanelMaterial("CharacterBackFront") };
		// 並べ替えのドラッグ
		var drag = Child("DragCollider", characters.transform);
		drag.transform.localPosition = new Vector3(0, 0.7f, -0.1f);
		// The width simplifies to PLACE_WIDTH × 0.7 + 0.5 for any CHARACTER_NUM, since k × (a/k +
		// b/k) = a + b.
		drag.AddComponent<BoxCollider>().size = new Vector3((Places.PLACE_WIDTH * 0.7f / Party.CHARACTER_NUM + 0.5f / Party.CHARACTER_NUM) * Party.CHARACTER_NUM, 1, 0.1f);
		drag.GetComponent<BoxCollider>().isTrigger = true;
		drag.AddComponent<DragCollider>();
		// パーティのHPとスキル一覧
		var cs = Child("CharactersStatus", characters.transform).AddComponent<CharactersStatus>();
		cs.path = "resources:/UIs/characters-status.xml";
		var sp = Child("SkillPanel", characters.transform).AddComponent<SkillPanel>();
		sp.path = "resources:/UIs/skill-panel.xml";

		// 軌跡のパーティクル
		new GameObject("Tails").AddComponent<ParticleSystem>().gameObject.AddComponent<Tails>();
		new GameObject("Chains").AddComponent<ParticleSystem>().gameObject.AddComponent<Chains>();
		var timer_tails = new GameObject("TimerTails");
		Child("Particle", timer_tails.transform).AddComponent<ParticleSystem>();
		timer_tails.AddComponent<TimerTails>();

		// 止まっている間の暗幕
		var black = Quad("BlackAlpha", "UIs/imgs/white");
		black.layer = UI_LAYER;
		// A black quad at 50% alpha.
		black.renderer.material.color = new Color(0, 0, 0, 0.5f);
		black.transform.parent = cmr.transform;
		// The quad sits 14 in front of the camera, farther than the map at 10. At that distance a
		// 60° view is about 16.2 tall and 9.1 wide at 640/1136, so the 20×20 scale covers it.
		black.transform.localPosition = new Vector3(0, 0, 14);
		black.transform.localScale = new Vector3(20, 20, 1);
		// BlackAlpha's Awake sets it as Instance, because this object is created outside any
		// prefab scope.
		black.AddComponent<BlackAlpha>();

		// 画面のパネル
		Panel(choice, "header-stage", typeof(LayoutHeaderStage));
		// The story panel gets its own Bokosuka effect, separate from the one on the story-end
		// prefab.
		var story = (LayoutStory)Panel(choice, "story", typeof(LayoutStory));
		story.vbokosuka = StageEffect("Bokosuka").transform;

		// Registered last; this does nothing if TimerPanel is already loadable.
		StagePrefabs();
	}

	// カメラから、幅 PLACE_WIDTH が画面の幅になる距離
	static float PlaceDistance(Camera cmr)
	{
		// Screen width over height; 640×1136 gives about 0.563.
		float aspect = (float)Screen.width / Screen.height;
		// Finds the distance d at which the visible half-width, d × tan(fov/2) × aspect, equals
		// PLACE_WIDTH/2. For a 60° view and aspect 0.563, the divisor is 0.577 × 0.563 ≈ 0.325, so
		// d ≈ 1.54 × PLACE_WIDTH.
		return Places.PLACE_WIDTH / 2 / (Mathf.Tan(cmr.fieldOfView / 2 * Mathf.Deg2Rad) * aspect);
	}

	// 盤面の床と左右の壁
	static void Walls(Transform pool)
	{
		// All three 2D colliders sit on one Walls object on the puzzle layer.
		var walls = Child("Walls", pool);
		walls.layer = PUZZLE_LAYER;
		var w = Places.PLACE_WIDTH;
		var floor = walls.AddComponent<BoxCollider2D>();
		floor.center = new Vector2(0, -0.5f);
		// The floor is 1 thick with its top at the pool's origin, and 2 wider than the play width
		// so it reaches under the side walls.
		floor.size = new Vector2(w + 2, 1);
		var left = walls.AddComponent<BoxCollider2D>();
		left.center = new Vector2(-w / 2 - 0.5f, 12);
		// The side walls are 1 thick and run from y -1 to 25, just outside ±w/2.
		left.size = new Vector2(1, 26);
		var right = walls.AddComponent<BoxCollider2D>();
		right.center = new Vector2(w / 2 + 0.5f, 12);
		right.size = new Vector2(1, 26);
	}

	#region ステージのプレハブ
	// アセットとして作る(Awake/Update は走らない)
	static T InPrefab<T>(Func<T> make)
	{
		// The prefab scope closes once make returns, after the value has been produced.
		using(Engine.Prefabs()) {
			return make();
		}
	}

	static GameObject StageEffect(string name)
	{
		// A particle system plus a mesh renderer, kept as an asset.
		return InPrefab(() => {
			var go = new GameObject(name);
			go.AddComponent<ParticleSystem>();
			go.AddComponent<MeshRenderer>();
			return go;
		});
	}

	static Material PanelMaterial(string name)
	{
		var m = new Material(Shader.Find("Unlit/Transparent"));
		m.name = name;
		return m;
	}

	static GameObject WordPrefab(string name, float height, TextAnchor anchor)
	{
		return InPrefab(() => WordObject(name, height, anchor));
	}

	/// <summary>
	/// Not wrapped by itself; callers create it inside InPrefab or an Engine.Prefabs() scope. The
	/// text starts empty and white, using the built-in Arial font.
	/// </summary>
	static GameObject WordObject(string name, float height, TextAnchor anchor)
	{
		var go = new GameObject(name);
		go.AddComponent<MeshFilter>();
		go.AddComponent<MeshRenderer>();
		var word = go.AddComponent<Word>();
		word.font = (Font)Resources.GetBuiltinResource(typeof(Font), "Arial.ttf");
		word.height = height;
		word.anchor = anchor;
		word.color = Color.white;
		word.text = "";
		return go;
	}

	// XMLのパネル(カメラの前に出すもの)
	static GameObject PanelPrefab(string name, string href, Type type)
	{
		return InPrefab(() => {
			var go = NewPanel(name);
			var panel = (LayoutPanel)go.AddComponent(type);
			panel.path = "resources:/UIs/" + href + ".xml";
			// The layout is 512 XML units wide, while the panel collider from NewPanel is
			// PANEL_WIDTH 5.12 wide.
			panel.width_in_xml = 512f;
			return go;
		});
	}

	// ブロック: 2Dの物理で落ちて積もる円
	static GameObject BlockPrefab()
	{
		return InPrefab(() => {
			var circle = new GameObject("BlockCircle");
			circle.layer = PUZZLE_LAYER;
			circle.AddComponent<MeshFilter>();
			var mr = circle.AddComponent<MeshRenderer>();
			mr.sharedMaterial = new Material(Shader.Find("Unlit/Transparent"));
			// The texture is shared by all blocks through the shared material.
			mr.sharedMaterial.mainTexture = (Texture2D)Resources.Load("UIs/imgs/Props", typeof(Texture2D));
			var bc = circle.AddComponent<BlockCircle>();
			bc.vnum = WordObject("BlockNum", 0.5f, TextAnchor.MiddleCenter).transform;
			bc.vnum.gameObject.AddComponent<BlockNum>();
			var coin = Quad("BlockCoin", "UIs/imgs/Props");
			coin.AddComponent<BlockCoin>();
			bc.vcoin = coin.transform;

			var block = new GameObject("Block");
			block.layer = PUZZLE_LAYER;
			var rb = block.AddComponent<Rigidbody2D>();
			rb.mass = 1;
			// One enabled circle collider with diameter SIZE_BIAS, plus a second circle that
			// starts disabled.
			block.AddComponent<CircleCollider2D>().radius = BlockCircle.SIZE_BIAS / 2;
			block.AddComponent<CircleCollider2D>().enabled = false;
			// The visual circle is a separate, unparented object that PuzzleBlock references; it
			// is not a child of the physics body.
			block.AddComponent<PuzzleBlock>().vcircle = circle;
			return block;
		});
	}

	// パーティの1人分: カード、SPバー
	static GameObject CharacterPrefab()
	{
		return InPrefab(() => {
			var root = new GameObject("Character");
			root.AddComponent<StatusOwner>();
			var cc = root.AddComponent<CharacterChucker>();
			cc.vattacknum = WordObject("AttackNum", 0.5f, TextAnchor.MiddleCenter).transform;
			cc.vattacknum.gameObject.AddComponent<CharacterAttackNum>();
			var effect = new GameObject("ItemEffect");
			var etext = new GameObject("ItemEffectText");
			etext.transform.parent = effect.transform;
			WordObject("Text", 0.4f, TextAnchor.MiddleCenter).transform.parent = etext.transform;
			effect.AddComponent<ItemEffect>();
			cc.vitemeffect = effect.transform;

			var panel = Quad("CharacterPanel", "UIs/imgs/parts");
			panel.transform.parent = root.transform;
			panel.AddComponent<MeshHelper>();
			var cp = panel.AddComponent<CharacterPanel>();
			cp.vactiveskillpanel = PanelPrefab("ActiveSkillPanel", "active-skill", typeof(ActiveSkillPanel)).transform;
			// カットインは幅 3 で画面いっぱい(ActiveSkillPanel.Start が 3x3 に決め打ちする)
			cp.vactiveskillpanel.GetComponent<BoxCollider>().size = new Vector3(3, 3 * 1136f / 640f, 0);
			var back = new GameObject("Back");
			back.AddComponent<ParticleSystem>();
			back.AddComponent<MeshRenderer>();
			back.transform.parent = cp.vactiveskillpanel;
			cp.vactiveskillpanel.GetComponent<ActiveSkillPanel>().vback = back.transform;
			var ch = Quad("Character", "UIs/imgs/white");
			ch.transform.parent = panel.transform;
			// Depth order within the panel: panel at 0, character at -0.01, front at -0.02, so the
			// front frame draws over the character.
			ch.transform.localPosition = new Vector3(0, 0, -0.01f);
			ch.AddComponent<Character>();
			var front = Quad("CharacterFront", "UIs/imgs/parts");
			// This is the same name as panel_materials[0] in Stage.
			front.renderer.sharedMaterial.name = "CharacterFront";
			front.transform.parent = panel.transform;
			front.transform.localPosition = new Vector3(0, 0, -0.02f);
			front.AddComponent<MeshHelper>();

			var spbar = new GameObject("CharacterSpBar");
			spbar.transform.parent = root.transform;
			// The SP bar is offset 0.45 left of the card and 0.1 toward the camera.
			spbar.transform.localPosition = new Vector3(-0.45f, 0, -0.1f);
			spbar.AddComponent<CharacterSpBar>().path = "resources:/UIs/character-sp-bar.xml";
			var lights = new GameObject("groundLightsUp");
			lights.AddComponent<ParticleSystem>();
			lights.transform.parent = spbar.transform;
			return root;
		});
	}

	// モンスター: 絵、HPバー、攻撃までの数、ダメージの数字
	static GameObject MonsterPrefab()
	{
		return InPrefab(() => {
			var root = new GameObject("Monster");
			root.AddComponent<StatusOwner>();
			var m = root.AddComponent<Monster>();
			var bar = new GameObject("MonsterHpBar");
			bar.AddComponent<MonsterHpBar>().path = "resources:/UIs/monster-hp-bar.xml";
			m.vstatusbar = bar.transform;
			var coin = WordObject("MonsterCoinNum", 0.5f, TextAnchor.MiddleCenter);
			coin.AddComponent<MonsterCoinNum>();
			m.vcoinnum = coin.transform;
			m.veffect = new GameObject("HitEffect").transform;
			m.veffect.gameObject.AddComponent<ParticleSystem>();
			var dmg = new GameObject("Damage");
			WordObject("Number", 0.6f, TextAnchor.MiddleCenter).transform.parent = dmg.transform;
			var sub = new GameObject("DamageSub");
			WordObject("Number", 0.5f, TextAnchor.MiddleCenter).transform.parent = sub.transform;
			WordObject("Note", 0.3f, TextAnchor.MiddleCenter).transform.parent = sub.transform;
			var week = Quad("WeekPanel", "UIs/imgs/parts");
			week.transform.localScale = Vector3.one * 0.5f;
			week.AddComponent<WeekPanel>();
			sub.AddComponent<DamageSub>().vweek = week.transform;
			dmg.AddComponent<Damage>().vsub = sub.transform;
			m.vdamagetext = dmg.transform;

			var shadow = Quad("MonsterShadow", "UIs/imgs/white");
			shadow.transform.parent = root.transform;
			var mc = Quad("MonsterCharacter", "UIs/imgs/white");
			mc.transform.parent = root.transform;
			mc.AddComponent<MeshHelper>();
			// The sprite is touchable through a trigger collider and TouchSide on the default
			// layer 0, which the stage touch mask includes.
			mc.AddComponent<BoxCollider>().isTrigger = true;
			mc.AddComponent<TouchSide>();
			var scope = Quad("MonsterScope", "UIs/imgs/white");
			scope.AddComponent<MonsterScope>();
			mc.AddComponent<MonsterCharacter>().vscope = scope.transform;
			return root;
		});
	}

	// マップの1マス
	static GameObject MapTilePrefab()
	{
		return InPrefab(() => {
			var tile = Quad("MapTile", "UIs/imgs/white");
			tile.AddComponent<MapTile>();
			var icon = Quad("MapTileIcon", "UIs/imgs/white");
			icon.transform.parent = tile.transform;
			icon.AddComponent<MapTileIcon>();
			return tile;
		});
	}

	// パスで読み込むエフェクトなど
	static void StagePrefabs()
	{
		// TimerPanel is registered last in this block, so if it loads, every path below is already
		// registered.
		if(Resources.Load("ActiveSkills/Miscs/TimerPanel")) {
			return;
		}
		using(Engine.Prefabs()) {
			foreach(var path in new string[] {
				"AttackEffects/fireExplosionBase", "AttackEffects/iceExplosionBase", "AttackEffects/groundImpact",
				"AttackEffects/holyExplosionBase", "AttackEffects/deathExplosionBase", "AttackEffects/HappyNewYear",
				"AttackEffects/weaponBreak", "AttackEffects/shieldBreak", "AttackEffects/Ritual/pentagramRitual",
				"AttackEffects/Ritual/manaRitual", "AttackEffects/visionBuff", "AttackEffects/ObsoleteEffects/HOTOnCharacterBase",
				"AttackEffects/ObsoleteEffects/HealOnCharacterBase", "AttackEffects/webCocoonBase", "CartoonEffects/CFXM_LightWall",
				"Magics/Fire0", "Magics/Water0", "Magics/Nature0", "Magics/Bright0", "Magics/Dark0",
			}) {
				// The object is named after the last path segment, so
				// AttackEffects/Ritual/manaRitual becomes manaRitual.
				var go = new GameObject(path.Substring(path.LastIndexOf('/') + 1));
				go.AddComponent<ParticleSystem>();
				Engine.RegisterPrefab(path, go);
			}
			var timer = new GameObject("TimerPanel");
			WordObject("Counter", 0.4f, TextAnchor.MiddleCenter).transform.parent = timer.transform;
			// The timer prefab carries a Counter word as its child.
			timer.AddComponent<TimerPanel>();
			Engine.RegisterPrefab("ActiveSkills/Miscs/TimerPanel", timer);
			var telop = WordObject("AskillTelop", 0.5f, TextAnchor.MiddleCenter);
			Engine.RegisterPrefab("ActiveSkills/AskillTelop", telop);
		}
	}
	#endregion ステージのプレハブ
}
