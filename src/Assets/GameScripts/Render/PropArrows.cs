/*
 * Shows, for each monster in turn, arrows between it and every party character whose property
 * matchup with it is 2 or 1.5, each labelled with its multiplier, and then removes itself. Start
 * runs Make to completion, waits two seconds and destroys the whole object. For one monster, Make
 * first records each character's strong and weak multipliers, then spawns one arrow per entry,
 * pausing a second after each before fading it out with fade_to. Labels are turned to the camera
 * each frame by text_look or text_look2 until they are destroyed along with their arrow.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class PropArrows : MonoBehaviour {
	public Transform varrow;
	public Transform vtext;
	IEnumerator Start () {
	
		// Yielding on the nested coroutine holds Start here until every arrow for every monster
		// has been spawned.
		yield return StartCoroutine ("Make");
		
		yield return new WaitForSeconds (2f);
		Destroy (gameObject);
	
	}
	/// <summary>
	/// Ramps alpha linearly from 0.7 to 0 over one second on every renderer under comp, then
	/// destroys comp's object; at half a second alpha is 0.35. The label is parented under the
	/// arrow, so it fades and is destroyed with it.
	/// </summary>
	IEnumerator fade_to (Component comp) {
		
		float alpha_from = 0.7f;
		float alpha_to = 0;
		float alpha = 1f;
		float timer = 0;
		float alpha_timer = 1;
		
		Renderer[] rends = comp.GetComponentsInChildren<Renderer>();
		
		while(true) {
			
			alpha = (alpha_to - alpha_from) * timer / alpha_timer + alpha_from;
			
			foreach (Renderer rend in rends) {
				
				// Renderers destroyed in the meantime are skipped.
				if ( ! rend) continue;
				MeshHelper mh = MeshHelper.Attach (rend);
				mh.SetAlpha (alpha);
				
			}
			
			timer += Time.deltaTime;
			
			if (alpha_timer <= timer) break;
			yield return 0;
			
		}
		
		Destroy (comp.gameObject);
		
	}
	IEnumerator Make () {
		
		foreach (StatusOwner monster_owner in Places.Instance.monsters) {
			
			Status monster_status = monster_owner.status;
			
			// Keyed by the character's index in Characters.Instance.characters; only multipliers
			// of exactly 2 or 1.5 are stored, and any other PropBias result leaves no entry.
			Dictionary<int, float> strongs = new Dictionary<int, float> ();
			Dictionary<int, float> weaks = new Dictionary<int, float> ();
			
			int ccnt = 0;
			
			foreach (StatusOwner character_owner in Characters.Instance.characters) {
				
				Status character_status = character_owner.status;
				
				// strong is the character's property against the monster's; the swapped call below
				// gives weak, the monster's against the character's.
				float prop_bias = Status.PropBias (character_status.prop, monster_status.prop);
				float strong = 0;
				float weak = 0;
				
				if (prop_bias == 2) {
					
					strong = prop_bias;
					
				} else if (prop_bias == 1.5f) {
					
					strong = prop_bias;
					
				}
				
				prop_bias = Status.PropBias (monster_status.prop, character_status.prop);
				if (prop_bias == 2) {
					weak = prop_bias;
				} else if (prop_bias == 1.5f) {
					weak = prop_bias;
				}
				
				if (strong != 0) strongs[ccnt]  = strong;
				if (weak != 0) weaks[ccnt] = weak;
				
				ccnt++;
				
			}
			
			// len counts every arrow this monster will get, so acnt - (len - 1)/2 spreads them
			// evenly around the monster: with len 3 the offsets are -1, 0 and 1, times 0.1.
			int len = strongs.Count + weaks.Count;
			ccnt = 0;
			int acnt = 0;
			foreach (StatusOwner character_owner in Characters.Instance.characters) {
				
				Status character_status = character_owner.status;
				
				MonsterCharacter mc = monster_owner.GetComponentInChildren<MonsterCharacter>();
				
				float strong = 0;
				float weak = 0;
				
				// TryGetValue leaves 0 when the character has no entry, which skips the matching
				// branch below.
				strongs.TryGetValue (ccnt, out strong);
				weaks.TryGetValue (ccnt, out weak);
				
				Transform tstrong = null; Transform tweak = null;
				
				float characters_in_x = (float)ccnt - (Party.CHARACTER_NUM - 1)/2f;
				
				if (strong != 0) {
					
					// Offsets the arrow on the character by the two multipliers: strong 2 with no
					// weak gives 1 - 0.5 = 0.5; strong 2 with weak 1.5 gives 1 - 1.25 = -0.25,
					// while the weak arrow gets 2 + 0.75 - 1.25 = 1.5, keeping the two apart.
					float character_in_x = strong/2f - (strong + weak - 1)/2f;
					float monster_in_x = (float)acnt - (len - 1)/2f;
					
					tstrong = (Transform)Instantiate (varrow);
					tstrong.parent = transform;
					PropArrow arrow = tstrong.GetComponent<PropArrow>();
					arrow.color = Status.PropertyColor (character_status.prop);
					// Width grows with the cube of the multiplier: 2 gives 1.6 and 1.5 gives
					// 0.675.
					arrow.width = strong*strong*strong*0.2f;
					arrow.start_target = mc.transform;
					arrow.start_target_diff = new Vector3 (monster_in_x*0.1f, 0.7f, 0);
					arrow.end_target = character_owner.transform;
					arrow.end_target_diff = new Vector3(character_in_x*0.2f, 1f, 0.5f);
					tstrong.position = arrow.end_target.position + arrow.end_target_diff;
					arrow.anim_speed = 5;
					
					acnt++;
					
					
					Transform bias = (Transform)Instantiate (vtext);
					Word word = bias.GetComponent<Word>();
					
					word.text = "x"+strong;
					word.color = Status.PropertyColor (character_status.prop);
					word.color.a = 0.7f;
					
					word.outlineColor = Status.PropertyOutlineColor (character_status.prop);
					
					bias.parent = tstrong;
					bias.localPosition = new Vector3 (0 ,0.2f,1);
					
					// StartCoroutine by name passes only one argument, so the arrow and label are
					// packed into an array.
					StartCoroutine ("text_look2", new object[]{arrow, bias});
					
					
					
					// Arrows appear one at a time, and each fade starts only after this pause.
					yield return new WaitForSeconds (1f);
					
					StartCoroutine ("fade_to", tstrong);
					StartCoroutine ("fade_to", arrow);
					
				}
				
				// The weak arrow points the other way, from the character to the monster, and is
				// coloured by the monster's property.
				if (weak != 0) {
					
					float character_in_x = strong + weak/2f - (strong + weak - 1)/2f;
					float monster_in_x = (float)acnt - (len - 1)/2f;
					
					tweak = (Transform)Instantiate (varrow);
					tweak.parent = transform;
					tweak.localPosition = new Vector3 (characters_in_x*1f + character_in_x*0.2f, 1.2f, -0.5f);
					PropArrow arrow = tweak.GetComponent<PropArrow>();
					arrow.color = Status.PropertyColor (monster_status.prop);
					arrow.width = weak*weak*weak*0.2f;
					arrow.start_target = character_owner.transform;
					arrow.start_target_diff = new Vector3(character_in_x*0.2f, 1f, 0.5f);
					arrow.end_target = mc.transform;
					arrow.end_target_diff = new Vector3 (monster_in_x*0.1f, 0.5f, 0);
					tweak.position = arrow.end_target.position + arrow.end_target_diff;
					arrow.anim_speed = 5;
					
					acnt++;
					
					Transform bias = (Transform)Instantiate (vtext);
					Word word = bias.GetComponent<Word>();
					
					word.text = "x"+weak;
					word.color = Status.PropertyColor (monster_status.prop);
					word.color.a = 0.7f;
					word.outlineColor = Status.PropertyOutlineColor (monster_status.prop);
					
					bias.parent = tweak;
					bias.localPosition = new Vector3 (0 ,0.2f,1);
					
					StartCoroutine ("text_look", bias);
					
					
					yield return new WaitForSeconds (1f);
					
					StartCoroutine ("fade_to", tweak);
					StartCoroutine ("fade_to", arrow);
					
				}
				
				ccnt++;
				
			}
			
		}
		
	}
	/// <summary>
	/// Ends once the label has been destroyed with its arrow.
	/// </summary>
	IEnumerator text_look (Transform bias) {
		
		while (true) {
			
			if ( ! bias) break;
			bias.eulerAngles = Camera.main.transform.eulerAngles;
			yield return 0;
		}
		
	}
	/// <summary>
	/// Like text_look, but also pins the label to the arrow's end point, easing its offset from z =
	/// 0 toward the spawned local position at five times the frame time per frame.
	/// </summary>
	IEnumerator text_look2 (object[] objs) {
		
		PropArrow arrow = (PropArrow)objs[0];
		Transform bias = (Transform)objs[1];
		
		Vector3 lpos = bias.localPosition;
		Vector3 spos = lpos;
		spos.z = 0;
		
		while (true) {
			
			if ( ! bias) break;
			
			bias.eulerAngles = Camera.main.transform.eulerAngles;
			
			spos = Vector3.Lerp (spos, lpos, Time.deltaTime*5);
			bias.position = arrow.end_target.position +
							arrow.end_target_diff +
							spos;
			
			yield return 0;
		}
		
	}
}
