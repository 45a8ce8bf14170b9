/*
 * Drives one enemy on the field. Make builds its HP bar, coin counter and shadow and starts the
 * drop-in intro, after which maked lets damage through. AddCoin fills status.coin until it reaches
 * enemy_coin, then Attack queues the monster with Places, which later calls RunAttack to play the
 * lunge coroutine that hits the party; CancelAttack can drop a queued or running attack.
 * FixedUpdate watches status.die and calls Die, which runs once, removes the monster from Places
 * and, once the party has stopped attacking, fades it out and may leave an egg block in the
 * puzzle.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class Monster : MonoBehaviour {

	public Transform[] vbases;
	public Transform vstatusbar;
	public Transform vcoinnum;
	public Transform veffect;
	public Transform vdamagetext;
	public Transform vegg;

	Transform damagetext;
	MonsterCoinNum mcn;
	MonsterHpBar statusbar;
	MonsterCharacter character;

	public float attack_wait = 2f;
	public float attack_timer;

	/// <summary>
	/// Attack state: 0 idle, 1 queued with Places and waiting for RunAttack, 2 attack coroutine
	/// running. AddCoin adds no coin while it is nonzero.
	/// </summary>
	public int attacking { get { return _attacking; } }
	int _attacking;

	/// <summary>
	/// Set at the end of make_wait. Until then Damage ignores hits, and MonsterCharacter.Update
	/// neither turns toward the camera nor shakes.
	/// </summary>
	public bool maked;
	/// <summary>
	/// When set, the attack coroutine skips the lunge, the hit and its waits, but still spends the
	/// coins and resets the state.
	/// </summary>
	bool cancel_attack;

	/// <summary>
	/// Reads and writes go through the StatusOwner on this object, so that component holds the one
	/// Status shared with MonsterCharacter.
	/// </summary>
	public Status status {
		get { return GetComponent<StatusOwner> ().status; } 
		set { GetComponent<StatusOwner> ().status = value; } 
	}

	/// <summary>
	/// Needs a MonsterCharacter child and a MonsterShadow child, and the character must be made
	/// before its size is used below.
	/// </summary>
	public void Make(Status status, bool boss) {
		this.status = status;
		// キャラクタの作成
		character = GetComponentInChildren<MonsterCharacter>();
		character.Make();

		// 基礎の大きさ
		float base_size = 0.7f;
		
		// ステータスバー
		Transform vstatusbar = (Transform)Instantiate(this.vstatusbar);
		vstatusbar.parent = transform;
		statusbar = vstatusbar.GetComponent<MonsterHpBar>();
		statusbar.boss = boss;
		// ステータスバー位置調整
		float thickness = character.size.y / 2 - 0.6f;
		statusbar.transform.localPosition = new Vector3(-0.75f, thickness + (boss? 0.2f : 0), -0.1f);

		// 影
		Transform shadow = transform.FindChild("MonsterShadow");
		// The shadow is raised 0.7/2 * 0.5 = 0.175 and scaled by 0.7 times the character's width.
		shadow.localPosition = new Vector3(0,base_size/2 * 0.5f,0);
		shadow.localScale *= base_size * character.size.x;

		// The shadow's scale is passed to MeshHelper.Scale, and localScale is then reset to one.
		MeshHelper sm = MeshHelper.Attach(shadow);
		sm.Scale(new Vector3(shadow.localScale.x, shadow.localScale.y, shadow.localScale.z));
		shadow.localScale = Vector3.one;
		Destroy(shadow.gameObject);

		// コインの数
		Transform vcoinnum = (Transform)Instantiate(this.vcoinnum);
		vcoinnum.parent = transform;
		mcn = vcoinnum.GetComponent<MonsterCoinNum>();
		// The coin number follows the status bar at an offset and is bound to this status's coin
		// and enemy_coin fields.
		mcn.SetTarget(vstatusbar, new Vector3(1.5f, 0.2f,0));
		mcn.SetStatus(status, "coin", "enemy_coin");
		StartCoroutine("make_wait");
	}

	/// <summary>
	/// Fades in the character and shadow and hides the coin number and HP bar. It then drops the
	/// monster from 1 unit above its landing spot with an elastic ease, and after one second shows
	/// the UI again and marks the monster as made.
	/// </summary>
	IEnumerator make_wait() {
		// 表示開始
		var mc = character.gameObject;
		iTween.FadeUpdate(mc, iTween.Hash("alpha", 0));
		iTween.FadeTo(mc, iTween.Hash("alpha", 1, "time", 0.5f));
		iTween.FadeTo(transform.FindChild("MonsterShadow").gameObject, iTween.Hash("alpha", 1, "time", 0.5f));

		// 見えなくする
		var gos = new List<GameObject>();
		gos.Add (GetComponentInChildren<MonsterCoinNum>().gameObject);
		gos.Add (GetComponentInChildren<MonsterHpBar>().gameObject);

		foreach (var go in gos) {
			go.SetActive (false);
		}

		// 着地位置にセットする
		var gwall_pos = GWall.Instance.transform.position;
		gwall_pos.x = transform.position.x;
		// Landing height: for example, a character 2 units tall gives (6 - 2) / 2 + 1.5 = 3.5. The
		// monster keeps its own x, and the other coordinates come from GWall.
		gwall_pos.y = (6 - character.size.y) / 2 + 1.5f;
		transform.position = gwall_pos;

		mc.transform.position += Vector3.up * 1f;
		iTween.MoveBy(mc, iTween.Hash("y", -1f, "islocal", true, "time", 1f,  "easetype", iTween.EaseType.easeInOutElastic));

		yield return new WaitForSeconds(1f);

		// 出現終了
		foreach (var go in gos) {
			go.SetActive (true);
		}
		character.SetTransparent(false);
		maked = true;
	}

	/// <summary>
	/// Only queues the attack; nothing moves until Places calls RunAttack.
	/// </summary>
	public void Attack()
	{
		cancel_attack = false;
		_attacking = 1;
		Places.Instance.AddMonsterAttack(this);
	}

	public void RunAttack() {
		if (status.die) {
			return;
		}
		_attacking = 2;
		StartCoroutine("attack");
	}

	/// <summary>
	/// A running attack sees the flag and skips its hit. A queued attack (state 1) is charged its
	/// enemy_coin cost here.
	/// </summary>
	public void CancelAttack() {
		cancel_attack = true;
		if (_attacking == 1) { // 攻撃直前とみなす
			status.coin -= status.enemy_coin;
		}
	}


	Transform mpanel;
	/// <summary>
	/// Dims the original to half alpha and sends a copy up to a fixed point, jerks it down and
	/// applies damage to each party slot. The copy then floats up and fades while the original
	/// fades back in. status.die is checked after the waits, and the copy is destroyed if the
	/// monster died.
	/// </summary>
	IEnumerator attack() {
		var audio = Sounds.Play ("Sounds/attack_enemy1", transform);
		audio.volume *= 2f;
		// 元のキャラを透過
		MonsterCharacter omc = GetComponentInChildren<MonsterCharacter>();

		Transform original = omc.transform;
		Vector3 osize = original.GetComponent<MonsterCharacter>().size;
		omc.SetTransparent(true);

		// コピーを作って、上に向かわせる
		Transform mpanel = (Transform)Instantiate(original);
		this.mpanel = mpanel;
		mpanel.renderer.sortingOrder = 5;
		// Reading renderer.material gives the copy its own material instance, so fading the copy
		// does not change the original's material.
		mpanel.renderer.material = mpanel.renderer.material;
		mpanel.position = original.position;
		mpanel.eulerAngles = original.eulerAngles;
		mpanel.gameObject.GetComponent<MonsterCharacter>().enabled = false;
		// The copy has no collider, so touches reach only the real monster.
		Destroy(mpanel.collider);


		yield return 0;
		omc.SetTransparent(true);
		iTween.FadeTo(original.gameObject, iTween.Hash("alpha", 0.5f, "time", 0.1f));
		yield return 0;
		// The copy's target height is 5 minus half the character's height. For example, a height
		// of 2 gives y = 4.
		iTween.MoveTo(mpanel.gameObject, iTween.Hash("position", new Vector3 (0f, 5 - osize.y / 2, -1.5f), "time", 0.5f, "easetype", iTween.EaseType.easeInCubic));
		yield return new WaitForSeconds(0.5f);

		if (status.die) {
			if (mpanel) Destroy(mpanel.gameObject);
			yield break;
		}

		if (!cancel_attack) {
			// 一瞬、止める
			iTween.MoveBy(mpanel.gameObject, iTween.Hash("y", -3f, "time", 0.3f, "easetype", iTween.EaseType.easeInElastic));
			yield return new WaitForSeconds(0.3f);
		}

		if (status.die) {
			if (mpanel) Destroy(mpanel.gameObject);
			yield break;
		}

		if (!cancel_attack) {
			audio = Sounds.Play("Sounds/attack_enemy2", transform);
			audio.volume *= 2f;

			Transform effect = (Transform)Instantiate(veffect);
			effect.position = mpanel.position;

			var damages = Data.party.Damage(status.atk, status.prop);
			Transform characters_damage = (Transform)Instantiate(vdamagetext);
			characters_damage.parent = Characters.Instance.transform;
			characters_damage.localPosition = Vector3.zero;
			Damage damage_text = characters_damage.GetComponent<Damage>();
			damage_text.Add (damages);
			
			// cnt advances for empty slots too, so each damage entry stays matched to the
			// character slot at the same index.
			var cnt = 0;
			foreach (var damage in damages) {
				if (Characters.Instance.characters[cnt]) {
					Characters.Instance.characters[cnt].GetComponent<CharacterChucker>().Damage(damage.number);
					CharactersStatus.Instance.Damage(damage.number);
				}
				cnt++;
			}
		}

		// Coins are spent whether or not the hit happened. Resetting to 0 lets AddCoin fill again.
		status.coin -= status.enemy_coin;
		_attacking = 0;
		
		if (!cancel_attack) {
			yield return new WaitForSeconds(0.5f);
		}
		
		// 再び落とす
		if (mpanel) {
			mpanel.gameObject.GetComponent<MonsterCharacter>().SetTransparent(true);
			iTween.MoveBy(mpanel.gameObject, iTween.Hash("y", 4f, "time", 0.4f, "easetype", iTween.EaseType.easeInBack));
			iTween.FadeTo(mpanel.gameObject, iTween.Hash("alpha", 0, "time", 0.4f));
			if (!cancel_attack) {
				yield return new WaitForSeconds(0.4f);
			}
		}
		
		if (status.die) {
			if (mpanel) Destroy(mpanel.gameObject);
			yield break;
		}
		// 自分を元に戻す
		iTween.FadeTo(original.gameObject, iTween.Hash("alpha", 1f, "time", 0.4f, "oncomplete", "no_transparent", "oncompletetarget", gameObject));
		if (mpanel) Destroy(mpanel.gameObject);
		mpanel = null;
	}

	void no_transparent() {
		character.SetTransparent(false);
	}
	
	/// <summary>
	/// Ignored until the intro has finished. Each hit lowers hp, adds the damage to the party score
	/// and goes into one damage-text object that the monster reuses.
	/// </summary>
	public void Damage(Status attack_status, int damage, float prop_bias) {
		if (!maked) {
			return;
		}

		float reaction = 1.0f;
		GetComponentInChildren<MonsterCharacter>().Damage(damage);
		status.hp -= damage;

		Data.party.score += damage;

		// Created on the first hit and then reused.
		if (!damagetext) {
			damagetext = (Transform)Instantiate(vdamagetext);
		}
		Damage ndamagetext = damagetext.GetComponent<Damage>();
		ndamagetext.monster = this;
		ndamagetext.Add(damage, attack_status.prop, prop_bias, reaction);
	}

	/// <summary>
	/// The base damage comes from this monster's Status, and Places may then change it. prop_bias
	/// comes only from the Status calculation.
	/// </summary>
	public int CalcDamage(Status attack_status, int atk, float combo_bias, out float prop_bias) {
		int damage = status.CalcDamage(atk, attack_status.prop, combo_bias, out prop_bias);
		damage = Places.Instance.MonsterHookDamage(attack_status, damage, status.prop);
		return damage;
	}

	/// <summary>
	/// Adds time to coin unless the stage is finished, the monster is dead or an attack is queued
	/// or running. Once coin reaches enemy_coin (for example 3 of 3), the attack is queued.
	/// </summary>
	public void AddCoin(float time) {
		if (Places.Instance.finish) {
			return;
		}

		if (status.die) {
			return;
		}

		if (attacking != 0) {
			return;
		}

		status.coin += time;

		if (status.enemy_coin <= status.coin) {
			Attack ();
		}
	}
		
	/// <summary>
	/// The point halfway up the character above the object's origin.
	/// </summary>
	public Vector3 getCenter() {
		float size = GetComponentInChildren<MonsterCharacter>().size.y / 2;
		return transform.position + Vector3.up * size;
	}
	
	/// <summary>
	/// x and z span ±size.x/2, and y runs from -size.x/2 to size.y + MAGIN_BOTTOM. For example,
	/// size (1, 2) gives min (-0.5, -0.5, -0.5) and max (0.5, 2.42, 0.5).
	/// </summary>
	public Bounds getLocalBounds()
	{
		Vector2 size = GetComponentInChildren<MonsterCharacter>().size;
		Bounds local_bounds = new Bounds(Vector3.zero, Vector3.one);
		local_bounds.SetMinMax(new Vector3(size.x, size.x, size.x) / -2, new Vector3(size.x / 2, size.y + MonsterCharacter.MAGIN_BOTTOM, size.x / 2));
		return local_bounds;
	}

	void FixedUpdate() {
		// FixedUpdate calls this on every step while the monster is dead, so Die guards itself
		// with died.
		if (status.die) {
			Die ();
		}
	}

	bool died;

	public void Die() {
		if (died) return;
		died = true;

		// Adds the monster's bonus coin to the party, then dims it, hides its coin number and
		// removes its HP bar and its entry in Places.
		Data.party.bonus_coin += status.bonus_coin;
		
		character.SetTransparent(true);
		
		iTween.FadeTo(character.gameObject, iTween.Hash("alpha", 0.8f, "time", 0));

		mcn.visible = false;
		if (statusbar) Destroy(statusbar.gameObject);

		Places.Instance.RemoveMonster(GetComponent<StatusOwner>());

		StartCoroutine("die_to_egg");
	}

	IEnumerator die_to_egg() {

		// Waits until the party's characters have finished attacking before the monster melts.
		while (Characters.Instance.attacking){
			yield return 0;
		}

		// 溶けるアニメ
		iTween.FadeTo(gameObject, iTween.Hash("alpha", 0, "time", 0.5f));
		yield return new WaitForSeconds(0.5f);

		// 溶けた卵になる
		float sper = Data.CalcTermAdventure ("sper", status.sper) / 100f;
		// The last monster of a boss dungeon never leaves an egg.
		if (Data.CurrentDungeon ().is_boss && !Places.Instance.ExistsMonsters ()) {
			sper = 0;
		}

		// Up to the Touch3 tutorial step, only the last monster leaves an egg. A chance of 1.1
		// always beats Random.Range(0, 1.0f), whose result is at most 1.
		if (Tutorial.Instance.seek <= Tutorial.SeekNo.Touch3) {
			if (Places.Instance.ExistsMonsters ()) {
				sper = 0;
			} else {
				sper = 1.1f;
				Tutorial.Instance.AddEgg();
			}
		}
			
		if (Random.Range (0, 1.0f) < sper) {
			PuzzleBlock block = Puzzle.Instance.Add (PuzzleBlock.Property.Egg);
			Puzzle.Instance.MinusReserve();
			block.egg_status = status;
		}
		status.ClearLocalHookStatus();

		Destroy (this.gameObject);
	}
}
