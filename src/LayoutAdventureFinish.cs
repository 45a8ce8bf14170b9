/*
 * Shows the party members who finished a quest and animates their experience gain, then the
 * player's. OnReady keeps each party member whose code is non-zero, records each one's target
 * experience (stored exp plus the rounded-up pending vexp), and builds one line per member through
 * SetLine. The exp_up coroutine fills the members' experience toward those targets frame by frame,
 * then starts player_exp_up, which does the same for the player and finally calls OnDelete.
 * OnDelete writes the final values and sends the log only once, guarded by exp_up_finish, so
 * leaving the panel early still commits the gains.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// クエストクリア時のキャラクターの紹介。
/// </summary>
public class LayoutAdventureFinish : LayoutPanel {
	public LayoutAdventureFinish() {
	}
	protected override void OnLoad() {
		base.OnLoad();

		LayoutHeaderStage hs = transform.parent.GetComponentInChildren<LayoutHeaderStage>();
		if(hs) {
			hs.ChangeHeader();
		}
	}

	/// <summary>
	/// Members shown in the lines; the index into this list is also the index into last_exps,
	/// old_lvs, level_ups and lv_nodes.
	/// </summary>
	private List<Status> statuses;
	private int[] last_exps;
	private int last_exp;
	private XmlLayout.StyleValue level_up_sval_w;
	private XmlLayout.StyleValue level_up_sval_h;
	private bool exp_up_finish;
	private XmlLayout.NodeList level_ups = new XmlLayout.NodeList();
	/// <summary>
	/// Two animation slots per member, at i*2 and i*2+1; the second holds the level-up badge's
	/// height animation.
	/// </summary>
	private List<XmlLayout.AnimDelegate> lv_anims = new List<XmlLayout.AnimDelegate>();
	/// <summary>
	/// Level last seen for each member, so exp_up can detect a level change on a single frame.
	/// </summary>
	private List<int> old_lvs = new List<int>();
	private XmlLayout.NodeList lv_nodes = new XmlLayout.NodeList();
	protected override void OnReady() {
		base.OnReady();
		XmlLayout.DomNode line_box = doc.GetElementByClassName("line-box");
		if(line_box) {
			statuses = new List<Status>();
			foreach(Status member in Data.party) {
				if(member != null && member.code != 0) {
					statuses.Add(member);
				}
			}

			last_exps = new int[statuses.Count];
			for(int i = 0; i < statuses.Count; i++) {
				// Target value, for example exp 100 and vexp 12.3 gives 100 + 13 = 113.
				last_exps[i] = statuses[i].exp + Mathf.CeilToInt(statuses[i].vexp);
			}

			var sl = Liner(".line-box", ".line", statuses);
			sl.show_margin = 1;
		}

		last_exp = Data.player.exp + Mathf.CeilToInt(Data.player.vexp);

		// Started after the lines are built, because exp_up reads statuses and the per-line lists.
		StartCoroutine("exp_up");
	}

	private IEnumerator exp_up() {
		yield return new WaitForSeconds(1);
		while(true){
			// Waits until SetLine has added a level node for every member; indexing lv_nodes
			// before that would go out of range.
			if(lv_nodes.Count == statuses.Count){
				break;
			}
			yield return 0;
		}

		AudioSource audio = Sounds.Play("Sounds/exp_up", transform);
		audio.loop = true;

		int[] add_exps = new int[statuses.Count];
		float[] exps = new float[statuses.Count];
		int[] lvs = new int[statuses.Count];
		for(int i = 0; i < statuses.Count; i++) {
			add_exps[i] = Mathf.CeilToInt(statuses[i].vexp);
			exps[i] = statuses[i].exp;
			// Recomputed from the current values just before counting starts.
			last_exps[i] = statuses[i].exp + add_exps[i];
			lvs[i] = statuses[i].lv;
		}

		bool all_finish = false;
		while(!all_finish){
			yield return 0;
			all_finish = true;
			for(int i = 0; i < statuses.Count; i ++) {
				// A member stops counting on reaching its target or the maximum level; the outer
				// loop ends only when no member is still counting.
				if(statuses[i].exp < last_exps[i] && !statuses[i].is_max_lv) {
					// Gain per frame is the whole gain spread over one second. For example, 120
					// points at 60 frames per second adds 2 per frame; a zero gain is forced to 1
					// so the loop still progresses.
					float frame_exp = add_exps[i] * Time.deltaTime;
					if(frame_exp == 0) {
						frame_exp = 1;
					}
					exps[i] += frame_exp;
					if(last_exps[i] < exps[i]) {
						exps[i] = last_exps[i];
					}

					// The float accumulator keeps fractional progress that the integer exp would
					// lose each frame.
					statuses[i].exp = Mathf.RoundToInt(exps[i]);
					lv_nodes[i].domText.text = "Lv." + statuses[i].lv;

					XmlLayout.DomNode lnode = level_ups[i];
					if(statuses[i].lv != old_lvs[i]) {
						lnode.innerStyles.Add("existence", "exist");

						if(lv_anims[i * 2] != null) {
							anims.Remove(lv_anims[i * 2]);
						}
						if(lv_anims[i * 2 + 1] != null) {
							anims.Remove(lv_anims[i * 2 + 1]);
						}

						//高さの変化
						lv_anims[i * 2 + 1] = anims.Add(new XmlLayout.AnimDelegate(level_up_sval_h.fval / 10, level_up_sval_h.fval, 0, 0.5f, iTween.EaseType.easeOutBack)).SetFunc((fval) => {
							lnode.innerStyles.Add("height", fval.ToString());
							return true;
						});

						old_lvs[i] = statuses[i].lv;
					}
					all_finish = false;
				}
			}
		}
		audio.loop = false;

		StartCoroutine("player_exp_up");
	}

	private IEnumerator player_exp_up() {
		AudioSource audio = Sounds.Play("Sounds/exp_up", transform);
		audio.loop = true;

		// Same per-second rate as exp_up: the whole gain spread over about one second, with at
		// least 1 point per frame.
		int add_exp = Mathf.CeilToInt(Data.player.vexp);
		float exp = Data.player.exp;
		while(Data.player.exp < last_exp){
			yield return 0;
			float frame_exp = add_exp * Time.deltaTime;
			if(frame_exp == 0) {
				frame_exp = 1;
			}
			exp += frame_exp;
			if(last_exp < exp) {
				exp = last_exp;
			}

			Data.player.exp = Mathf.RoundToInt(exp);
		}

		audio.loop = false;

		OnDelete();
	}

	public override void OnDelete() {
		// Runs once; later calls, including the one from player_exp_up after an early exit, do
		// nothing.
		if(!exp_up_finish) {
			// Jumps straight to the targets so an interrupted animation loses no experience.
			Data.player.exp = last_exp;
			for(int i = 0; i < statuses.Count; i ++) {
				statuses[i].exp = last_exps[i];
			}

			////////////ログ
			string time_utc = GLog.Values.utc;

			List<GLog.Values> logs = new List<GLog.Values>();

			//アドベンチャー
			GLog.Values action = GLog.Values.Hash(
				"agroup", Data.adventure.category.group.no,
				"acat", Data.adventure.category.no,
				"adv", Data.adventure.no,
				"dgn", Data.CurrentDungeon().no,
				"play", 1,
				"exp", Data.player.exp
			);
			logs.Add(GLog.Values.Hash(
				"type", "action",
				"vals", action,
				"time", time_utc
			));
			//キャラクター
			foreach(Status status in statuses) {
				action = GLog.Values.Hash(
					"code", status.code,
					"no", status.no,
					"exp", status.exp,
					"lv", status.lv,
					"reason", "finish adventure"
				);
				logs.Add(GLog.Values.Hash(
					"type", "character",
					"vec", 0,
					"vals", action,
					"time", time_utc
				));
			}

			//通貨関連 増減数
			action = GLog.Values.Hash(
				"plus_coin", Data.coin_num - Data.party.start_coin_num,
				"coin", Data.coin_num,
				"crystal", Data.crystal_num,
				"reason", "adventure"
			);
			logs.Add(GLog.Values.Hash(
				"type", "economy",
				"vals", action,
				"time", time_utc
			));

			//送信値
			GLog.Values values = new GLog.Values();
			values.path = "log.xml";
			values.Add("logs", logs);
			values.Send();
			exp_up_finish = true;
		}
	}

	/// <summary>
	/// Fills one member line; each call appends to the per-member lists in line order.
	/// </summary>
	protected override void SetLine(XmlLayout.DomNode node, int idx, object obj) {
		node["line-index"] = idx;
		node["can_select"] = true;
		Status status = (Status)obj;

		LayoutCharacterList.SetCharacterLine(node, status);

		var node_ = node;
		// Fades the line in from transparent to opaque over 0.5 s.
		anims.Add(new XmlLayout.AnimDelegate(0, 1, 0.0f, 0.5f, iTween.EaseType.linear)).SetFunc((fval) => {
			node_.innerStyles.Add("opacity", fval.ToString());
			return true;
		});

		node.GetElementByClassName("name").domText.text = status.name;
		node.GetElementByClassName("plus-exp").domText.Format(Mathf.CeilToInt(status.vexp));

		lv_nodes.Add((XmlLayout.DomNode)node.GetElementsByClassName("state"));

		XmlLayout.DomNode lnode = node.GetElementByClassName("level-up");
		level_ups.Add(lnode);
		lnode.innerStyles.Add("existence", "nil");
		if(level_up_sval_w == null) {
			level_up_sval_w = lnode.GetStyle("width");
		}
		if(level_up_sval_h == null) {
			level_up_sval_h = lnode.GetStyle("height");
		}

		old_lvs.Add(status.lv);
		// Reserves both animation slots for this member so the i*2 indexing in exp_up lines up.
		lv_anims.Add(null);
		lv_anims.Add(null);

		LayoutBar lb = node.GetElementByClassName("bar-box").gameObject.AddComponent<LayoutBar>();
		// At maximum level the bar shows a fixed label and is drawn full, whatever the experience
		// ratio.
		lb.SetTextHook((now, max) => {
			if(status.is_max_lv) {
				return "Lv.最大";
			}
			return null;
		});
		lb.SetPerHook(per => {
			if(status.is_max_lv) {
				return 1;
			}else{
				return per;
			}
		});
		lb.SetStatus(status, "exp_in_lv", "max_exp_in_lv");
		lb.anime_flag = false;
	}

	protected override bool OnTouch(XmlLayout.DomNode node, TouchSide.Event evt) {
		if(base.OnTouch(node, evt)) {
			return true;
		}
		if(node.id == "go-next") {
			// Priority: newly beaten monsters first, then a helper who is not a friend, otherwise
			// the normal loading screen.
			if(0 < Places.Instance.beat_monsters.Count){
				//ボス発見展開
				LayoutPanel next = PanelChoice.Instance.Create("character-new");
				PanelChoice.Instance.ChangeCurrent(next);
			}else if(Data.party.helper != null && !Data.party.helper.is_friend) {
				//フレンド紹介
				LayoutPanel next = PanelChoice.Instance.Create("friend-order");
				PanelChoice.Instance.ChangeCurrent(next);
			} else {
				//通常展開
				LayoutLoading.Instance.Show("periphery");
			}
			return true;
		}
		return false;
	}
}
