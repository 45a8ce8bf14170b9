/*
 * Plays the combining animation around the drawn result, then logs the change, adds the result to
 * the owned characters and moves to the character panel. The result and materials come from
 * LayoutCharacterCompose's static fields.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XmlLayout;
using Values = GLog.Values;

public class LayoutCharacterComposeSum : LayoutCharacterSum {
	public List<Status.ComposeStatus> composes {
		get {
			return LayoutCharacterCompose.composes;
		}
	}
	/// <summary>
	/// Returns null when no result was drawn (selected_compose_idx is −1).
	/// </summary>
	public override Status status {
		get {
			if (LayoutCharacterCompose.selected_compose_idx < 0) {
				return null;
			}
			return LayoutCharacterCompose.composes [LayoutCharacterCompose.selected_compose_idx].status;
		}
	}

	protected override void OnLoad ()
	{
		base.OnLoad ();
		// Clears the experience gain and marks the main node as a combining result.
		main_node ["add_exp"] = null;
		main_node ["compose"] = true;
	}

	protected override IEnumerator anim ()
	{
		yield return 0;
		var img_size = main_character.renderer.bounds.size;
		var pos = main_character.position;
		main_character.position = pos;
		// The centre is the character's position moved down by half the sprite's height and right
		// by half its width. sub_lpos is half a material node's size, used to place each node by
		// its middle.
		center = main_character.position + Vector3.up * -img_size.y / 2 + Vector3.right * img_size.x / 2;
		var sub_size = sub_characters [0].GetComponent<DomNode> ().cache.spacedSize;
		var sub_lpos = new Vector3 (sub_size.x, -sub_size.y, sub_size.z) / 2;
		float cr = 3f;
		int len = sub_characters.Count;
		// This is integer division, so the spacing is whole degrees. Three materials sit 120°
		// apart, and seven sit 51° apart.
		float pd = 360 / len;
		float sum_d = 0;
		foreach (var sub in sub_characters) {
			var circle_pos = Quaternion.Euler (Vector3.forward * sum_d) * Vector3.up * cr;
			iTween.MoveTo (sub.gameObject,
			               iTween.Hash ("position", center + circle_pos - sub_lpos,
			             "time", 0.5f,
			             "easetype", iTween.EaseType.easeOutCirc));
			sum_d += pd;
		}

		
		
		var audio = Sounds.Play ("Sounds/character_compose");
		audio.volume *= 3;
		
		
		LoadEffect("PanelEffects/HOTOnCharacterBase", center, this.main_character.renderer.sortingOrder - 1);
		
		yield return new WaitForSeconds(0.5f);
		
		Transform center_effect = null;
		Transform flush_effect = null;

		foreach (var sub in sub_characters) {
			iTween.FadeTo(sub.gameObject, iTween.Hash(
			            "alpha", 0,
			            "delay", 2f,
			            "time", 1f,
			            "easetype", iTween.EaseType.linear));
		}
		
		// Over 3 seconds the ring turns 1800° (five turns) and shrinks from radius 3 to 0.25, both
		// with cubic ease-in. The ground aura is added once, after 0.5 s. The materials fade out
		// from 2 s to 3 s because of the fade started above.
		var time = 0f;
		while (true) {
			time += Time.deltaTime;
			var time_per = time / 3;
			sum_d = iTween.GetEasingFunction(iTween.EaseType.easeInCubic)(0, 360*5, time_per);
			cr = iTween.GetEasingFunction(iTween.EaseType.easeInCubic)(3f, 0.25f, time_per);

			foreach (var sub in sub_characters) {
				var circle_pos = Quaternion.Euler (Vector3.forward * sum_d) * Vector3.up * cr;
				sub.position = center + circle_pos - sub_lpos;
				sum_d += pd;
			}
			if (1 <= time_per) {
				break;
			}
			if (0.5f < time && !center_effect) {
				center_effect = LoadEffect("PanelEffects/CFXM_GroundAura", center, this.main_character.renderer.sortingOrder - 1);
			}
			yield return 0;
		}

		if (!flush_effect) {
			// The flash is sorted one above the character, while the earlier effects sit one below
			// it.
			flush_effect = LoadEffect("PanelEffects/CFXM_Flash", center, this.main_character.renderer.sortingOrder + 1);
			
		}
		
		main_node.innerStyles.Add ("texture-color", "white");
		// The result starts fully transparent and fades in to full alpha over 0.3 s.
		iTween.FadeUpdate( main_node.gameObject, 0, 0);
		iTween.FadeTo(main_node.gameObject, iTween.Hash(
			            "alpha", 1,
			            "time", 0.3f));

		// All entries share one timestamp. The result is logged with vec 1, and each material that
		// is not null is logged with vec −1.
		var utc = Values.utc;
		var logs = new List<Values>();
		{
			Values vals = Values.Hash ("code", status.code,
		                       "no", status.no,
		                       "exp", status.exp,
		                       "lv", status.lv,
		                       "reason", "compose");
			logs.Add (Values.Hash ("type", "character",
		                       "vec", 1,
		                       "vals", vals,
		                       "time", utc));
		}
		
		foreach (var sub in LayoutCharacterUp.add_statuses) {
			if (sub == null) {
				continue;
			}
			Values vals = Values.Hash ("code", sub.code,
			                       "no", sub.no,
			                       "exp", sub.exp,
			                       "lv", sub.lv,
			                       "reason", "compose");
			logs.Add (Values.Hash ("type", "character",
			                       "vec", -1,
			                       "vals", vals,
			                       "time", utc));
		}
		Values values = new Values ();
		values.path = "log.xml";
		values.Add ("logs", logs);
		values.Send ();
		// The result is added to the owned list before FinishSelect(0) ends the selection.
		Data.statuses.Add (status);
		LayoutCharacterUp.FinishSelect (0);
		yield return new WaitForSeconds(2f);

		var panel = PanelChoice.Instance.Create ("character");
		panel.before_node = main_node;
		PanelChoice.Instance.ChangeCurrent (panel);
		PanelChoice.Instance.Remove (this);
	}
	Transform LoadEffect(string effect_path, Vector3 center, int order)
	{
		// Every child renderer gets the given sorting order, which puts the effect in front of or
		// behind the character.
		var obj = (GameObject)GameObject.Instantiate(Resources.Load(effect_path));
		obj.transform.position = center;
		foreach (var ren in obj.GetComponentsInChildren<Renderer>()) {
			ren.sortingOrder = order;
		}
		return obj.transform;

	}
}
