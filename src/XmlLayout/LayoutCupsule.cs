/*
 * Runs one capsule draw and its reveal animation. OnReady disables the footer buttons and starts
 * two coroutines that share the static statuses list. wait_rand clears the list, rolls the
 * monsters, loads their images, charges the cost and only then assigns the list. anim plays the
 * opening while polling that list, then builds one egg per result. Every visual step adds an
 * AnimDelegate to anims whose callback writes innerStyles on DOM nodes, and the sequence ends by
 * passing a touch on the "center" element to OnTouch.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using XmlLayout;

public class LayoutCupsule : LayoutPanel {
	/// <summary>
	/// Reset to 0 by wait_rand at the start of each draw.
	/// </summary>
	public static int statuses_seek;
	/// <summary>
	/// Null while a draw is being rolled. anim waits on it and OnTouch holds back the result link
	/// until it is set. Static, so it outlives this panel instance.
	/// </summary>
	public static List<Status> statuses = null;
	public override int animate_type { get { return AnimateType.None; } }
	ResourceHash capsule_vals { get { return capsule.Hash("vals"); } }
	string capsule_no { get { return capsule["no"]; } }
	/// <summary>
	/// Read from before_node, the node that opened this panel. LayoutCupsuleMenu.SetLine stores the
	/// capsule resource on its row nodes under the same "capsule" key.
	/// </summary>
	ResourceHash capsule { get { return (ResourceHash) before_node["capsule"]; } }

	/// <summary>
	/// Per-capsule draw counter, saved under "num_" plus the capsule no in the "capsules" store.
	/// Returns 0 when nothing has been saved yet. The cast unboxes, so the stored value must be an
	/// int.
	/// </summary>
	public static int GetRarePerNum (string capsule_no) {
		int rare_per_num = 0;
		object obj = SavePath.DeSerialize("num_" + capsule_no, "capsules");
		if (obj != null) {
			rare_per_num = (int) obj;
		}
		return rare_per_num;
	}
	public static void SetRarePerNum (string capsule_no, int rare_per_num) {
		SavePath.Serialize("num_" + capsule_no, rare_per_num, "capsules");
	}

	/// <summary>
	/// Undoes the EnableButtons(false) from OnReady so the footer works again once the panel is
	/// gone.
	/// </summary>
	public override void OnDelete () {
		LayoutFooter.Instance.EnableButtons(true);
		base.OnDelete();
	}

	protected override void OnReady () {
		LayoutFooter.Instance.EnableButtons(false);

		StartCoroutine("wait_rand");
		
		base.OnReady();
		
		StartCoroutine("anim");
		
		((XmlLayout.DomText) doc.GetElementById("title-text")).Format(capsule["no"]);
	}
	
	/// <summary>
	/// The callbacks below receive the interpolated value fval. timer adds up the time spent
	/// waiting for results and on the layout frames, so the later wait tops the total up to 2.5 s
	/// before the eggs appear.
	/// </summary>
	IEnumerator anim () {
		PanelChoice.Instance.ReleaseBGM("Sounds/ui_bm");
		var audio = Sounds.Play("Sounds/capsule1");
		
		var back = doc.GetElementById("back");
		// At fval 0 the back panel sits 256 above with far 256 and opacity 0; at fval 1 all three
		// settle at 0, 1 and 0.
		anims.Add(new AnimDelegate(0, 1, 2, iTween.EaseType.easeOutCirc, (float fval) => {
			back.innerStyles.Add("top", -(1-fval) * 256 + "");
			back.innerStyles.Add("opacity", fval + "");
			back.innerStyles.Add("far", (1-fval) * 256 + "");
			return true;
		}));
		
		var middle = doc.GetElementById("middle");
		anims.Add(new AnimDelegate(100, 50, 0.5f, 2, iTween.EaseType.easeOutBack, (float fval) => {
			middle.innerStyles.Add("top", fval + "%");
			return true;
		}));
		anims.Add(new AnimDelegate(-200, 0, 0.5f, 2, iTween.EaseType.easeOutCirc, (float fval) => {
			middle.innerStyles.Add("far", fval + "");
			return true;
		}));

		var dragon_box = doc.GetElementById("dragon-box");
		dragon_box.innerStyles.Add("visibility", "visible");
		anims.Add(new AnimDelegate(0, 1, 0.5f, 1, iTween.EaseType.easeOutCirc, (float fval) => {
			dragon_box.innerStyles.Add("opacity", fval + "");
			return true;
		}));
		
		// Each cloud's starting left is saved on the node so the sway below stays relative to it.
		// Even-indexed clouds swing one way and odd ones the other, by up to 256.
		var clouds = doc.GetElementsByClassName("cloud");
		foreach (var cloud in clouds) {
			cloud["init_left"] = cloud.GetStyle("left").fval;
		}
		anims.Add(new AnimDelegate(0, 8, 400, iTween.EaseType.linear, (float fval) => {
			int idx = 0;
			foreach (var cloud in clouds) {
				cloud.innerStyles.Add("left", ((idx % 2 == 0 ? 1 : -1) * Mathf.Sin(fval) * 256 + (float) cloud["init_left"]) + "");
				idx ++;
			}
			return true;
		}));
		
		var orbs = doc.GetElementsByClassName("orb-box");
		// The first orb's height times 100 serves as the percent base for every orb.
		float orb_size = orbs[0].GetStyle("height").fval * 100;
		// orb_anim is kept so this idle pulse can be removed later and replaced by the growing
		// pulse.
		var orb_anim = anims.Add(new AnimDelegate(0, 8, 400, iTween.EaseType.linear, (float fval) => {
			int idx = 0;
			foreach (var orb in orbs) {
				// Each orb hovers at 80% of the base with a ±1 wobble. Its frequency scales with
				// the index, e.g. 50 for orb 0 and 75 for orb 1, so the orbs pulse out of step.
				orb.innerStyles.Add("height", orb_size * 0.8f + Mathf.Sin(fval * 50 * (idx * 0.5f + 1)) * 1 + "%");
				orb.innerStyles.Add("width", orb_size * 0.8f + Mathf.Sin(fval * 40 * (idx * 0.5f + 1)) * 1 + "%");
				orb.innerStyles.Add("opacity", 0.55f + Mathf.Sin(fval * 100 * (idx * 0.3f + 1)) * 0.25f + "");
				orb.transform.localEulerAngles = Vector3.forward * (idx % 2 == 0 ? 1 : -1) * fval * 360;
				idx ++;
			}
			return true;
		}));
		
		float timer = 0;
		// Polls once per frame until wait_rand publishes the results.
		while (statuses == null) {
			yield return 0;
			timer += Time.deltaTime;
		}
		int len = statuses.Count;
		var eggs_node = doc.GetElementById("eggs");
		// The egg-box template is cloned once per result, each clone gets a random depth from 0 to
		// 299, and the template itself is then removed.
		var egg_org = eggs_node.GetElementByClassName("egg-box");
		var eggs = new NodeList();
		for (int ii = 0; ii < len; ii ++) {			
			var egg = egg_org.AppendClone();
			egg.innerStyles.Add("far", Random.Range(0, 300) + "");
			eggs.Add(egg);
		}
		egg_org.Remove();
		
		// Eggs start at random spots in [-0.5, 0.5]. eposes[0] is set unconditionally, so at least
		// one result is assumed.
		Vector2[] eposes = new Vector2[len];
		for (int ii = 0; ii < len; ii ++) {
			eposes[ii] = new Vector2(Random.Range(-0.5f, 0.5f), Random.Range(-0.5f, 0.5f));
		}
		eposes[0] = new Vector2(0, 0);
		Vector2[] oposes = {new Vector2(0, -1), new Vector2(1, 0), new Vector2(0, 1), new Vector2(-1, 0)};
		// Ten relaxation steps, one per frame. Each egg is pushed away from every other egg and
		// from the four edge midpoints. Each push is normalized and divided by sqrMagnitude, i.e.
		// 1/distance, then averaged. The egg then moves exactly 0.1 along the net push and is
		// clamped to [-1, 1]. A lone egg at (0,0) gets four cancelling pushes, and the zero vector
		// normalizes to zero, so it stays centred.
		for (int si = 0; si < 10; si ++) {
			Vector2[] avecs = new Vector2[len];
			for (int xi = 0; xi < len; xi ++) {
				for (int yi = 0; yi < len; yi ++) {
					if (xi == yi)
						continue;
					var vec = eposes[xi] - eposes[yi];
					
					avecs[xi] += vec.normalized / vec.sqrMagnitude / len;
				}
				for (int yi = 0; yi < oposes.Length; yi ++) {
					var vec = eposes[xi] - oposes[yi];
					avecs[xi] += vec.normalized / vec.sqrMagnitude / oposes.Length;
				}
			}
			for (int xi = 0; xi < len; xi ++) {
				eposes[xi] += avecs[xi].normalized * 0.1f;
				if (eposes[xi].x < -1)
					eposes[xi].x = -1;
				if (1 < eposes[xi].x)
					eposes[xi].x = 1;
				if (eposes[xi].y < -1)
					eposes[xi].y = -1;
				if (1 < eposes[xi].y)
					eposes[xi].y = 1;
				// Positions map to layout units at a scale of 100, so the clamp limits eggs to
				// ±100.
				eggs[xi].innerStyles.Add("left", (eposes[xi].x * 100) + "");
				eggs[xi].innerStyles.Add("top",  (eposes[xi].y * 100) + "");
			}
			yield return 0;
			timer += Time.deltaTime;
		}
		yield return new WaitForSeconds((2.5f - timer));
		
		// After the wait, middle bobs around 50% top by sin(fval) percent.
		anims.Add(new AnimDelegate(0, 200, 400, iTween.EaseType.easeOutBack, (float fval) => {
			middle.innerStyles.Add("top", 50 + Mathf.Sin(fval) + "%");
			return true;
		}));
		
		for (int ii = 0; ii < len; ii ++) {
			eggs[ii].innerStyles.Add("visibility", "visible");
		}
		
		audio = Sounds.Play("Sounds/capsule3");
		
		// Each egg keeps its settled position in egg["pos"] and animates itself in anim_egg. Its
		// index staggers the start by 0.2 s per egg.
		for (int ii = 0; ii < len; ii ++) {
			var egg = eggs[ii];
			egg["pos"] = eposes[ii];
			StartCoroutine("anim_egg", new object[] {egg, ii});
		}
		
		// Matches anim_egg's first wait, so this resumes once the last egg has landed.
		yield return new WaitForSeconds(len * 0.2f + 2);
		
		anims.Remove(orb_anim);
		
		// orb_per rises by 3 per second, capped at 1. Over about a third of a second the orbs grow
		// from 80% to 100% of the base and their opacity base goes from 0.2 to 0.8. Rotation now
		// accumulates at 90°/s rather than being set from fval.
		float orb_per = 0;
		anims.Add(new AnimDelegate(0, 16, 400, iTween.EaseType.linear, (float fval) => {
			int idx = 0;
			foreach (var orb in orbs) {
				orb.innerStyles.Add("height", orb_size * (0.8f + 0.2f * orb_per) + Mathf.Sin(fval * 50 * (idx * 0.5f + 1)) * 1.2f + "%");
				orb.innerStyles.Add("width", orb_size * (0.8f + 0.2f * orb_per) + Mathf.Sin(fval * 40 * (idx * 0.5f + 1)) * 1.2f + "%");
				orb.innerStyles.Add("opacity", (0.2f + 0.6f * orb_per + Mathf.Sin(fval * 150 * (idx * 0.3f + 1)) * 0.25f) + "");
				orb.transform.localEulerAngles += Vector3.forward * (idx % 2 == 0 ? 1 : -1) * Time.deltaTime * 90;
				idx ++;
			}
			orb_per += Time.deltaTime * 3;
			if (1 < orb_per)
				orb_per = 1;
			return true;
		}));
		
		yield return new WaitForSeconds(1);
		
		var dragon_big_box = doc.GetElementById("dragon-big-box");
		dragon_big_box.innerStyles.Add("visibility", "visible");
		dragon_big_box.innerStyles.Add("opacity", "1");
		
		var dragon_big = dragon_big_box.GetElementById("dragon-big");
		dragon_big.innerStyles.Add("opacity", "0");
		
		var eyes = doc.GetElementsByClassName("eye");
		
		anims.Add(new AnimDelegate(0, 0.5f, 0.2f, 0.8f, iTween.EaseType.easeOutQuad)).SetFunc((float fval) => {
			int idx = 0;
			foreach (var eye in eyes) {
				eye.innerStyles.Add("opacity", fval + "");
				idx ++;
			}
			return true;
		});
		
		// The sizes are read before the elastic animation changes them, so each frame scales from
		// the original values.
		float dragon_width = dragon_box.GetStyle("width").fval;
		float dragon_height = dragon_box.GetStyle("height").fval;
		float dragon_big_width = dragon_big_box.GetStyle("width").fval;
		float dragon_big_height = dragon_big_box.GetStyle("height").fval;
		
		// dragon_box doubles in size and stays centred, with its top offset at 0.8 of half its
		// height. dragon_big_box grows from half to full size; at fval 0.5 it is 0.75 of its
		// width.
		anims.Add(new AnimDelegate(0, 1, 1, 0.5f, iTween.EaseType.easeOutElastic)).SetFunc((float fval) => {
			dragon_box.innerStyles.Add("width", (dragon_width * (1 + 1 * fval)) + "");
			dragon_box.innerStyles.Add("height", (dragon_height * (1 + 1 * fval)) + "");
			dragon_box.innerStyles.Add("left", (-dragon_width * (1 + 1 * fval) / 2) + "");
			dragon_box.innerStyles.Add("top", (-dragon_height * (1 + 1 * fval) / 2 * 0.8f) + "");

			dragon_big_box.innerStyles.Add("width", (dragon_big_width * (1 - 0.5f * (1 - fval))) + "");
			dragon_big_box.innerStyles.Add("height", (dragon_big_height * (1 - 0.5f * (1 - fval))) + "");
			dragon_big_box.innerStyles.Add("left", (-dragon_big_width * (1 - 0.5f * (1 - fval)) / 2) + "");
			dragon_big_box.innerStyles.Add("top", (-dragon_big_height * (1 - 0.5f * (1 - fval)) / 2) + "");
			return true;
		});
		
		anims.Add(new AnimDelegate(0, -10, 0.3f, 0.7f, iTween.EaseType.easeOutSine, (float fval) => {
			middle.innerStyles.Add("far", fval + "");
			back.innerStyles.Add("far", -fval * 2 + "");
			eggs_node.innerStyles.Add("far", fval + "");
			return true;
		}));
		
		yield return new WaitForSeconds(1);
		
		audio = Sounds.Play("Sounds/capsule_dragon");
		
		// eggs_node far is (-10 - fval) * -200: 0 at fval -10 and 2000 at fval 0, so the eggs fly
		// off into depth while middle and back return.
		anims.Add(new AnimDelegate(-10, 0, 0, 0.7f, iTween.EaseType.easeOutSine, (float fval) => {
			middle.innerStyles.Add("far", fval + "");
			back.innerStyles.Add("far", -fval * 2 + "");
			eggs_node.innerStyles.Add("far", (-10 - fval) * -200 + "");
			return true;
		}));

		anims.Add(new AnimDelegate(0, 1, 0.5f, iTween.EaseType.easeOutQuad)).SetFunc((float fval) => {
			dragon_big.innerStyles.Add("opacity", fval + "");
			dragon_box.innerStyles.Add("opacity", (1 - fval * 0.5f) + "");
			eggs_node.innerStyles.Add("opacity", (1 - fval * 0.8f) + "");
			return true;
		});
		
		anims.Add(new AnimDelegate(50, 500, 0.2f, 1, iTween.EaseType.easeOutQuad)).SetFunc((float fval) => {
			int idx = 0;
			foreach (var eye in eyes) {
				eye.innerStyles.Add("width", fval + "%");
				eye.innerStyles.Add("height", (fval * 2) + "%");
				eye.innerStyles.Add("top", (-fval) + "%");
				idx ++;
			}
			return true;
		});
		
		yield return new WaitForSeconds(0.5f);
		
		// Continues the big dragon's growth past full size: at fval 1.5 the factor is 1 - 0.5 *
		// (-0.5) = 1.25.
		anims.Add(new AnimDelegate(1, 1.5f, 2, iTween.EaseType.easeOutSine)).SetFunc((float fval) => {
			dragon_big_box.innerStyles.Add("width", (dragon_big_width * (1 - 0.5f * (1 - fval))) + "");
			dragon_big_box.innerStyles.Add("height", (dragon_big_height * (1 - 0.5f * (1 - fval))) + "");
			dragon_big_box.innerStyles.Add("left", (-dragon_big_width * (1 - 0.5f * (1 - fval)) / 2) + "");
			dragon_big_box.innerStyles.Add("top", (-dragon_big_height * (1 - 0.5f * (1 - fval)) / 2) + "");
			return true;
		});
		
		var white = doc.GetElementById("white");
		anims.Add(new AnimDelegate(0, 1, 0.7f, 0.5f, iTween.EaseType.easeOutQuad)).SetFunc((float fval) => {
			white.innerStyles.Add("opacity", fval + "");
			return true;
		});
		
		yield return new WaitForSeconds(1);

		this.OnTouch(doc.GetElementById("center"), null);
	}
	
	/// <summary>
	/// objs holds the egg node and its index. Each egg rises into place from 512 units further
	/// along top, then bobs ±10 and fades its big overlay in, after which the overlay pulses
	/// between 0.8 and 1.2 opacity.
	/// </summary>
	IEnumerator anim_egg (object[] objs) {
		var egg = (DomNode) objs[0];
		int cnt = (int) objs[1];
		anims.Add(new AnimDelegate(0, 1, cnt * 0.2f, 2, iTween.EaseType.easeOutBack)).SetFunc((float fval) => {
			var pos = (Vector2) egg["pos"];
			egg.innerStyles.Add("visibility", "visible");
			egg.innerStyles.Add("top", pos.y * 100 + 512 * (1 - fval) + "");
			return true;
		});
		
		yield return new WaitForSeconds(cnt * 0.2f + 2);
		
		anims.Add(new AnimDelegate(0, 24, 8, iTween.EaseType.linear)).SetFunc((float fval) => {
			var pos = (Vector2) egg["pos"];
			egg.innerStyles.Add("top", (pos.y * 100 - Mathf.Sin(fval) * 10) + "");
			return true;
		});
		
		var normal = egg.GetElementByClassName("egg");
		var big = egg.GetElementByClassName("egg-big");
		big.innerStyles.Add("visibility", "visible");
		anims.Add(new AnimDelegate(0, 1, 0.5f, iTween.EaseType.linear)).SetFunc((float fval) => {
			big.innerStyles.Add("opacity", fval + "");
			return true;
		});
		
		yield return new WaitForSeconds(0.5f);
		
		anims.Add(new AnimDelegate(0, 8, 4, iTween.EaseType.linear)).SetFunc((float fval) => {
			big.innerStyles.Add("opacity", (1 + Mathf.Sin(fval) * 0.2f) + "");
			return true;
		});
	}
	
	/// <summary>
	/// Clearing statuses first makes anim wait for this draw. rare_up_per is draws / rpmax * 0.1;
	/// e.g. 3 draws with rpmax 5 gives 0.06.
	/// </summary>
	IEnumerator wait_rand () {
		statuses = null;
		List<Status> rnd_statuses = null;
		statuses_seek = 0;
		int capsule_num = GetRarePerNum(capsule_no);
		float rare_up_per = (float) capsule_num / capsule.Int("rpmax") * 0.1f;

		Status.LoadDefaultCapsule(); //モンスター情報を呼ぶ

		// The tutorial uses a single fixed result. Otherwise RandMonster runs on a RunThread and
		// this coroutine polls rt.alive until it ends.
		if (Tutorial.Instance.is_tutorial) {
			rnd_statuses = new List<Status>();
			rnd_statuses.Add(Tutorial.Instance.Capsule());
		} else {
			RunThread rt = new RunThread(() => {
				Debug.Log("Start RandMonster");
				rnd_statuses = RandMonster(capsule_no, capsule_vals, rare_up_per);
				Debug.Log("End RandMonster:" + rnd_statuses.Count);
			});

			while (rt.alive) {
				yield return 0;
			}
		}

		var mimgs = new ServerData.IndividualFiles();
		foreach (var status in rnd_statuses) {
			mimgs.AddMonster(status.no);
		}
		
		// 0 means the image load is pending, 1 means it succeeded, 2 means it failed.
		int waiting_img = 0;
		
		mimgs.Load((bool success) => {
			if (success) {
				waiting_img = 1;
			} else {
				waiting_img = 2;
			}
		});
		
		while (waiting_img == 0) {
			yield return 0;
		}
		
		// On failure the panel backs out before anything is recorded, charged or published.
		if (waiting_img == 2) {
			var alert = PanelChoice.Instance.CreateAlert();
			alert.SetText("サーバーとの接続に失敗しました。");
			alert.SetSubmit("ＯＫ", () => {
				PanelChoice.Instance.Back();
			});
			yield break;
		}
		
		string utc = GLog.Values.utc;
		var logs = new List<GLog.Values>();
		
		GLog.Values vals = null;
		foreach (var status in rnd_statuses) {
			Data.statuses.Add(status);
			vals = GLog.Values.Hash (
				"code", status.code, 
				"no", status.no, 
				"exp", status.exp, 
				"lv", status.lv, 
				"reason", "capsule", 
				"capsule_no", capsule_no
			);
			logs.Add(GLog.Values.Hash("type", "character", "vec", 1, "vals", vals, "time", utc));
		}
		// The counter cycles from 0 to rpmax: with rpmax 5, the sixth draw stores 6 % 6 = 0, and
		// the bonus peaks at 0.1 on the draw after count 5.
		capsule_num ++;
		capsule_num %= capsule.Int("rpmax") + 1;
		SetRarePerNum(capsule_no, capsule_num);
		
		// Published only after the results are stored in Data.statuses and the counter is saved.
		// This releases anim and OnTouch.
		statuses = rnd_statuses;
		
		// Payment follows the same order as the menu's CheckCrystal: the daily flag first, then
		// friend points, then crystals.
		if (0 < (int) before_node["daily"]) {
			ServerParser.SaveDailyFlag((int) before_node["daily"]);
		} else if (0 < (int) before_node["friend"]) {
			Data.friend_point -= (int) before_node["friend"];
		} else {
			Data.crystal_num -= (int) before_node["crystal"];
		}
		Data.Save();

		vals = GLog.Values.Hash (
			"plus_crystal", -(int) before_node["crystal"], 
			"crystal", Data.crystal_num, 
			"friend", Data.friend_point, 
			"reason", "capsule", 
			"capsule_no", capsule_no
		);
		logs.Add(GLog.Values.Hash("type", "economy", "vals", vals, "time", utc));
		
		// The character logs and the economy log go out together in one send to log.xml.
		var gvals = new GLog.Values();
		gvals.path = "log.xml";
		gvals.Add("logs", logs);
		gvals.Send();
	}
	
	/// <summary>
	/// Returning false while statuses is null keeps the result link inert until the draw is ready.
	/// The crystal cost is copied onto the touched node before this panel is removed.
	/// </summary>
	protected override bool OnTouch (DomNode node, TouchSide.Event evt) {
		if (node.attributes["href"] == "cupsule-result") {
            
            if (statuses == null) {
                return false;
            }
			
			node["crystal"] = before_node["crystal"];
			PanelChoice.Instance.Remove (this);
		}
		return base.OnTouch(node, evt);
	}
	
	/// <summary>
	/// Static wrapper over Status.Cupsule, called from wait_rand's worker thread.
	/// </summary>
	static public List<Status> RandMonster (string no, ResourceHash vals, float rare_up_per) {
		return Status.Cupsule (no, vals, rare_up_per);
	}

}
