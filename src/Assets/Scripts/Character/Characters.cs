/*
 * Builds one chucker object per party slot and runs the party's side of a battle turn. Make fills
 * characters so that characters[i] matches party slot i, with null for empty slots. The attacks
 * coroutine turns each character's block_results into damage and launches one attacker at a time.
 * DragMove and DragUp, driven by touch input, reorder slots by swapping entries in both characters
 * and Data.party. FixedUpdate releases the items queued by AddItem, and the boke flag dims the
 * screen while Places reports a stop.
 */
using System;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Characters : MonoBehaviour {
	/// <summary>
	/// Combo step: combo_no 3 gives 1 + 2 × 0.05 = 1.1 in the chain total that is shown, and 1 + 3
	/// × 0.05 = 1.15 in the damage actually dealt.
	/// </summary>
	public const float COMBO_NUM_BIAS = 0.05f;
	
	/// <summary>
	/// One candidate hit: the summed damage one character would deal to one monster, with the
	/// property bias the monster's damage calculation reported.
	/// </summary>
	class AttackOrder {
		public StatusOwner character = null;
		public StatusOwner monster = null;
		public int damage = 0;
		public float prop_bias = 1.0f;
	}
	public const float PANEL_MARGIN = 0.2f;
	
	public Transform vcharacter;
	public Transform vhelper_character;
	public Transform vattacker;
	public Transform vdrag;

	public List<StatusOwner> characters = new List<StatusOwner>();
	List<Item> item_queues = new List<Item>();
	
	// ヘルパーパネルの(指定の)座標
	public Transform helper_panel;
	
	public Material[] panel_materials;

	public static Characters me = null;
	public static Characters Instance { get { return me; } }
	
	Transform rocket = null;
	/// <summary>
	/// Counts down in FixedUpdate; a catch_wait item is released only once this is at or below
	/// zero, and each release resets it to 2 seconds.
	/// </summary>
	float item_cache_wait_timer = 0.0f;

	void Awake () {
		me = this;
		// Active skills share this same list object, so swaps made in DragMove are visible to them
		// too.
		ActiveSkills.ASkillObj.party_characters = characters;
	}
	
	// 攻撃中か
	public bool attacking = false;

	bool _boke = true;
	/// <summary>
	/// BlackAlpha is toggled only when the value changes, so Update can assign the flag every
	/// frame.
	/// </summary>
	public bool boke {
		set {
			if(_boke != value) {
				BlackAlpha.Instance.on = value;
			}
			_boke = value;
		}
		get { return _boke; }
	}
	
	void Start () {
		boke = false;
	}
	
	void Update () {
		if(Places.Instance.CheckStop()) {
			boke = true;
		} else {
			boke = false;
		}
	}
	
	void FixedUpdate () {
		item_cache_wait_timer -= Time.fixedDeltaTime;
		
		// Items without catch_wait are caught at once; catch_wait items wait until the timer runs
		// out and play is not stopped, which spaces them 2 seconds apart.
		if(0 < item_queues.Count){
			for(int i = 0; i < item_queues.Count; i++) {
				Item item = item_queues[i];
				
				if(item.catch_wait) {
					if(item_cache_wait_timer <= 0.0f && !Places.Instance.CheckStop()) {
						item_queues.Remove(item);
						item.CatchAnim();
						item_cache_wait_timer = 2.0f;
					}
				}
				else {
					item_queues.Remove(item);					
					item.CatchAnim();
				}
			}
		}
	}
	
	/// <summary>
	/// A null status still adds a null entry so that slot indices stay aligned. Afterwards the
	/// first chucker's panel texture is copied into panel_materials[0], which needs at least one
	/// non-null status.
	/// </summary>
	public void Make(PlayParty statuses) {
		float width = Places.Instance.chucker_width;
		
		List<Transform> panel_imgs = new List<Transform>();
		
		for(int i = 0; i < statuses.Count; i++) {
			Status status = statuses[i];
			
			if(status == null) {
				characters.Add(null);
				continue;
			}
			
			float x = ChuckerX(i);
			
			Transform chara = (Transform)Instantiate(vcharacter);
			chara.parent = transform;
			chara.localPosition = new Vector3(x, 0.0f, 0.0f);
			
			CharacterChucker chucker = chara.GetComponent<CharacterChucker>();
			chucker.idx = i;
			chucker.Make(status);
			
			characters.Add(chucker.GetComponent<StatusOwner>());
			
			panel_imgs.Add(chara.FindChild("CharacterPanel/Character"));
		}
	
		MeshHelper.PackMaterial(panel_imgs.ToArray(), 4);
		panel_materials[0] = new Material(panel_materials[0].shader);
		panel_materials[0].mainTexture = panel_imgs[0].renderer.sharedMaterial.mainTexture;
	}
	
	public void AddPassiveSkills()
	{
		StartCoroutine("add_passive_skills");
	}
	
	/// <summary>
	/// Spawns the passive skill of the leader (party index 0) and of a friend helper (index
	/// CHARACTER_NUM), one second apart.
	/// </summary>
	IEnumerator add_passive_skills()
	{
		// 先頭ならパッシブスキル
		foreach (var ch in characters)
		{
			if (ch == null)
			{
				continue;
			}
			
			var status = ch.status;
			int idx = Data.party.GetCharacterIndex(status);
			
			bool skill_flag = false;
			if (idx == 0)
			{
				skill_flag = true;
			}
			else if (idx == Party.CHARACTER_NUM && Data.party.helper != null && Data.party.helper.is_friend)
			{
				skill_flag = true;
			}
			
			if (skill_flag)
			{
				ActiveSkillPanel.CreateASkillObj(status.passive_skill, ch);
				yield return new WaitForSeconds(1.0f);
			}
		}
	}

	/// <summary>
	/// Centres the slots around x = 0: with 4 party members, width w and margin m, slot 0 sits at
	/// (w + m) × (0.5 − 2) = −1.5(w + m) and slot 3 sits at +1.5(w + m).
	/// </summary>
	public float ChuckerX(float cidx) {
		return (chuckerWidth + Places.Instance.chucker_margin) * (cidx + 0.5f - Data.party.Count / 2.0f);
	}

	public float chuckerWidth {
		get { return Places.Instance.chucker_width; }
	}

	public bool is_attackqueue {
		get {
			for(int i = 0; i < characters.Count; i++) {
				StatusOwner so = characters[i];
				if(!so) {
					continue;
				}
				
				CharacterChucker chucker = so.GetComponent<CharacterChucker>();
				if(0 < chucker.block_results.Count) {
					return true;
				}
			}
			return false;
		}
	}

	public void Attacks(bool game_flag) {
		StartCoroutine("attacks", game_flag);
	}
	
	// チェインボーナス計算
	IEnumerator attack_combo_calc()
	{
		// カウンタ
		int[] cnts = new int[characters.Count];
		// atks holds each character's total as it is shown, and cnts counts how many of that
		// character's block results already carry their combo bonus.
		int[] atks = new int[characters.Count];

		// キャラの攻撃値を初期化
		for (int ii = 0; ii < characters.Count; ++ii)
		{
			var chs = characters[ii];
			if (chs == null)
			{
				continue;
			}
			
			CharacterChucker cc = chs.GetComponent<CharacterChucker>();
			float sum_atk = 0.0f;
			for (int ri = 0; ri < cc.block_results.Count; ++ri)
			{
				var result = cc.block_results[ri];
				var atk = result.atk * PuzzleBlock.NumBias(result.num) * result.bias;
				sum_atk += atk;
			}
			atks[ii] = (int)sum_atk;
		}
		
		// Each pass advances every character's counter until its rounded total changes, shows the
		// new number and waits 0.3 s. Passes repeat until none changes, so the number climbs step
		// by step.
		while (true)
		{
			bool calced = false;
			
			for (int ii = 0; ii < characters.Count; ++ii)
			{
				var chs = characters[ii];
				if (chs == null)
				{
					continue;
				}
				
				CharacterChucker cc = chs.GetComponent<CharacterChucker>();
				while (true)
				{
					float sum_atk = 0.0f;
					for (int ri = 0; ri < cc.block_results.Count; ++ri)
					{
						var result = cc.block_results[ri];
						var atk = result.atk * PuzzleBlock.NumBias(result.num) * result.bias;
						if (ri <= cnts[ii])
						{
							// カウントが進んだブロックはコンボが付く
							atk = atk * (1.0f + (result.combo_no - 1) * COMBO_NUM_BIAS);
						}
						sum_atk += atk;
					}
					
					++cnts[ii];
					
					// Totals are compared after rounding, so a combo step that moves the sum by
					// less than 0.5 gets no pause of its own.
					if (atks[ii] != Mathf.RoundToInt(sum_atk))
					{
						atks[ii] = Mathf.RoundToInt(sum_atk);
						calced = true;
						break;
					}
					
					if (cnts[ii] >= cc.block_results.Count)
					{
						break;
					}
				}
				
				// エフェクト(テスト)
				if (atks[ii] != 0)
				{
					cc.AttackNumNo(atks[ii], 2.0f);
				}
			}
			
			yield return new WaitForSeconds(0.3f);
			
			if (!calced)
			{
				break;
			}
		}
	}
	
	IEnumerator attacks(bool game_flag) {
		if(!game_flag) yield break;

		// Waits for any earlier attack sequence to end, then for the puzzle's pending attacks to
		// finish, before computing damage.
		while(attacking) {
			yield return 0;
		}
		attacking = true;

		while(Puzzle.Instance.attacking_num != 0) {
			yield return 0;
		}

		if(game_flag) {
			yield return StartCoroutine("attack_combo_calc");
		}

		// Snapshot of the monsters at the start; every round is scored against this same set, dead
		// monsters included.
		List<StatusOwner> monsters = new List<StatusOwner>();
		foreach(StatusOwner monster in Places.Instance.monsters) {
			monsters.Add(monster);
		}
		
		// Each round rebuilds the candidates from scratch, so the choice reflects HP and deaths
		// caused by earlier hits. Only the best candidate attacks.
		while(true) {
			List<StatusOwner> copy_monsters = new List<StatusOwner>();
			for(int mi = 0; mi < monsters.Count; mi++) {
				copy_monsters.Add(monsters[mi]);
			}
			
			List<AttackOrder> orders = new List<AttackOrder>();
			foreach(StatusOwner monster in copy_monsters) {
				foreach(StatusOwner chara in characters) {
					// 何らかの理由でキャラクターが消失していた場合の保険です
					if (!chara) {
						continue;
					}
					
					CharacterChucker cc = chara.GetComponent<CharacterChucker>();
					
					if(cc.block_results.Count == 0) continue;
					
					float sum_prop_bias = 0.0f;
					int sum_damage = 0;
					foreach(CharacterChucker.BlockResult result in cc.block_results) {
						// The combo bonus applies only in game mode, and sum_prop_bias keeps the
						// value from the last block.
						int atk = Mathf.RoundToInt(result.atk * PuzzleBlock.NumBias(result.num) * result.bias);
						float cb = 1.0f;
						if(game_flag) {
							cb += result.combo_no * COMBO_NUM_BIAS;
						}
						
						int damage = monster.GetComponent<Monster>().CalcDamage(chara.status, atk, cb, out sum_prop_bias);
						sum_damage += damage;
					}
					
					AttackOrder ao = new AttackOrder();
					ao.character = chara;
					ao.monster = monster;
					ao.damage = sum_damage;
					ao.prop_bias = sum_prop_bias;
					
					orders.Add(ao);
				}
			}
			
			// Ranks a living current target first, then living monsters before dead ones, then
			// higher damage; when damage is equal, the monster with less HP comes first.
			orders.Sort(delegate(AttackOrder ao1, AttackOrder ao2) {
				if(ao1 == ao2) return 0;
				
				if(!ao1.monster.status.die && ao1.monster == Places.Instance.target_monster && ao2.monster != ao1.monster) return -1; // 優先1
				if(!ao2.monster.status.die && ao2.monster == Places.Instance.target_monster && ao1.monster != ao2.monster) return 1;	
				
				if(!ao1.monster.status.die && ao2.monster.status.die) return -1; // 優先2
				if(ao1.monster.status.die && !ao2.monster.status.die) return 1;
				
				if(ao2.damage == ao1.damage) {
					if(ao2.monster.status.hp == ao1.monster.status.hp) return 0;
					else return (ao2.monster.status.hp < ao1.monster.status.hp) ? 1 : -1; // HPが少ない方を優先
				}
				return (ao2.damage > ao1.damage) ? 1 : -1; // 優先順位3 ダメージが大きい方を優先
			});
			
			if(orders.Count == 0) {
				break;
			}
			
			Transform trans = (Transform)Instantiate(vattacker);
			trans.position = orders[0].character.transform.position;
			CharacterAttacker attacker = trans.GetComponent<CharacterAttacker>();
			
			attacker.prop_bias = orders[0].prop_bias;
			attacker.attacker = orders[0].character.status;
			attacker.target = orders[0].monster;
			attacker.damage = orders[0].damage;
				
			// Only the chosen attacker's blocks are reset; the others stay candidates for the next
			// round.
			orders[0].character.GetComponent<CharacterChucker>().ResetBlock();

			yield return new WaitForSeconds(0.3f);
		}
		
		foreach(StatusOwner chara in characters) {
			if(chara) chara.GetComponent<CharacterChucker>().ResetBlock();
		}
		yield return new WaitForSeconds(1.0f);
		
		// During the CharacterAttack tutorial step the tutorial advances instead of
		// Places.EndAttack being called.
		if(game_flag) {
			if(Tutorial.Instance.seek == Tutorial.SeekNo.CharacterAttack) {
				Tutorial.Instance.NextSeek();
			} else {
				Places.Instance.EndAttack();
			}
		}
		attacking = false;
	}
	
	public void AddItem(Item item) {
		item_queues.Add(item);
	}

	Transform drag_panel = null;
	int last_cidx = 0; // ドラッグ中に割り付けられている座標
	int old_cidx = 0;

	public void DragMove(Vector2 drag, int first_cidx, int cidx) {	
		// The first call of a drag creates the floating copy of the grabbed panel and gives the
		// Drag state to that character's panel alone.
		if(!drag_panel) {
			if(!characters[first_cidx]) return; // 空きスロットはつかめない
			old_cidx = first_cidx;
			
			drag_panel = (Transform)Instantiate(vdrag);
			drag_panel.parent = transform;
			drag_panel.localEulerAngles = Vector3.zero;

			Transform panel = characters[first_cidx].GetComponent<CharacterChucker>().CopyPanel(drag_panel, true);
			panel.localPosition = new Vector3(0, PANEL_MARGIN, -0.5f);
			
			foreach(StatusOwner so in characters) {
				if(so) so.GetComponentInChildren<CharacterPanel>().RemoveState(CharacterPanel.State.Drag);
			}
			characters[first_cidx].GetComponentInChildren<CharacterPanel>().AddState(CharacterPanel.State.Drag);
		}

		drag_panel.localPosition = new Vector3(drag.x, 0, 0);
		last_cidx = cidx;
		if(Party.CHARACTER_NUM - 1 < last_cidx) last_cidx = Party.CHARACTER_NUM - 1;
		if(last_cidx < 0) last_cidx = 0;
		
		// Entering a new slot swaps the dragged character with whatever is there, possibly
		// nothing. Indices, characters entries, home positions and Data.party entries all swap,
		// and both chuckers tween to their new slots in 0.2 s regardless of time scale.
		if(old_cidx != last_cidx) {
			CharacterChucker ccfrom = characters[old_cidx].GetComponent<CharacterChucker>();
			// 空きスロットとは入れかえるだけ
			CharacterChucker ccto = characters[last_cidx] ? characters[last_cidx].GetComponent<CharacterChucker>() : null;

			ccfrom.idx = last_cidx;
			if(ccto) ccto.idx = old_cidx;
			
			characters[old_cidx] = ccto ? ccto.GetComponent<StatusOwner>() : null;
			characters[last_cidx] = ccfrom.GetComponent<StatusOwner>();
			
			// 入れかえた先が、それぞれの居場所になる
			ccfrom.init_pos = new Vector3(ChuckerX(last_cidx), 0, 0);
			if(ccto) ccto.init_pos = new Vector3(ChuckerX(old_cidx), 0, 0);
			
			Status tmp = Data.party[old_cidx];
			Data.party[old_cidx] = Data.party[last_cidx];
			Data.party[last_cidx] = tmp;
			
			iTween.Stop(ccfrom.gameObject, "drag");
			if(ccto) iTween.Stop(ccto.gameObject, "drag");

			iTween.MoveTo(ccfrom.gameObject, iTween.Hash(
				"name", "drag",
				"islocal", true,
				"position", new Vector3(ChuckerX(last_cidx), 0, 0),
				"time", 0.2f,
				"ignoretimescale", true
			));
			if(ccto) iTween.MoveTo(ccto.gameObject, iTween.Hash(
				"name", "drag",
				"islocal", true,
				"position", new Vector3(ChuckerX(old_cidx), 0, 0),
				"time", 0.2f,
				"ignoretimescale", true
			));
			Sounds.Play("Sounds/move_chara", drag_panel);
			old_cidx = last_cidx;
		}
		if(drag.y < -0.3f) {
			SkillPanel.Instance.Show(true);
			SkillPanel.Instance.DrawSkill();
		}
	}
	
	/// <summary>
	/// drag_panel is cleared only after StartCoroutine, because drag_up runs up to its first yield
	/// at once and still uses the panel.
	/// </summary>
	public void DragUp() {
		SkillPanel.Instance.Show(false);
		if(!drag_panel) return; // 空きスロットから始めたドラッグ
		StartCoroutine("drag_up");
		drag_panel = null;
	}
	
	/// <summary>
	/// Bounces the floating panel onto the final slot and destroys it after 0.8 s. After 0.6 real
	/// seconds the Drag state is removed, but only if no new drag has begun.
	/// </summary>
	IEnumerator drag_up() {
		int c_last_cidx = last_cidx;
		CharacterPanel cpanel = characters[c_last_cidx].GetComponentInChildren<CharacterPanel>();
		
		float x = ChuckerX(last_cidx);
		iTween.MoveTo(drag_panel.gameObject, iTween.Hash(
			"position", new Vector3(x, -0.2f, 0.5f),
			"time", 0.8f,
			"islocal", true,
			"ignoretimescale", true,
			"easetype", iTween.EaseType.easeOutBounce
		));
		
		Destroy(drag_panel.gameObject, 0.8f);
		
		yield return VTime.WaitRealSecond(0.6f);
		
		if(!drag_panel) cpanel.RemoveState(CharacterPanel.State.Drag);
	}
}
