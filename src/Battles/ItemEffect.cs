/*
 * Plays the visible and numeric result of using an item on one party member. ItemAnim stores the
 * ItemResult and starts the action coroutine. That coroutine animates the floating text child,
 * then goes through the result's value entries. For each recognized key it spawns an effect prefab
 * under this object, computes an amount and adds it to party or status data. Amounts scale with
 * the item's cper times a luck bias. The object destroys itself one second after the loop, but not
 * when the coroutine exits early.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;

public class ItemEffect : MonoBehaviour {
	/// <summary>
	/// Set by ItemAnim just before the coroutine starts, so action must be started through
	/// ItemAnim.
	/// </summary>
	ItemResult result;
	StatusOwner owner {
		get {
			// Looked up on the parent on every access, so this object must sit under a
			// StatusOwner.
			return transform.parent.GetComponent<StatusOwner>();
		}
	}

	public Coroutine ItemAnim(ItemResult result) {
		this.result = result;
		// The returned Coroutine lets the caller yield until every effect has played.
		return StartCoroutine("action");
	}

	IEnumerator action() {
		// When party hp is zero nothing is shown or applied, and this early exit skips the
		// self-destroy at the end.
		if(Data.party.hp == 0) yield break;

		// One sorting order shared by the text and every spawned effect so they draw at the same
		// layer.
		int effect_order = 10;
		Word effect_text = null;

		// With no text the text child is removed and effect_text stays null, so every later text
		// update is skipped.
		if(string.IsNullOrEmpty(result.effect_text)) {
			Destroy(transform.Find("ItemEffectText").gameObject);
		}
		else {
			Transform itext = transform.Find("ItemEffectText");
			iTween.MoveBy(itext.gameObject, iTween.Hash(
				"y", 0.5f, "time", 0.5f, "easetype", iTween.EaseType.easeOutBack));

			effect_text = itext.Find("Text").GetComponent<Word>();
			effect_text.renderer.sortingOrder = effect_order;

			// Waits one frame, then fades the text out after 0.5 s over 0.2 s.
			yield return 0;

			iTween.FadeTo(itext.gameObject, iTween.Hash(
				"alpha", 0, "delay", 0.5f, "time", 0.2f, "easetype", iTween.EaseType.linear));
		}

		// Exits before any stat changes, again without destroying this object.
		if(Places.Instance.over) yield break;
		
		var vals = result.vals;
		// Index into the party's per-member arrays (luks, max_hps, atks, defs, max_sps).
		int character_idx = Data.party.GetCharacterIndex(owner.status);
		int luk = Data.party.luks[character_idx];
		// Luck raises every amount, e.g. luk 20 gives bias 1.2, so cper 1.0 becomes 1.2.
		float val_bias = 1 + (float)luk / 100;

		float cper = result.cper;
		cper *= val_bias;
		
		GameObject effect = null;
		float val = 0;
		int ival = 0;
		
		// Keys with no case, such as the "_unit" entries, do nothing. Each handled key waits 0.5
		// s, so the effects play one after another. The text shows the amount of the last handled
		// key.
		foreach(var kvp in vals) {
			string key = kvp.Key;
			switch(key) {
			case "hp":
				Sounds.Play("Sounds/cure", transform);
				
				effect = (GameObject)Instantiate(Resources.Load<GameObject>("CartoonEffects/CFXM_LightWall"));
				effect.transform.parent = transform;
				effect.transform.localPosition = new Vector3(0, 0.3f, -0.5f);
				foreach(var rend in effect.GetComponentsInChildren<Renderer>())
					rend.sortingOrder = effect_order;
				
				// A "%" unit takes a share of the member's max hp, e.g. max hp 200, value 25, cper
				// 1.2 gives 200*25/100*1.2 = 60. Any other unit uses the value itself times cper.
				if(vals[key + "_unit"] == "%") {
					val = Data.party.max_hps[character_idx] * (float)vals.Int(key) / 100 * cper;
				}
				else {
					val = (float)vals.Int(key) * cper;
				}

				// Flooring goes toward negative infinity, so a negative amount like -2.5 becomes
				// -3.
				ival = Mathf.FloorToInt(val);
				// Hp is added to the shared party hp, while the stat keys below add to bonus
				// tables keyed by the owner's status.
				Data.party.hp += ival;

				if(effect_text) 
					effect_text.text = string.Format(result.effect_text, ival);
				yield return new WaitForSeconds(0.5f);
				break;

			case "atk":
				effect = (GameObject)Instantiate(Resources.Load<GameObject>("AttackEffects/weaponBreak"));
				effect.transform.parent = transform;
				effect.transform.localPosition = new Vector3(0, 1, -0.2f);
				foreach(Renderer rend in effect.GetComponentsInChildren<Renderer>())
					rend.sortingOrder = effect_order;
				
				if(vals[key + "_unit"] == "%") {
					val = Data.party.atks[character_idx] * (float)vals.Int(key) / 100 * cper;
				}
				else {
					val = (float)vals.Int(key) * cper;
				}

				ival = Mathf.FloorToInt(val);
				// The percent base is the member's atk; the result goes into the atk bonus for
				// this status.
				Data.party.plus_atks[owner.status] += ival;

				if(effect_text) effect_text.text = string.Format(result.effect_text, ival);
				yield return new WaitForSeconds(0.5f);
				break;

			case "def":
				effect = (GameObject)Instantiate(Resources.Load<GameObject>("AttackEffects/shieldBreak"));
				effect.transform.parent = transform;
				effect.transform.localPosition = new Vector3(0, 1.5f, -0.5f);
				foreach(Renderer rend in effect.GetComponentsInChildren<Renderer>())
					rend.sortingOrder = effect_order;
				
				if(vals[key + "_unit"] == "%") {
					val = Data.party.defs[character_idx] * (float)vals.Int(key) / 100 * cper;
				}
				else {
					val = (float)vals.Int(key) * cper;
				}

				ival = Mathf.FloorToInt(val);
				Data.party.plus_defs[owner.status] += ival;

				if(effect_text) effect_text.text = string.Format(result.effect_text, ival);
				yield return new WaitForSeconds(0.5f);
				break;

			case "max_hp":
				effect = (GameObject)Instantiate(Resources.Load<GameObject>("AttackEffects/Ritual/pentagramRitual"));
				effect.transform.parent = transform;
				effect.transform.localPosition = new Vector3(0, 0.5f, -0.5f);
				foreach(Renderer rend in effect.GetComponentsInChildren<Renderer>())
					rend.sortingOrder = effect_order;

				if(vals[key + "_unit"] == "%") {
					val = Data.party.max_hps[character_idx] * (float)vals.Int(key) / 100 * cper;
				}
				else {
					val = (float)vals.Int(key) * cper;
				}

				ival = Mathf.FloorToInt(val);
				Data.party.plus_max_hps[owner.status] += ival;

				if(effect_text) effect_text.text = string.Format(result.effect_text, ival);
				yield return new WaitForSeconds(0.5f);
				break;

			case "max_sp":
				effect = (GameObject)Instantiate(Resources.Load<GameObject>("AttackEffects/Ritual/manaRitual"));
				effect.transform.parent = transform;
				effect.transform.localPosition = new Vector3(0, 0.5f, -0.5f);
				foreach(Renderer rend in effect.GetComponentsInChildren<Renderer>())
					rend.sortingOrder = effect_order;
				
				if(vals[key + "_unit"] == "%") {
					val = Data.party.max_sps[character_idx] * (float)vals.Int(key) / 100 * cper;
				}
				else {
					val = (float)vals.Int(key) * cper;
				}

				ival = Mathf.FloorToInt(val);
				Data.party.plus_max_sps[owner.status] += ival;

				if(effect_text) effect_text.text = string.Format(result.effect_text, ival);
				yield return new WaitForSeconds(0.5f);
				break;

			case "exp":
				Sounds.Play("Sounds/exp_up", transform);
				effect = (GameObject)Instantiate(Resources.Load<GameObject>("AttackEffects/visionBuff"));
				effect.transform.parent = transform;
				effect.transform.localPosition = new Vector3(0, -0.6f, 0);
				foreach(Renderer rend in effect.GetComponentsInChildren<Renderer>())
					rend.sortingOrder = effect_order;
				
				if(vals[key + "_unit"] == "%") {
					val = owner.status.exp_in_lv * (float)vals.Int(key) / 100 * cper;
				}
				else {
					val = (float)vals.Int(key) * cper;
				}

				// The amount is passed through Data.CalcTermAdventure with "exp" and then rounded
				// up, unlike every other key, which floors.
				val = Data.CalcTermAdventure("exp", val);
				ival = Mathf.CeilToInt(val);
				// The percent base for exp is the owner's exp_in_lv, not a party array.
				owner.status.vexp += ival;

				if(effect_text) effect_text.text = string.Format(result.effect_text, ival);
				yield return new WaitForSeconds(0.5f);
				break;

			case "sp":
				effect = (GameObject)Instantiate(Resources.Load<GameObject>("AttackEffects/ObsoleteEffects/HOTOnCharacterBase"));
				effect.transform.parent = transform;
				effect.transform.localPosition = new Vector3(0, 0.5f, -0.5f);
				foreach(Renderer rend in effect.GetComponentsInChildren<Renderer>())
					rend.sortingOrder = effect_order;
				
				if(vals[key + "_unit"] == "%") {
					val = Data.party.max_sps[character_idx] * (float)vals.Int(key) / 100 * cper;
				}
				else {
					val = (float)vals.Int(key) * cper;
				}

				ival = Mathf.FloorToInt(val);
				// Sp is added straight to the owner's status; the percent base is the member's max
				// sp.
				owner.status.sp += ival;

				if(effect_text) effect_text.text = string.Format(result.effect_text, ival);
				yield return new WaitForSeconds(0.5f);
				break;

			// Applies nothing and only keeps the 0.5 s pacing.
			case "helper":
				yield return new WaitForSeconds(0.5f);
				break;

			default:
				break;
			}
		}

		// The delay leaves time for the last effect and fade to play; the spawned effects are
		// children and go with this object.
		Destroy(gameObject, 1.0f);
	}
}
