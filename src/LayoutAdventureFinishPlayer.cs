/*
 * Runs the player's quest-result screen: quest names fade in, then experience, bonus coins and
 * score count up in turn, and finally the first-clear badge and a summary text appear. OnReady
 * fixes every target value (experience, coins, crystal, friend points) before anim_result starts
 * the chain of coroutines. animating_flag is 1 while animating; a tap sets it to 0, which scales
 * each later animation length to zero and makes each counting loop jump to its target. OnDelete
 * commits every gain, saves the data and sends the log, once only, guarded by exp_up_finish;
 * sended_log_type reports the send result to other code.
 */
using UnityEngine;
using System.Xml;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// クエストクリア時のプレーヤーの紹介。
/// </summary>
public class LayoutAdventureFinishPlayer : LayoutPanel {
	/// <summary>
	/// 0 while the log is being sent, 1 once a response arrived, -1 when the response was null.
	/// </summary>
	public static int sended_log_type = 0;

	/// <summary>
	/// 1 while animating; 0 after the player taps to skip or after the animation ends.
	/// </summary>
	private int animating_flag = 1;
	/// <summary>
	/// Counters in order: 0 experience gained, 1 coins, 2 score.
	/// </summary>
	private XmlLayout.NodeList nums;
	private int last_exp;
	private int last_coin;
	private int add_crystal;
	private int first_crystal;
	private int add_friendpoint;
	/// <summary>
	/// Set when the whole sequence is done; only then does a tap move to the next panel.
	/// </summary>
	private bool anim_end;
	private bool exp_up_finish;

	protected override void OnLoad() {
		base.OnLoad();

		LayoutHeaderStage hs = transform.parent.GetComponentInChildren<LayoutHeaderStage>();
		if(hs) {
			hs.ChangeHeader();
		}

		XmlLayout.NodeList bars = doc.GetElementsByClassName("bar-box");
		LayoutBar lb = bars[0].gameObject.AddComponent<LayoutBar>();
		lb.SetStatus(Data.player, "exp_in_lv", "max_exp_in_lv");

		nums = doc.GetElementsBySelector("#result-num .result-value");
		foreach(XmlLayout.DomNode node in nums) {
			// Starts every counter at 0 before the counting animations run.
			node.domText.Format(0);
		}
	}

	protected override void OnReady() {
		base.OnReady();
		last_exp = Data.player.exp + Mathf.CeilToInt(Data.player.vexp);
		int bonus_coin = Data.party.bonus_coin;
		// Coin target is the current coins plus the party's bonus coins.
		last_coin = Data.coin_num + Mathf.CeilToInt(bonus_coin);
		first_crystal = Data.crystal_num;

		// One crystal is awarded only when neither the adventure nor the category was cleared
		// before and the category now counts as cleared.
		if(!Data.party.adventure_cleard && !Data.party.category_cleard && Data.adventure.category.Cleard) {
			add_crystal = 1;
		}

		if(Data.party.helper != null) {
			// Helper gives 10 friend points when a friend, 5 otherwise, and none without a helper.
			if(Data.party.helper.is_friend) {
				add_friendpoint = 10;
			}else{
				add_friendpoint = 5;
			}
		}

		StartCoroutine("anim_result");
	}

	private IEnumerator anim_result() {
		yield return new WaitForSeconds(0.5f);

		XmlLayout.DomNode cname = doc.GetElementById("category-name");
		XmlLayout.DomNode aname = doc.GetElementById("adventure-name");
		cname.domText.text = Data.adventure.category.group.name + " " + Data.adventure.category.name;
		aname.domText.text = Data.adventure.name;

		// Each fade moves its element from 10 units above its place down to it while the opacity
		// rises; with animating_flag 0 the length is 0.
		anims.Add(new XmlLayout.AnimDelegate(0, 1, 0, 0.8f * animating_flag, iTween.EaseType.easeOutQuad)).SetFunc((fval) => {
			cname.innerStyles.Add("opacity", fval + "");
			cname.innerStyles.Add("top", (1 - fval) * -10 + "");
			return true;
		});

		anims.Add(new XmlLayout.AnimDelegate(0, 1, 0.5f, 0.8f * animating_flag, iTween.EaseType.easeOutQuad)).SetFunc((fval) => {
			aname.innerStyles.Add("opacity", fval + "");
			aname.innerStyles.Add("top", (1 - fval) * -10 + "");
			return true;
		});

		// Pauses are skipped once the player has tapped.
		if(animating_flag == 1) {
			yield return new WaitForSeconds(1.3f);
		}

		XmlLayout.DomNode exp_box = doc.GetElementByClassName("exp-box");
		anims.Add(new XmlLayout.AnimDelegate(0, 1, 0, 0.8f * animating_flag, iTween.EaseType.easeOutQuad)).SetFunc((fval) => {
			exp_box.innerStyles.Add("opacity", fval + "");
			exp_box.innerStyles.Add("top", (1 - fval) * -10 + "");
			return true;
		});

		XmlLayout.DomNode result_num = doc.GetElementById("result-num");
		anims.Add(new XmlLayout.AnimDelegate(0, 1, 0.3f * animating_flag, 0.8f * animating_flag, iTween.EaseType.easeOutQuad)).SetFunc((fval) => {
			result_num.innerStyles.Add("visibility", "visible");
			result_num.innerStyles.Add("opacity", fval + "");
			result_num.innerStyles.Add("top", (1 - fval) * -10 + "");
			return true;
		});

		if(animating_flag == 1) {
			yield return new WaitForSeconds(1.1f); //※表示の時間
		}

		// Not awaited: it watches the level for the rest of the panel's life while player_exp_up
		// runs.
		StartCoroutine("check_level_up");

		// Experience, bonus coins and score count one after another, since each is awaited.
		yield return StartCoroutine("player_exp_up");

		if(animating_flag == 1) {
			yield return new WaitForSeconds(0.5f);
		}

		//ボーナス
		yield return StartCoroutine("player_bonus_coin_up");

		if(animating_flag == 1) {
			yield return new WaitForSeconds(0.5f);
		}

		//スコア
		yield return StartCoroutine("player_score_up");

		XmlLayout.DomNode result_img_box = doc.GetElementById("result-img-box");

		// The first-clear image appears only when the adventure had not been cleared before;
		// otherwise its box is removed from layout.
		if(!Data.party.adventure_cleard) {
			if(animating_flag == 1) {
				yield return new WaitForSeconds(0.5f);
			}

			result_img_box.innerStyles.Add("visibility", "visible");

			XmlLayout.DomNode img = result_img_box.GetElementByClassName("first-clear");
			img.innerStyles.Add("visibility", "visible");
			XmlLayout.StyleValue sval_w = img.GetStyle("width");
			XmlLayout.StyleValue sval_h = img.GetStyle("height");

			// Grows the image from its centre: left and top shift by half the size as width and
			// height scale from 0 to full, with an elastic ease.
			anims.Add(new XmlLayout.AnimDelegate(0, 1, 0.8f * animating_flag, 0.8f * animating_flag, iTween.EaseType.easeOutElastic)).SetFunc((fval) => {
				img.innerStyles.Add("opacity", fval + "");
				img.innerStyles.Add("left", -0.5f * sval_w.fval * fval + "");
				img.innerStyles.Add("top", -0.5f * sval_h.fval * fval + "");
				img.innerStyles.Add("width", sval_w.fval * fval + "");
				img.innerStyles.Add("height", sval_h.fval * fval + "");
				return true;
			});
		} else {
			result_img_box.innerStyles.Add("existence", "nil");
		}

		XmlLayout.DomNode result = doc.GetElementById("adventure-result");
		result.domText.text = string.Empty;
		// The category-clear text takes priority over the adventure first-clear text; only one of
		// the two is shown.
		if(!Data.party.category_cleard && Data.adventure.category.Cleard) {
			result.domText.text +=  "冒険制覇！\n";
		} else if(!Data.party.adventure_cleard){
			result.domText.text += "ミッション初クリア！\n";
		}
		if(0 < add_crystal) {
			result.domText.text += "クリスタル　1個　獲得！！\n";
		}
		// High score is reported only for an adventure cleared before, when this run's score beats
		// the best score held at the start.
		if(Data.party.adventure_cleard && Data.party.start_max_score < Data.party.iscore) {
			result.domText.text += "ハイスコア更新！\n";
		}
		if(0 < add_friendpoint) {
			result.domText.text += "フレンドポイント　" + add_friendpoint + "　獲得！\n";
		}

		result.innerStyles.Add("visibility", "visible");

		anims.Add(new XmlLayout.AnimDelegate(0, 1, 0, 0.8f * animating_flag, iTween.EaseType.easeOutQuad)).SetFunc((fval) => {
			result.innerStyles.Add("opacity", fval + "");
			result.innerStyles.Add("top", (1 - fval) * -10 + "");
			return true;
		});

		yield return new WaitForSeconds(0.8f); //※スコアの時間

		// Crystal is added here and zeroed, so the later OnDelete does not add it again.
		Data.crystal_num += add_crystal;
		add_crystal = 0;
		// Marks the sequence as done so the next tap moves on.
		animating_flag = 0;
		anim_end = true;

		OnDelete();

		yield return new WaitForSeconds(3);
	}

	private IEnumerator player_coin_up() {
		int add_coin = Data.coin_num - Data.party.start_coin_num;
		int coin = 0;
		while(coin < add_coin){
			yield return 0;
			int frame_coin = (int)(add_coin * Time.deltaTime);
			if(frame_coin < 1) {
				frame_coin = 1;
			}
			coin += frame_coin;
			if(add_coin < coin) {
				coin = add_coin;
			}
			if(animating_flag == 0) {
				coin = add_coin;
			}
			nums[1].domText.Format(Mathf.RoundToInt(coin));
		}
	}

	/// <summary>
	/// Counts from the current coins to last_coin, writing Data.coin_num every frame so the stored
	/// value follows the display.
	/// </summary>
	private IEnumerator player_bonus_coin_up() {
		int first_coin_num = Data.coin_num;
		int add_coin = last_coin - first_coin_num;
		int coin = 0;
		while(coin < add_coin){
			yield return 0;
			// Integer step per frame: with 300 coins at 60 frames per second each frame adds 5; a
			// step below 1, for example 30 coins giving 0.5, becomes 1, so the count takes 30
			// frames.
			int frame_coin = (int)(add_coin * Time.deltaTime);
			if(frame_coin < 1) {
				frame_coin = 1;
			}
			coin += frame_coin;
			if(add_coin < coin) {
				coin = add_coin;
			}
			if(animating_flag == 0) {
				coin = add_coin;
			}
			Data.coin_num = Mathf.RoundToInt(first_coin_num + coin);
			nums[1].domText.Format(Mathf.RoundToInt(coin));
		}
	}

	/// <summary>
	/// Counts from 0 up to the party's score; unlike coins it changes no stored value.
	/// </summary>
	private IEnumerator player_score_up() {
		int add_score = Data.party.iscore;
		int score = 0;
		while(score < add_score){
			yield return 0;
			int frame_score = (int)(add_score * Time.deltaTime);
			if(frame_score < 1) {
				frame_score = 1;
			}
			score += frame_score;
			if(add_score < score) {
				score = add_score;
			}
			if(animating_flag == 0) {
				score = add_score;
			}
			nums[2].domText.Format(Mathf.RoundToInt(score));
		}
	}

	private IEnumerator player_exp_up() {
		AudioSource audio = Sounds.Play("Sounds/exp_up", transform);
		audio.loop = true;

		int add_exp = Mathf.CeilToInt(Data.player.vexp);
		int exp = Data.player.exp;
		float first_exp = exp;
		while(Data.player.exp < last_exp){
			yield return 0;

			// Integer cast drops fractions; for example 30 points at 0.016 s per frame is 0.48,
			// raised to 1 per frame.
			int frame_exp = (int)(add_exp * Time.deltaTime);
			if(frame_exp < 1){
				frame_exp = 1;
			}
			exp += frame_exp;
			if(last_exp < exp) {
				exp = last_exp;
			}
			if(animating_flag == 0) {
				exp = last_exp;
			}

			Data.player.exp = exp;
			// Shows only the gain since the start of counting, not the total experience.
			nums[0].domText.Format((int)(exp - first_exp));
		}

		audio.loop = false;
	}

	/// <summary>
	/// Polls the player's level every frame until the panel stops its coroutines.
	/// </summary>
	private IEnumerator check_level_up() {
		int old_lv = Data.player.lv;
		XmlLayout.DomNode level_up = doc.GetElementByClassName("level-up");
		XmlLayout.StyleValue sval_w = level_up.GetStyle("width");
		XmlLayout.StyleValue sval_h = level_up.GetStyle("height");

		XmlLayout.AnimDelegate anim_w = null;
		XmlLayout.AnimDelegate anim_h = null;

		while(true) {
			yield return 0;

			if(old_lv != Data.player.lv) {
				level_up.innerStyles.Add("visibility", "visible");

				AudioSource audio = Sounds.Play("Sounds/level_up", transform);
				audio.volume *= 5;

				if(anim_w != null) {
					anims.Remove(anim_w);
				}
				if(anim_h != null) {
					anims.Remove(anim_h);
				}

				// Restarts the badge height from a tenth to full height over 0.5 s; the previous
				// height animation is removed first, so back-to-back level-ups do not fight.
				anim_h = anims.Add(new XmlLayout.AnimDelegate(sval_h.fval / 10, sval_h.fval, 0, 0.5f, iTween.EaseType.easeOutBack)).SetFunc((fval) => {
					level_up.innerStyles.Add("height", fval.ToString());
					return true;
				});

				old_lv = Data.player.lv;
			}
		}
	}

	/// <summary>
	/// Runs once, either at the end of anim_result or when the panel is deleted early, so each gain
	/// is applied exactly once.
	/// </summary>
	public override void OnDelete() {
		if(!exp_up_finish) {
			// Reset before sending so readers see that the send is pending.
			sended_log_type = 0;
			Data.player.exp = last_exp;
			Data.coin_num = last_coin;
			Data.crystal_num += add_crystal;
			add_crystal = 0;
			Data.friend_point += add_friendpoint;
			add_friendpoint = 0;
			exp_up_finish = true;
			// Saved before the log is sent, so the committed gains do not depend on the log send.
			Data.Save();

			////////////ログ
			string time_utc = GLog.Values.utc;

			List<GLog.Values> logs = new List<GLog.Values>();

			//アドベンチャー
			GLog.Values action = GLog.Values.Hash(
				"agroup", Data.adventure.category.group.no,
				"acat", Data.adventure.category.no,
				"adv", Data.adventure.no,
				"dgn", Data.adventure.dungeons.Count,
				"play", 1,
				"exp", Data.player.exp,
				"score", Data.party.score
			);
			logs.Add(GLog.Values.Hash(
				"type", "action",
				"vals", action,
				"time", time_utc
			));
			//キャラクター
			int idx = 0;
			foreach(Status status in Data.party) {
				if(status == null) {
					continue;
				}
				action = GLog.Values.Hash(
					"code", status.code,
					"no", status.no,
					"exp", status.exp,
					"lv", status.lv,
					"reason", "finish adventure",
					"idx", idx
				);
				// The helper's entry also carries the helper's id and their own status code, and
				// marks a friend.
				if(status == Data.party.helper_character) {
					action.Add("helper", Data.party.helper.uid);
					action.Add("code", Data.party.helper.GetStatusCode(status));
					if(Data.party.helper.is_friend) {
						action.Add("friend", "1");
					}
				}
				logs.Add(GLog.Values.Hash(
					"type", "character",
					"vec", 0,
					"vals", action,
					"time", time_utc
				));
				idx++;
			}

			//通貨関連 増減数
			action = GLog.Values.Hash(
				"plus_coin", Data.coin_num - Data.party.start_coin_num,
				"coin", Data.coin_num,
				"crystal", Data.crystal_num,
				"plus_crystal", Data.crystal_num - first_crystal,
				"reason", "finish adventure"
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
			// Callback records whether a response arrived: non-null means success.
			values.Send(delegate(XmlDocument res){
				if(res != null) {
					sended_log_type = 1;
				}else{
					sended_log_type = -1;
				}
			});
			GLog.Instance.ForceSendLog();

		}
	}

	protected override bool OnTouch(XmlLayout.DomNode node, TouchSide.Event evt) {
		if(base.OnTouch(node, evt)) {
			return true;
		}
		if(node.id == "panel") {
			// The first tap while animating only skips the animation; a further tap after anim_end
			// moves on.
			if(animating_flag == 1) {
				animating_flag = 0;
				return true;
			}
			if(anim_end) {
				if(0 < Places.Instance.beat_monsters.Count){
					//ボス発見展開
					LayoutPanel next = PanelChoice.Instance.Create("character-new");
					PanelChoice.Instance.ChangeCurrent(next);
				} else if(Data.party.helper != null && !Data.party.helper.is_friend) {
					//フレンド紹介
					LayoutPanel next = PanelChoice.Instance.Create("friend-order");
					PanelChoice.Instance.ChangeCurrent(next);
				} else {
					//スコアランキング
					LayoutRankingList.last_adventure_key = null;
					LayoutPanel next = PanelChoice.Instance.Create("finish-ranking-list");
					PanelChoice.Instance.ChangeCurrent(next);
				}
			}
			return true;
		}
		return false;
	}
}
