/*
 * Plays the capsule-draw reveal for the current entry of LayoutCupsule.statuses, then moves on to
 * the next one. OnLoad binds that status to the "detail-img" node and disables the footer buttons.
 * OnReady starts go_detail, which runs anim and then advances LayoutCupsule.statuses_seek. If
 * another result remains, a fresh "cupsule-result" panel replaces this one, so each panel shows
 * one result; otherwise the flow leaves for the character panel or goes back. A touch sets
 * anim_type to 2, which makes time_step zero and shortens the remaining timed steps.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using XmlLayout;

public class LayoutCupsuleResult : LayoutCharacter {
	Transform main_character;
	DomNode main_node;
	
	public override bool back_reload {
		get {
			return true;
		}
	}
	
	public override Status status {
		get {
			// Returns null once statuses_seek reaches the end of the list, which is how go_detail
			// detects that every result has been shown.
			if(LayoutCupsule.statuses.Count <= LayoutCupsule.statuses_seek) {
				return null;
			}
			return LayoutCupsule.statuses[LayoutCupsule.statuses_seek];
		}
	}
	
	public override void OnDelete() {
		// Turns back on the footer buttons that OnLoad turned off, so they stay off for as long as
		// a result panel exists.
		LayoutFooter.Instance.EnableButtons(true);
		base.OnDelete();
	}
	
	protected override void OnLoad() {
		LayoutFooter.Instance.EnableButtons(false);
		
		base.OnLoad();
		main_node = doc.GetElementById("detail-img");
		// The node holds the status and the capsuled flag, and go_detail later hands it to the
		// next panel as before_node.
		main_node["character"] = status;
		main_node["capsuled"] = true;
		main_character = main_node.transform;
	}
	
	protected override void OnReady() {
		base.OnReady();
		StartCoroutine("go_detail");
	}
	
	/// <summary>
	/// Runs only after the whole animation finishes. statuses_seek is advanced only here, so
	/// afterwards the status getter points at the next result.
	/// </summary>
	IEnumerator go_detail() {
		anim_type = 1;
		yield return StartCoroutine("anim");
		
		LayoutCupsule.statuses_seek ++;
		if(status != null) {
			LayoutPanel panel = PanelChoice.Instance.Create("cupsule-result");
			panel.before_node = main_node;
			PanelChoice.Instance.ChangeCurrent(panel);
			PanelChoice.Instance.Remove(this);
		} else {
			// With a single draw the flow goes on to the character panel for that character; with
			// several, Back returns to the previous panel.
			if(LayoutCupsule.statuses.Count == 1) {
				LayoutPanel panel = PanelChoice.Instance.Create("character");
				panel.before_node = main_node;
				PanelChoice.Instance.ChangeCurrent(panel);
				PanelChoice.Instance.Remove(this);
			} else {
				PanelChoice.Instance.Back();
			}
			PanelChoice.Instance.PlayBGM("Sounds/ui_bm", 0.3f);
		}
	}
	
	/// <summary>
	/// 1 plays the reveal at full length; 2, set on touch, skips it.
	/// </summary>
	int anim_type;
	
	int time_step {
		get {
			// Multiplier for most durations. With anim_type 2 it is 0, so a term like 0.8f *
			// time_step becomes 0, while fixed parts such as the 0.5f in 0.5f + 0.5f * time_step
			// remain.
			return (anim_type == 2) ? 0 : 1;
		}
	}
	
	IEnumerator anim() {
		DomNode main, rare_box;
		
		anim_type = 1;
		
		// 背景
		AudioSource audio = Sounds.Play("Sounds/capsule2", null);
		main = doc.GetElementById("main");
		anims.Add(new AnimDelegate(0, 1, 0.3f, iTween.EaseType.linear)).SetFunc(delegate(float fval) {
			main.innerStyles.Add("opacity", fval + "");
			return true;
		});
		yield return new WaitForSeconds(0.3f);
		
		// 背景浮上
		DomNode eye_box = doc.GetElementByClassName("eye-box");
		DomNode egg_box = doc.GetElementByClassName("egg-box");
		DomNode shadow_box = doc.GetElementById("egg-shadow-box");
		anims.Add(new AnimDelegate(0, 1, 0.8f * time_step, iTween.EaseType.linear)).SetFunc(delegate(float fval) {
			egg_box.innerStyles.Add("opacity", fval + "");
			shadow_box.innerStyles.Add("opacity", fval + "");
			return true;
		});
		// Both boxes rise from top -20% to 0% (fval 30 to 50, minus 50), with easeOutBack
		// overshooting slightly before settling.
		anims.Add(new AnimDelegate(30, 50, 2.0f * time_step, iTween.EaseType.easeOutBack)).SetFunc(delegate(float fval) {
			egg_box.innerStyles.Add("top", (-50 + fval) + "%");
			eye_box.innerStyles.Add("top", (-50 + fval) + "%");
			return true;
		});
		// The shadow shrinks from 1.5 times its 80 x 24 size down to 80 x 24 as the egg settles.
		anims.Add(new AnimDelegate(1.5f, 1, 2.0f * time_step, iTween.EaseType.easeOutBack)).SetFunc(delegate(float fval) {
			shadow_box.innerStyles.Add("width", 80 * fval + "");
			shadow_box.innerStyles.Add("height", 24 * fval + "");
			return true;
		});
		
		// 取得キャラ画像
		DomNode egg_big = egg_box.GetElementByClassName("egg-big");
		egg_big.innerStyles.Add("visibility", "visible");
		anims.Add(new AnimDelegate(0, 1, 0.5f * time_step, 0.5f * time_step, iTween.EaseType.linear)).SetFunc(delegate(float fval) {
			egg_big.innerStyles.Add("opacity", fval + "");
			return true;
		});
		yield return new WaitForSeconds(1.0f);
		
		// 光背景
		anims.Add(new AnimDelegate(0, 400, 0.5f + 0.5f * time_step, iTween.EaseType.easeOutSine)).SetFunc(delegate(float fval) {
			// 11 + fval is added before the "%" is appended, so the glow grows from 11% to 411%.
			eye_box.innerStyles.Add("width", 11 + fval + "%");
			eye_box.innerStyles.Add("height", 11 + fval + "%");
			return true;
		});
		anims.Add(new AnimDelegate(0, 1, 0.25f + 0.25f * time_step, iTween.EaseType.easeOutQuad)).SetFunc(delegate(float fval) {
			eye_box.innerStyles.Add("opacity", fval + "");
			return true;
		});
		yield return new WaitForSeconds(0.5f);
		
		// レアリティ表示
		DomNode character = doc.GetElementById("detail");
		character.innerStyles.Add("visibility", "visible");
		// The egg and its shadow are removed as soon as the detail node is made visible.
		egg_box.Remove();
		shadow_box.Remove();
		
		audio = Sounds.Play("Sounds/capsule_result", null);
		audio.volume *= 3;
		anims.Add(new AnimDelegate(1, 0, 0 * time_step, 0.5f * time_step, iTween.EaseType.easeInQuad)).SetFunc(delegate(float fval) {
			eye_box.innerStyles.Add("opacity", fval + "");
			return true;
		});
		// Only the full-length reveal pauses here; when skipping, the rarity appears immediately.
		if(anim_type == 1) {
			yield return new WaitForSeconds(0.5f);
		}
		
		rare_box = character.GetElementById("rare-box");
		rare_box.innerStyles.Add("visibility", "visible");
		anims.Add(new AnimDelegate(0, 1, 0 * time_step, 0.2f * time_step, iTween.EaseType.easeInQuad)).SetFunc(delegate(float fval) {
			rare_box.innerStyles.Add("opacity", fval + "");
			return true;
		});
		
		// Maps rarity to one of six "rare-N" layouts: rare 1 to 5 give layouts 0 to 4, and rare 6
		// to 8 give layout 5. Higher rarities are clamped to the last entry, e.g. rare 9 gives
		// index 8, clamped to 7, layout 5.
		int[] rare_nos = new int[] {
			0, 1, 2, 3, 4, 5, 5, 5
		};
		int rare_idx = status.rare - 1;
		if(rare_nos.Length - 1 < rare_idx) {
			rare_idx = rare_nos.Length - 1;
		}
		int rare_no = rare_nos[rare_idx];
		DomNode rare = rare_box.GetElementById("rare-" + rare_no);
		// Removes the five other rarity layouts so only the chosen one stays in the document.
		for(int ii = 0; ii < 6; ii ++) {
			if(rare_no != ii) {
				rare_box.GetElementById("rare-" + ii).Remove();
			}
		}
		NodeList rares = rare.GetElementsByTagName("img");
		
		// Layouts 4 and 5: each image fades in and moves "near" from -200 to 0, staggered by 0.2 s
		// per image, then pulls to -50 in a second pass.
		if(4 <= rare_no) {
			for(int ii = 0; ii < rares.Count; ii ++) {
				DomNode	rarei = rares[ii];
				anims.Add(new AnimDelegate(0, 1, ii * 0.2f * time_step, 1.3f * time_step, iTween.EaseType.linear)).SetFunc(rarei, delegate(object obj, float fval) {
					DomNode noderare = (DomNode) obj;
					noderare.innerStyles.Add("opacity", fval + "");
					return true;
				});
				anims.Add(new AnimDelegate(-200, 0, ii * 0.2f * time_step, 0.8f * time_step, iTween.EaseType.easeInCirc)).SetFunc(rarei, delegate(object obj, float fval) {
					DomNode noderare = (DomNode) obj;
					noderare.innerStyles.Add("near", fval + "");
					return true;
				});
			}
			// Waits for the staggered tweens. With 3 images at normal speed this is 0.5 + (0.3 +
			// 0.6) = 1.4 s; when skipping it is 0.5 s.
			yield return new WaitForSeconds(0.5f + (0.3f + rares.Count * 0.2f) * time_step);
			for(int ii = 0; ii < rares.Count; ii ++) {
				DomNode rarei = rares[ii];
				anims.Add(new AnimDelegate(0, -50, ii * 0.2f * time_step, 0.3f * time_step, iTween.EaseType.easeOutBack)).SetFunc(rarei, delegate(object obj, float fval) {
					DomNode noderare = (DomNode) obj;
					noderare.innerStyles.Add("near", fval + "");
					return true;
				});
			}
			yield return new WaitForSeconds(0.5f + (0.3f + rares.Count * 0.2f) * time_step);
		} else if(2 <= rare_no) {
			float rare_left = rare.GetStyle("left").fval;
			anims.Add(new AnimDelegate(rare_left + 300, rare_left, 1.5f * time_step, iTween.EaseType.easeOutElastic)).SetFunc(delegate(float fval) {
				rare.innerStyles.Add("left", fval + "");
				return true;
			});
			for(int ii = 0; ii < rares.Count; ii ++) {
				DomNode rarei = rares[ii];
				anims.Add(new AnimDelegate(0, 1, ii * 0.2f * time_step, 0.3f * time_step, iTween.EaseType.linear)).SetFunc(rarei, delegate(object obj, float fval) {
					DomNode noderare = (DomNode) obj;
					noderare.innerStyles.Add("opacity", fval + "");
					return true;
				});
				// The styled top is stored on the node first, so both ends of the tween come from
				// the untouched layout.
				rarei["t"] = rarei.GetStyle("top").fval;
				anims.Add(new AnimDelegate((float) rarei["t"] + 100, (float) rarei["t"], ii * 0.2f * time_step, 0.8f * time_step, iTween.EaseType.easeOutBack)).SetFunc(rarei, delegate(object obj, float fval) {
					DomNode noderare = (DomNode) obj;
					noderare.innerStyles.Add("top", fval + "");
					return true;
				});
			}
			yield return new WaitForSeconds(0.5f + 1.5f * time_step);
		} else {
			for(int ii = 0; ii < rares.Count; ii ++) {
				DomNode rarei = rares[ii];
				anims.Add(new AnimDelegate(0, 1, ii * 0.2f * time_step, 0.3f * time_step, iTween.EaseType.linear)).SetFunc(rarei, delegate(object obj, float fval) {
					DomNode noderare = (DomNode) obj;
					noderare.innerStyles.Add("opacity", fval + "");
					return true;
				});
				if(rare_no == 1) {
					rarei["t"] = rarei.GetStyle("top").fval;
					anims.Add(new AnimDelegate((float) rarei["t"] - 100, (float) rarei["t"], ii * 0.2f * time_step, 0.8f * time_step, iTween.EaseType.easeOutBounce)).SetFunc(rarei, delegate(object obj, float fval) {
						DomNode noderare = (DomNode) obj;
						noderare.innerStyles.Add("top", fval + "");
						return true;
					});
				}
			}
			yield return new WaitForSeconds(0.5f + 1.5f * time_step);
		}
		
		// Fades the whole panel out over 0.1 s before go_detail switches panels.
		iTween.FadeTo(gameObject, iTween.Hash("alpha", 0, "time", 0.1f));
		yield return new WaitForSeconds(0.1f);
	}
	
	/// <summary>
	/// A touch switches to skip mode only for tweens created after it, then passes the touch on to
	/// the base class.
	/// </summary>
	protected override bool OnTouch(XmlLayout.DomNode node, TouchSide.Event evt) {
		Debug.Log("OnTouch");
		anim_type = 2;
		return base.OnTouch(node, evt);
	}
}
