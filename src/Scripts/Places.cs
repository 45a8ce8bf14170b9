/*
 * Runs one dungeon stage: Start begins the adventure, saves and builds the party, and MakeMonsters
 * spawns each room's monsters and lays them out in a row. FixedUpdate drives the DungeonState
 * machine. It goes from Start to Play once every monster reports made, to MonsterAttack through
 * StartAttack, and back to Play when EndAttack's coroutine has drained the queued monster attacks.
 * It goes to Finish when a room that had monsters is empty, then moves the map to the next dungeon
 * that has monsters. GameOver and Goal each place a panel in front of the camera and set the
 * finish flags that CheckStop reads. Both paths can end in goal_next, which hides the scene and
 * leaves for the result or loading screen.
 */
using UnityEngine;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Security.Cryptography;

public class Places : MonoBehaviour
{
	/// <summary>
	/// World width of the monster row; also the full game timer value and the forward distance of
	/// panels placed in front of the camera.
	/// </summary>
	public const float PLACE_WIDTH = 10;
	
	public int chucker_num = Party.CHARACTER_NUM;
	
	public Transform vmonster; 
	public Transform vpartspanel;
	public Transform vstoryendpanel;

	/// <summary>
	/// Monsters of the current room: MakeMonster adds them, RemoveMonster drops them, and coin,
	/// target and finish checks read this list.
	/// </summary>
	public List<StatusOwner> monsters = new List<StatusOwner>();
	/// <summary>
	/// Each status appears at most once (see AddBeatMonster); cleared when the adventure is ended
	/// from an alert.
	/// </summary>
	public List<Status> beat_monsters = new List<Status>();
	/// <summary>
	/// FIFO queue of monsters waiting to attack; FixedUpdate only ever drives the head entry.
	/// </summary>
	private List<Monster> attack_monsters = new List<Monster>();
	
	/// <summary>
	/// Handlers that may rewrite damage; MonsterHookDamage chains them.
	/// </summary>
	public event HookDamage monster_hook_damage;
	public delegate int HookDamage (Status status, int damage, Status.Property prop);

	//ダンジョン状態
	public enum DungeonState{
		Init, Start, Play, MonsterAttack, CharacterAttack, Finish, NextWait, Bonus
	};
	public DungeonState dungeon_state{get;private set;}
	public bool finish{
		get{
			return _finish_flag;
		}
	}
	public bool clear{get{return _clear_flag;}}
	public bool over{get{return _over_flag;}}
	public float max_game_timer{get;set;}
	public float game_timer{get;set;}
	public void ResetGameTimer(){
		max_game_timer = PLACE_WIDTH;
		game_timer = max_game_timer;
	}
	/// <summary>
	/// Slot width per party member, e.g. 7 / 4 = 1.75 units with four characters.
	/// </summary>
	public float chucker_width{
		get{
			return 7f / Party.CHARACTER_NUM;
		}
	}
	public float chucker_margin{
		get{
			return 0.5f / Party.CHARACTER_NUM;
		}
	}
	public StatusOwner target_monster{get;private set;}
	
	/// <summary>
	/// Set in Awake, so Instance returns the most recently awoken Places.
	/// </summary>
	static Places me = null;
	public static Places Instance{
		get{
			return me;
		}
	}

	void Awake(){
		me = this;
	}

	/// <summary>
	/// Progress is saved right after both adventures start. The state stays Init while the party is
	/// built and then parks in NextWait until MakeMonsters sets Start.
	/// </summary>
	void Start () {
		Data.player.StartAdventure();
		Data.party.StartAdventure();
		Data.Save();
		
		dungeon_state = DungeonState.Init;
		Make ();
		dungeon_state = DungeonState.NextWait;
		TouchSide s = GetComponent<TouchSide>();
 		s.OnTouch (OnPlacesTouch);
		ResetGameTimer();
	}

	/// <summary>
	/// Tapping the empty area clears the current target; returning true reports the touch as
	/// handled.
	/// </summary>
	bool OnPlacesTouch(TouchSide.Event evt){
		SetTargetMonster(null);
		return true;
	}
	
	/// <summary>
	/// Casts straight down with a length of pos.y and checks hits nearest first. Returns the first
	/// non-trigger hit that has a rigidbody, or pos unchanged when none qualifies.
	/// </summary>
	public Vector3 MostBottomPoint(Vector3 pos){
		Ray ray = new Ray( pos, -Vector3.up );
		Vector3 point = pos;
		RaycastHit[] hits = Physics.RaycastAll( ray, pos.y );
		System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
		foreach(RaycastHit hit in hits){
			if(!hit.collider.isTrigger && hit.collider.attachedRigidbody){
				point = hit.point;
				break;
			}
		}
		return point;
	}


	/// <summary>
	/// Calls each handler in subscription order and feeds one handler's result into the next. With
	/// no handlers the damage comes back unchanged; e.g. halve then subtract 2 turns 10 into 5,
	/// then 3.
	/// </summary>
	public int MonsterHookDamage (Status status, int damage, Status.Property prop)
	{
		if (monster_hook_damage != null) {
			foreach (HookDamage m in monster_hook_damage.GetInvocationList()) {
				damage = m (status, damage, prop);
			}	
		}
		return damage;
	}

	/// <summary>
	/// Gives every monster one coin; called once per attack round through AttackStep.
	/// </summary>
	void AddMonsterCoin(){
		if (ExistsMonsters ()) {
			foreach(StatusOwner so in monsters){
				Monster m = so.GetComponent<Monster>();
				m.AddCoin(1);
			}
		}
	}
	/// <summary>
	/// Returns the smallest enemy_coin - coin gap, i.e. coins until the closest monster is full, or
	/// 0 with no monsters; gaps 3 and 1 give 1.
	/// </summary>
	public int RestMonsterCoin(){
		if (ExistsMonsters ()) {
			int near_full_coin = int.MaxValue;
			foreach(StatusOwner so in monsters){
				if( (int) (so.status.enemy_coin - so.status.coin) < near_full_coin ){
					near_full_coin = (int) (so.status.enemy_coin - so.status.coin);
				}
			}
			return near_full_coin;
		}
		return 0;
	}

	//---------------------------------------
	// MONSTER
	//---------------------------------------
	public void MakeMonsters(Status[] statuses){
		target_monster = null;
		// Monsters fill slots outward from the middle index start = (n-1)/2. Each takes its bounds
		// width plus a 0.3 gap, and the row is centred on x = 0.
		int start = (statuses.Length - 1)/2;
		int cnt = 0;
		float y = 0.3f;
		bool boss_flag = false;
		Dungeon dungeon = Data.CurrentDungeon();
		boss_flag = dungeon.is_boss;
		float all_width = 0;
		Transform[] made_monsters = new Transform[statuses.Length];
		Bounds[] bbs = new Bounds[statuses.Length];
		for(int i=0;i<statuses.Length;i++){
			Transform made =  MakeMonster(statuses[i], boss_flag);
			// Only the first status can become the boss, and only in a boss dungeon.
			boss_flag = false;
			Monster make_mon = made.GetComponent<Monster>();
			Bounds bb = make_mon.getLocalBounds();
			made_monsters[start + cnt] = made;
			bbs[start + cnt] = bb;
			all_width += bb.size.x + y;
			// cnt runs 0, 1, -1, 2, -2…; for 4 statuses start = 1, giving slots 1, 2, 0, 3, and
			// for 5 it gives 2, 3, 1, 4, 0.
			if(cnt <= 0){
				cnt = -cnt + 1;
			}else{
				cnt = -cnt;
			}
		}
		// Steps half a slot before and after each monster to reach its centre. Widths 1 and 2 give
		// all_width 3.6, so the centres land at -1.15 and 0.65.
		float x = -all_width/2;
		for(int i=0;i<statuses.Length;i++){
			Transform made = made_monsters[i];
			Bounds bb = bbs[i];
			x += (bb.size.x + y) / 2;
			// Adds the offset to whatever local position the prefab and Monster.Make left.
			made.localPosition += Vector3.right * x;
			x += (bb.size.x + y) / 2;
		}
		// Squeezes x positions when the row exceeds 9.7 units; an all_width of 12 scales every x
		// by about 0.81.
		if(PLACE_WIDTH - y < all_width){
			float correction = (PLACE_WIDTH - y) / all_width;
			for(int i=0;i<statuses.Length;i++){
				Transform m = made_monsters[i];
				Vector3 pos = m.localPosition;
				pos.x *= correction;
				m.localPosition = pos;
			}
		}
		// FixedUpdate keeps this state until every monster reports maked.
		dungeon_state = DungeonState.Start;
	}
	
	/// <summary>
	/// Spawns the monster prefab under this object and registers its StatusOwner in monsters.
	/// </summary>
	public Transform MakeMonster(Status status, bool boss_flag){
 		Transform t = (Transform)Instantiate(vmonster);
 		t.parent = transform;
 		Monster m = t.GetComponent<Monster>();
 		m.Make(status, boss_flag);
 		monsters.Add(m.GetComponent<StatusOwner>());
 		return t;
	}

	/// <summary>
	/// Only a monster still in the list grants scaled exp, clears the target and is recorded in
	/// bookstatuses, so repeated calls reward it once.
	/// </summary>
	public void RemoveMonster(StatusOwner monster){
		if(monsters.Contains(monster)){
			float exp = Data.CalcTermAdventure("exp", monster.status.enemy_exp);
			Data.player.vexp += exp;
			Data.party.AddExp(exp);
			if(target_monster == monster){
				target_monster = null;
			}
			Data.bookstatuses.Add(monster.status, false);
		}
		monsters.Remove(monster);
	}

	public void AddBeatMonster(Status status){
		if(!beat_monsters.Contains(status)){
			beat_monsters.Add(status);
		}
	}
	public bool ExistsMonsters(){
		if(monsters.Count == 0){
			return false;
		}
		return true;
	}
	/// <summary>
	/// True only if some monster is not dead; false for an empty list.
	/// </summary>
	public bool AliveMonsters(){
		if(monsters.Count == 0){
			return false;
		}
		bool alive = false;
		foreach(StatusOwner mon in monsters){
			if(!mon.status.die){
				alive = true;
			}
		}
		return alive;
	}
	//重複ターゲット不可能
	public void SetTargetMonster(StatusOwner owner){
		if(target_monster == owner){
			target_monster = null;
		}else{
			target_monster = owner;
		}
	}
	public void AddMonsterAttack (Monster monster)
	{
		attack_monsters.Add(monster);
	}

	/// <summary>
	/// Game logic should hold whenever time is frozen, the stage is over, the map or wall is
	/// moving, the tutorial pauses or the state is not Play.
	/// </summary>
	public bool CheckStop(){
		if(Time.timeScale == 0){
			return true;
		}
		if(finish){
			return true;
		}
		if(MapTiles.Instance.animating){
			return true;
		}
		if(dungeon_state != DungeonState.Play){
			return true;
		}
		if(Tutorial.Instance.is_tutorial_pause){
			return true;
		}
		if(GWall.walking){
			return true;
		}
		return false;
	}
	//---------------------------------------
	// ATTACK
	//---------------------------------------
	public void AttackStep(){
		AddMonsterCoin();
	}

	//---------------------------------------
	// CHARACTER
	//---------------------------------------
	void Make(){
		Data.party.Init();
		Characters.Instance.Make(Data.party);
	}

	float dungeon_finish_timer;
	/// <summary>
	/// Drops the queue head once it is destroyed or its attacking value is 0 and starts the next
	/// one. While the head's attacking is 1, RunAttack is called on it every step; other values
	/// wait.
	/// </summary>
	void FixedUpdate(){
		bool run_attack_next = false;
		if(0 < attack_monsters.Count){
			Monster monster = attack_monsters[0];
			if(!monster || monster.attacking == 0){
				attack_monsters.RemoveAt(0);
				run_attack_next = true;
			}else if(monster.attacking == 1){
				run_attack_next = true;
			}
		}
		if(0 < attack_monsters.Count && run_attack_next){
			Monster monster = attack_monsters[0];
			if(monster){
				monster.RunAttack();
			}
		}

		// In the tutorial the party is healed instead of dying. Otherwise GameOver fires after
		// more than 0.5 s of fixed time dead, and GameOver ignores repeat calls.
		if(Data.party.die){
			if(Tutorial.Instance.is_tutorial){
				Data.party.hp = Data.party.max_hp;
			}else if(0.5f < die_timer){
				GameOver();
			}
			die_timer += Time.fixedDeltaTime;
		}else{
			die_timer = 0;
		}

		switch(dungeon_state){
		case DungeonState.Start:
			// Only a room that started with monsters can move to Finish from Play.
			exists_monster_on_start = ExistsMonsters();
			if(exists_monster_on_start){
				bool all_maked = true;
				foreach(StatusOwner so in monsters){
					Monster mon = so.GetComponent<Monster>();
					if(!mon.maked){
						all_maked = false;
					}
				}
				if(all_maked){
					dungeon_state = DungeonState.Play;
				}
			}else{
				dungeon_state = DungeonState.Play;
			}
			break;
		case DungeonState.Play:
			if(Tutorial.Instance.seek == Tutorial.SeekNo.Egg1 || Tutorial.Instance.seek == Tutorial.SeekNo.Egg2){
				//何もしない
			}else{
				if(exists_monster_on_start){
					// The room ends only when no monsters remain and neither the map nor the wall
					// is animating. is_draw_play feeds the panel height in Update.
					if(!ExistsMonsters() 
					   && !MapTiles.Instance.animating
					   && !GWall.Instance.animating
					   ){
						Puzzle.Instance.ResetGameTimer();
						dungeon_state = DungeonState.Finish;
						is_draw_play = false;
					}else{
						is_draw_play = true;
					}
				}
				dungeon_finish_timer = 0;
			}
			break;
		case DungeonState.MonsterAttack:
			is_draw_play = false;
			break;
		case DungeonState.Finish:
			// Finish holds during these tutorial steps.
			if(Tutorial.Instance.seek == Tutorial.SeekNo.Askill5
			   || Tutorial.Instance.seek == Tutorial.SeekNo.Askill6){
			}else{
				dungeon_finish_timer += Time.deltaTime;
				if(0 <= dungeon_finish_timer){
					foreach(StatusOwner c in Characters.Instance.characters){
						if(c){
							c.GetComponent<CharacterChucker>().ResetBlock();
						}
					}
					// Picks the first later dungeon that has monsters. When none does, the loop
					// stops at the last index, and when seek+1 is already past the end, seek+1 is
					// used.
					int next_seek = Data.dungeon_seek + 1;
					for(int i=next_seek;i<Data.adventure.dungeons.Count;i++){
						next_seek = i;
						if(0 < Data.adventure.dungeons[i].monsters.Count){
							break;
						}
					}
					MapTiles.Instance.GoTo(next_seek);
					dungeon_state = DungeonState.NextWait;
					Resources.UnloadUnusedAssets();
					System.GC.Collect();
				}
				break;
			}
			break;
		}
	}
	public bool is_draw_play{get;private set;}
	/// <summary>
	/// Eases the panel collider centre toward y 1.8 while play is drawn or in the egg tutorial, and
	/// toward 3 otherwise, at rate 5 per second.
	/// </summary>
	void Update(){
		PanelAssistant panel = GetComponent<PanelAssistant>();
		Vector3 center = panel.colliderCenter;
		if(is_draw_play
		   || (Tutorial.Instance.seek == Tutorial.SeekNo.Egg1 || Tutorial.Instance.seek == Tutorial.SeekNo.Egg2)
		   ){
			center.y = Mathf.Lerp(center.y, 1.8f, Time.deltaTime * 5);
		}else{
			center.y = Mathf.Lerp(center.y, 3f, Time.deltaTime * 5);
		}
		panel.colliderCenter = center;
	}
	/// <summary>
	/// Ignored outside Play, so a second call during an attack round does nothing.
	/// </summary>
	public void StartAttack(){
		if(dungeon_state == DungeonState.Play){
			dungeon_state = DungeonState.MonsterAttack;
			Characters.Instance.Attacks(true);
		}
	}
	bool monster_attacked = false;
	/// <summary>
	/// monster_attacked makes coins grow once per round even when EndAttack runs again after queued
	/// character attacks.
	/// </summary>
	public void EndAttack(){
		if(!monster_attacked){
			AttackStep ();
			monster_attacked = true;
		}
		StartCoroutine( "monster_attacks" );
	}
	/// <summary>
	/// Waits for the attack queue to empty, through the listed tutorial steps, and then one more
	/// second. If characters still queue attacks, they run again and the state stays MonsterAttack;
	/// otherwise play resumes and every active skill advances a turn.
	/// </summary>
	IEnumerator monster_attacks(){
		while(true){
			if(attack_monsters.Count == 0){
				break;
			}
			yield return 0;
		}
		while(Tutorial.Instance.seek >= Tutorial.SeekNo.MonsterAttackWait4 && Tutorial.Instance.seek <= Tutorial.SeekNo.HP2){
			yield return 0;
		}
		yield return new WaitForSeconds( 1f );
		if(Characters.Instance.is_attackqueue){
			Characters.Instance.Attacks(true);
			yield break;
		}
		monster_attacked = false;
		dungeon_state = DungeonState.Play;
		Puzzle.Instance.ResetGameTimer();
		
		foreach(var item in Characters.Instance.GetComponentsInChildren<ActiveSkills.ASkillObj>()){
			item.NextTurn();
		}
	}
	
	//GAME OVER
	//ゲームオーバー時に2度登録されてしまうので
	bool gameover_wait = false;
	public void GameOver(){
		if(gameover_wait){
			return;
		}
		if(finish){
			return;
		}
		// Set before the panel spawns so a second call during this game over returns early.
		gameover_wait = true;
		Transform g = (Transform)Instantiate(vpartspanel);
		g.parent = Camera.main.transform;
		g.localPosition = Vector3.forward * PLACE_WIDTH;
		g.localEulerAngles = Vector3.zero;
		Parts p = g.GetComponent<Parts>();
		p.choice_id = "gameover";
		// After the panel loads, its document drops from 4 units above with a bounce that ignores
		// time scale, then the game over sequence runs.
		p.loaded_callback = delegate {
			p.doc.transform.localPosition = Vector3.up * 4;
			iTween.MoveTo(p.doc.gameObject, iTween.Hash (
				"position", Vector3.zero,
				"islocal", true,
				"time", 1f,
				"ignoretimescale", true,
				"easetype", iTween.EaseType.easeOutBounce
				));
			StartCoroutine("gameover_step", p.doc.transform);
		};
		parts_panel = g;
	}
	IEnumerator gameover_step(Transform title){
		// Game time stays paused while the alert is open; the wait uses real seconds.
		VTime.Pause ();
		yield return VTime.WaitRealSecond (3);
		GameOverAlert ();
	}
	/// <summary>
	/// Continuing costs one crystal. Ending sets the finish and over flags, closes the dungeon and
	/// runs goal_next.
	/// </summary>
	void GameOverAlert(){
		LayoutAlert a = PanelChoice.Instance.CreateAlert ();
		a.SetText ("クリスタルを" + 1 + "個使用して、\n続けますか？");
		a.SetSubmit ("続ける", delegate {
			GameOverContinue ();
		});
		a.SetCancel ("終わる", delegate {
			VTime.Play ();
			_finish_flag = true;
			_over_flag = true;
			gameover_wait = false;
			Data.adventure.DungeonFinish();
			beat_monsters.Clear ();
			StartCoroutine ("goal_next");
		});
	}
	void GameOverContinue(){
		// Continuing cancels all pending monster attacks, spends one crystal, re-inits the party,
		// removes the panel and resumes time.
		if (Data.crystal_num >= 1) {
			foreach ( StatusOwner m in monsters ){
				m.GetComponent<Monster>().CancelAttack();
			}
			attack_monsters.Clear();
			Data.crystal_num--;
			Data.party.Init ();
			gameover_wait = false;
			Destroy (parts_panel.gameObject);
			VTime.Play ();
		} else {
			LayoutShopList shop = null;
			LayoutAlert a = PanelChoice.Instance.CreateAlert ();
			a.SetText ("クリスタルが足りません。\nショップでクリスタルを\n購入しましょう。");
			// A purchase retries GameOverContinue, which checks the crystal count again;
			// cancelling the shop or this alert returns to the game over alert.
			a.SetSubmit ("ショップへ", delegate {
				shop = LayoutShopMenu.GoShop ();
				shop.need_amount = 1;
				shop.shop_callback = delegate {
					GameOverContinue();
					PanelChoice.Instance.Remove(shop);
				};
				shop.cancel_callback = delegate {
					GameOverAlert();
					PanelChoice.Instance.Remove(shop);
				};
			});
			a.SetCancel ("キャンセル", GameOverAlert);
		}
	}

	//ポーズ時のアラート
	public void PauseAlert(){
		// Does nothing once the stage is finished; ending here leaves for the loading screen
		// without a result screen.
		if(!finish){
			VTime.Pause();
			LayoutAlert a = PanelChoice.Instance.CreateAlert();
			a.SetText("ゲームの途中ですが、\n終了してよろしいですか？");
			a.SetSubmit("続ける", delegate{
				VTime.Play();
			});
			a.SetCancel("終わる", delegate{
				VTime.Play ();
				Data.adventure.DungeonFinish();
				beat_monsters.Clear ();
				LayoutLoading.Instance.Show( "periphery" );
			});
		}
	}
	
	/// <summary>
	/// Seconds of fixed time the party has been dead; reset to 0 while it lives.
	/// </summary>
	float die_timer = 0;

	/// <summary>
	/// Set in the Start state; lets Play tell an empty room from one whose monsters were all
	/// beaten.
	/// </summary>
	bool exists_monster_on_start = false;
	
	
	//GOAL
	bool _clear_flag = false;
	bool _finish_flag = false;
	bool _over_flag = false;
	public void Goal(){
		// The finish check keeps a goal from running after a game over, or twice.
		if(finish){
			return;
		}
		Debug.Log("Goal");
		_finish_flag = true;
		_clear_flag = true;
		Transform g = (Transform)Instantiate(vpartspanel);
		g.parent = Camera.main.transform;
		g.localPosition = Vector3.forward * PLACE_WIDTH;
		g.localEulerAngles = Vector3.zero;
		Parts p = g.GetComponent<Parts>();
		p.choice_id = "clear";
		// The clear panel slides in from 2 units forward with an elastic ease that ignores time
		// scale.
		p.loaded_callback = delegate {
			p.doc.transform.localPosition = Vector3.forward * 2;
			iTween.MoveTo(p.doc.gameObject, iTween.Hash (
				"position", Vector3.zero,
				"islocal", true,
				"time", 1.5f,
				"ignoretimescale", true,
				"easetype", iTween.EaseType.easeOutElastic
				));
		};
		parts_panel = g;
		PanelChoice.Instance.ReleaseAllBGM ();
		AudioSource se = Sounds.Play("Sounds/goal", null);
		se.volume *= 3;
		
		StartCoroutine("goal_pusher");

		// Records the clear with the party score before closing the dungeon.
		Data.adventure.SetClear ( Data.party.iscore );
		Data.adventure.DungeonFinish();
	}
	Transform parts_panel = null;

	//ゴール時のストーリー
	IEnumerator goal_pusher(){
		// Plays the goal effect, waits 3 s, then shows the story end panel and polls until it
		// reports end before moving on.
		MapTiles.Instance.GoalEffect(Camera.main.transform.position + Vector3.forward * 1 );
		yield return new WaitForSeconds(3);
		Transform storyendpanel = (Transform)Instantiate(vstoryendpanel);
		storyendpanel.parent = Camera.main.transform;
		storyendpanel.localPosition = Vector3.forward;
		storyendpanel.localEulerAngles = Vector3.zero;
		LayoutStoryEnd end = storyendpanel.GetComponent<LayoutStoryEnd>();
		while( !end.end ){
			yield return 0;
		}
		StartCoroutine("goal_next");
	}
	
	//ゴール後の画面に向かう
	IEnumerator goal_next(){
		// After a game over, the result stays on screen for 3 more seconds; a clear goes to the
		// finish panel and anything else to the loading screen.
		if(over){
			yield return new WaitForSeconds(3);
		}
		gameObject.SetActive(false);
		Characters.Instance.gameObject.SetActive(false);
		GWall.Instance.gameObject.SetActive(false);
		WinPanelPool.Instance.gameObject.SetActive(false);
		CharactersStatus.Instance.gameObject.SetActive(false);
		if(parts_panel){
			Destroy(parts_panel.gameObject);
		}
		if(clear){
			LayoutPanel adventure_finish = PanelChoice.Instance.Create("adventure-finish-player");
			PanelChoice.Instance.ChangeRoot(adventure_finish);
		}else{
			LayoutLoading.Instance.Show( "periphery" );
		}
	}

	public Vector2 ScreenSize(){
		// Screen size in pixels minus the ad bar height.
		return new Vector2(Screen.width, Screen.height - AdPanelAssistant.AD_HEIGHT);
	}
	/// <summary>
	/// Point below and toward the camera scaled by slot width; a width of 1.4 gives (0, -0.8,
	/// -1.5).
	/// </summary>
	public Vector3 NearUnder(){
		return new Vector3(0,-chucker_width/2 - 0.1f, -chucker_width - 0.1f);
	}
}
