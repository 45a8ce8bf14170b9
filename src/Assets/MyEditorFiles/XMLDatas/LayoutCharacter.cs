/*
 * Shows the details of the Status held in before_node["character"] and animates an experience gain
 * passed in from a previous panel. SetCharacterDetail fills icons, the character image with shadow
 * and background effects, texts, stat values, the experience bar, skills and growth icons. When
 * before_node carries add_exp, exp_up counts the experience up frame by frame while check_level_up
 * pops the level-up element on each level change; a touch skips to the end. OnDelete completes a
 * pending gain once: it fixes the final experience, sends a compose log and reports to
 * LayoutCharacterUp.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
 
// Show Character detail data

public class LayoutCharacter : LayoutMenu
{
	// show status
	public virtual Status status{ get{ return (Status)before_node["character"]; } }
	
	// reload layout when back
	public override bool back_reload{ get{
		// The layout is rebuilt on return only when this panel was opened with an experience gain,
		// a compose or a capsule result.
		return (before_node["add_exp"] != null || before_node["compose"] != null || before_node["capsuled"] != null); 
	} }
	
	// anime experience value
	private int first_exp;
	/// <summary>
	/// last_exp is where the gain ends; character_num sets roughly how many seconds the count-up
	/// lasts.
	/// </summary>
	private int last_exp;
	private int character_num;
	/// <summary>
	/// 1 while exp_up counts normally, 2 once a touch asks it to jump to last_exp.
	/// </summary>
	private int exp_up_type;
	/// <summary>
	/// Stays true unless a gain is pending, so OnDelete completes each gain at most once.
	/// </summary>
	private bool exp_up_finish = true;

	// Callback when loading is finished
	protected override void OnLoad()
	{
		base.OnLoad();
		
		SetCharacterDetail(doc, status);
		
		if(before_node && before_node["add_exp"] != null){
			first_exp = status.exp;
			last_exp = first_exp + (int)before_node["add_exp"];
			character_num = (int)before_node["add_status_num"];
			
			exp_up_finish = false;
			StartCoroutine("exp_up");
		}
	}
	
	// Callback when finish animation and set alpha
	protected override void OnReady()
	{
		base.OnReady();
		StartCoroutine("check_level_up");
		
		// The exact type check keeps subclasses from marking the status as shown or hiding the new
		// mark on the line it was opened from.
		if(status != null && this.GetType() == typeof(LayoutCharacter)){
			if(!status.shown && before_node){
				XmlLayout.DomNode mark_new = before_node.GetElementByClassName("new");
				if(mark_new){
					mark_new.innerStyles.Add("existence", "nil");
				}
			}
			
			status.shown = true;
		}
		
		if(!(this is LayoutCupsuleResult) && Tutorial.Instance.seek == Tutorial.SeekNo.Capsule5){
			Tutorial.Instance.SetCapsuleCharacter(status);
			Tutorial.Instance.NextSeek();
		}
	}
	
	// anime experience
	private System.Collections.IEnumerator exp_up()
	{
		exp_up_type = 1;
		XmlLayout.NodeList state_vals = doc.GetElementsBySelector(".state-value");

		doc.GetElementsBySelector("#state-exp-box .bar-box")[0].GetComponent<LayoutBar>().anime_flag = false;
		yield return new WaitForSeconds(0.5f);
		
		AudioSource audio = Sounds.Play("Sounds/exp_up", transform);
		audio.loop = true;
		int add_exp = (int)before_node["add_exp"];
		int exp = first_exp;
		while(status.exp < last_exp){
			yield return 0;
			
			// Each frame adds add_exp times deltaTime over character_num, rounded up and at least
			// 1, so the gain takes about character_num seconds: 600, 0.016 and 2 give 4.8, so 5
			// per frame.
			int frame_exp = Mathf.CeilToInt(add_exp * Time.deltaTime * 1.0f / character_num);
			if(frame_exp < 1){
				frame_exp = 1;
			}
			
			exp += frame_exp;
			// Overshoot is clamped, and type 2 jumps to last_exp in one step; the maximum level
			// also ends the count.
			if(last_exp < exp || exp_up_type == 2){
				exp = last_exp;
			}
			
			status.exp = exp;
			RenderStateVal(state_vals, status);

			if(status.is_max_lv){
				break;
			}
		}
		
		audio.loop = false;
		
		// Ending the count calls OnDelete directly, completing the gain before the panel is left.
		OnDelete();
	}
	
	// is leveled up
	private System.Collections.IEnumerator check_level_up()
	{
		XmlLayout.DomNode level_up = doc.GetElementByClassName("level-up");
		if(!level_up || status == null){
			yield break;
		}
	
		int old_lv = status.lv;
		// The element stays hidden until the level first changes; its styled height is read once
		// as the pop target.
		level_up.innerStyles.Add("existence", "nil");
		XmlLayout.StyleValue sval_w = level_up.GetStyle("width");
		XmlLayout.StyleValue sval_h = level_up.GetStyle("height");
		
		XmlLayout.AnimDelegate anim_w = null;
		XmlLayout.AnimDelegate anim_h = null;
		
		// Polls every frame for the panel's lifetime, so each level gained during exp_up triggers
		// its own pop.
		while(true){
			yield return 0;
			
			if(old_lv != status.lv){
				level_up.innerStyles.Add("existence", "exist"); // level_upバグのため
				
				AudioSource audio = Sounds.Play("Sounds/level_up", transform);
				audio.volume *= 5;
				
				if(anim_w != null){
					anims.Remove(anim_w);
				}
				
				if(anim_h != null){
					anims.Remove(anim_h);
				}

				// The height grows from a tenth of its styled value to the full value in 0.5
				// seconds.
				anim_h = anims.Add(new XmlLayout.AnimDelegate(sval_h.fval/10, sval_h.fval, 0, 0.5f, iTween.EaseType.easeOutBack))
					.SetFunc(delegate(float fval){
				        level_up.innerStyles.Add("height", fval.ToString());
				        return true;
				});
				
				old_lv = status.lv;
			}
		}
	}
	
	// touch event
	protected override bool OnTouch(XmlLayout.DomNode node, TouchSide.Event evt)
	{
		// Any touch asks a running exp_up to finish on its next frame.
		exp_up_type = 2;
		return base.OnTouch(node, evt);
	}
	
	// delete
	public override void OnDelete()
	{
		// A call from exp_up and a later call on removal thus log and report only once.
		if(!exp_up_finish){
			StopCoroutine("exp_up");
			status.exp = last_exp;
			
			string now_str = GLog.Values.utc;
			List<GLog.Values> logs = new List<GLog.Values>();
			// One entry with vec 0 describes the raised character; each non-null status in
			// LayoutCharacterUp.add_statuses adds one with vec -1, all under one UTC time, sent
			// together to log.xml.
			GLog.Values vals = GLog.Values.Hash("code", status.code, "no", status.no, "exp", status.exp, "lv", status.lv, "reason", "compose");
			logs.Add(GLog.Values.Hash("type", "character", "vec", 0, "vals", vals, "time", now_str));
			foreach(Status add_status in LayoutCharacterUp.add_statuses){
				if(add_status == null){
					continue;
				}
				
				vals = GLog.Values.Hash("code", add_status.code, "no", add_status.no, "exp", add_status.exp, "lv", add_status.lv, "reason", "compose");
				logs.Add(GLog.Values.Hash("type", "character", "vec", -1, "vals", vals, "time", now_str));
			}
			
			GLog.Values log = new GLog.Values();
			log.path = "log.xml";
			log.Add("logs", logs);
			log.Send();
			
			LayoutCharacterUp.FinishSelect(last_exp);
			exp_up_finish = true;
			
			if(Tutorial.Instance.seek == Tutorial.SeekNo.PowerUpList6){
				Tutorial.Instance.NextSeek();
			}
		}
	}
	
	// set character datas
	public static void SetCharacterDetail(XmlLayout.DomNode node, Status status)
	{
		if(status == null){
			return;
		}
		
		// base icon
		XmlLayout.DomNode base_icon = node.GetElementById("base-icon");
		if(base_icon){
			LayoutCharacterList.SetCharacterLine(base_icon, status);
		}
		
		// icon
		XmlLayout.DomNode detail_icon = node.GetElementById("detail-icon");
		if(detail_icon){
			detail_icon.attributes["src"] = "propicon:"+(int)status.prop;
			XmlLayout.DomText prop_text = (XmlLayout.DomText)node.GetElementById("prop-text");
			prop_text.text = Status.PropertyName(status.prop)+"属性";
			XmlLayout.DomText kind_text = (XmlLayout.DomText)node.GetElementById("kind-text");
			kind_text.text = status.kind_name;
		}
			
		// rare icon
		XmlLayout.DomNode rare_icon = node.GetElementById("rare-icon");
		if(rare_icon){
			rare_icon.attributes["src"] = "rareicon:"+status.rare;
		}

		// texture
		XmlLayout.DomNode detail_img = node.GetElementById("detail-img");
		if(detail_img){
			float dom_h = detail_img.GetStyle("height").Get(0);	// 親要素より大きい場合親要素を伸ばすので保存
			float prnt_h = detail_img.parent.GetStyle("height").Get(0);

			detail_img.attributes["src"] = "character:"+status.no;
			detail_img.innerStyles.Add("width", status.texture_w+"");
			detail_img.innerStyles.Add("height", status.texture_h+"");
			// Centres the image in a 480-wide area: a texture 300 wide gets left 90.
			detail_img.innerStyles.Add("left", (480-status.texture_w)/2+"");	// centering
			
			float new_prnt_h = prnt_h;
			// An upper image raises its parent to at least texture height plus 60 (380 on a 400
			// parent gives 440); a middle image moves down half its height; a taller bottom image
			// is pushed down by the overflow (360 in 300 gives -60).
			if(detail_img.HasClass("detail-upper")){	// is upper image
				if(new_prnt_h < status.texture_h+60){
					new_prnt_h = status.texture_h+60;
				}
				
				detail_img.parent.innerStyles.Add("height", new_prnt_h.ToString());
			}else if(detail_img.HasClass("detail-middle")){
				detail_img.innerStyles.Add("bottom", (-status.texture_h/2).ToString());
			}else{	// bottom image
				if(new_prnt_h < status.texture_h){
					detail_img.innerStyles.Add("bottom", (-(status.texture_h-new_prnt_h)).ToString());
				}
			}
			
			// shadow
			XmlLayout.DomNode detail_shadow = node.GetElementById("detail-shadow");
			if(detail_shadow){
				float shadow_h = detail_shadow.size.y;
				// The shadow keeps its aspect ratio at 1.1 times the texture width, so 200 gives
				// width 220 and left 130, and its vertical middle sits 20 above the parent height.
				float shadow_asp = (detail_shadow.size.y / detail_shadow.size.x);
				detail_shadow.innerStyles.Add("width", (status.texture_w*1.1f)+"");
				detail_shadow.innerStyles.Add("height", (shadow_asp*status.texture_w*1.1f)+"");
				detail_shadow.innerStyles.Add("left", ((480-status.texture_w*1.1f)/2)+"");	// centering
				detail_shadow.innerStyles.Add("top", (new_prnt_h - 20 - shadow_asp*status.texture_w*1.1f / 2)+"");
			}
			
			if(detail_img.HasClass("detail-back")){
				int[] DETAIL_TABLE = {
					-1, -1, 1, 2, 4, 8,
					10, 12, 
				};
				
				// Rarity picks an entry, clamped to the last one; a negative entry adds nothing,
				// otherwise each set bit of the lowest four loads DetailBacks/ plus the property
				// name and bit, so 6 would load bits 1 and 2.
				int detail_idx = status.rare-1;
				if(DETAIL_TABLE.Length-1 < detail_idx){
					detail_idx = DETAIL_TABLE.Length-1;
				}
				
				int detail_val = DETAIL_TABLE[detail_idx];
				string prop_str = status.prop.ToString();
				
				if(0 <= detail_val){
					for(int bit = 0; bit < 4; bit++){
						if((detail_val & (1 << bit)) != 0){
							GameObject detail_object = (GameObject)Instantiate(Resources.Load("DetailBacks/"+prop_str+bit));
							if(detail_object){
								detail_object.transform.parent = detail_img.transform;
								// Each effect sits at the image's horizontal centre and lower
								// edge, drawn at the image's sorting order.
								detail_object.transform.localPosition = new Vector3(detail_img.size.x/2, -detail_img.size.y, 0.0f);
								detail_object.transform.localEulerAngles = Vector3.zero;
								
								Renderer[] renderers = detail_object.GetComponentsInChildren<Renderer>();
								foreach(Renderer renderer in renderers){
									renderer.sortingOrder = (int)detail_img.cache.order;
								}
							}
						}
					}
				}
			}
		}
		
		// title
		XmlLayout.DomText title = (XmlLayout.DomText)node.GetElementById("title-text");
		if(title){
			title.text = status.name;
		}
		
		// note
		XmlLayout.DomText note = (XmlLayout.DomText)node.GetElementById("note-text");
		if(note){
			note.text = status.note;
		}

		// status values
		XmlLayout.NodeList state_vals = node.GetElementsBySelector(".state-value");
		if(state_vals){
			RenderStateVal(state_vals, status);
			
			// status exp bar
			LayoutBar bar = node.GetElementsBySelector("#state-exp-box .bar-box")[0].gameObject.AddComponent<LayoutBar>();
			// At the maximum level the bar shows its own label and stays full; otherwise the hooks
			// return null and the given fraction.
			bar.SetTextHook(delegate(float now, float max){
				if(status.is_max_lv){
					return "Lv.最大";
				}
				
				return null;
			});
			
			bar.SetPerHook(delegate(float per){
				if(status.is_max_lv){
					return 1.0f;
				}
				
				return per;
			});
			
			bar.SetStatus(status, "exp_in_lv", "max_exp_in_lv");
		}

		// skills
		XmlLayout.DomNode skill_box = node.GetElementById("skill-box");
		if(skill_box){
			XmlLayout.NodeList skill_titles = skill_box.GetElementsByClassName("skill-title");
			XmlLayout.NodeList skill_notes = skill_box.GetElementsByClassName("skill-note");
			
			// The first skill title and note hold the active skill, the second the passive one; a
			// missing skill shows なし with an empty note.
			if(status.active_skill != null){
				((XmlLayout.DomText)skill_titles[0]).text = status.active_skill.name;
				((XmlLayout.DomText)skill_notes[0]).text = status.active_skill.note;
			}else{
				((XmlLayout.DomText)skill_titles[0]).text = "なし";
				((XmlLayout.DomText)skill_notes[0]).text = string.Empty;
			}
			
			if(status.passive_skill != null){
				((XmlLayout.DomText)skill_titles[1]).text = status.passive_skill.name;
				((XmlLayout.DomText)skill_notes[1]).text = status.passive_skill.note;
			}else{
				((XmlLayout.DomText)skill_titles[1]).text = "なし";
				((XmlLayout.DomText)skill_notes[1]).text = string.Empty;
			}
		}
		
		// status chart icons
		XmlLayout.NodeList ease_icons = node.GetElementsByClassName("status-ease");
		// Only the first four growth icons are set, from the kind's hpt, atkt, deft and lukt
		// values in that order.
		for(int idx = 0; idx < ease_icons.Count; idx++){
			XmlLayout.DomNode ease_icon = ease_icons[idx];
			
			switch(idx){
			case 0:
				ease_icon.attributes["src"] = "statusease:"+status.kind["hpt"];
				break;
			case 1:
				ease_icon.attributes["src"] = "statusease:"+status.kind["atkt"];
				break;
			case 2:
				ease_icon.attributes["src"] = "statusease:"+status.kind["deft"];
				break;
			case 3:
				ease_icon.attributes["src"] = "statusease:"+status.kind["lukt"];
				break;
			}
		}
	}
	
	// render status values
	private static void RenderStateVal(XmlLayout.NodeList state_vals, Status status)
	{
		// Fills eight .state-value texts by position: lv with max_lv, exp, max_hp, max_sp, cost,
		// atk, def and luk, so the layout must keep that order.
		if(state_vals){
			((XmlLayout.DomText)state_vals[0]).Format(status.lv, status.max_lv);
			((XmlLayout.DomText)state_vals[1]).Format(status.exp);
			((XmlLayout.DomText)state_vals[2]).Format(status.max_hp);
			((XmlLayout.DomText)state_vals[3]).Format(status.max_sp);
			((XmlLayout.DomText)state_vals[4]).Format(status.cost);
			((XmlLayout.DomText)state_vals[5]).Format(status.atk);
			((XmlLayout.DomText)state_vals[6]).Format(status.def);
			((XmlLayout.DomText)state_vals[7]).Format(status.luk);
		}
	}
}
