/*
 * Lays out the party status bar, binds its hp element to Data.party's hp and pmax_hp, and shakes
 * the bar when the party takes damage.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;

public class CharactersStatus : LayoutPanel {
	private static CharactersStatus me = null;
	public static CharactersStatus Instance { get { return me; } }
	
	private float damage_time = 0;
	
	void Awake () {
		me = this;
	}
	
	protected override void Start() {
		size = new Vector3(8, 1, 1);
		base.Start();
		pos = new Vector3(-size.x / 2, size.y + 0.05f, -0.85f);
		pos = new Vector3(-size.x / 2, -0.5f, 0);
		this.transform.localPosition = pos;
	}
	
	protected override void OnLoad() {
		base.OnLoad();
		
		var el = doc.GetElementById("hp");
		
		var bar = el.gameObject.AddComponent<LayoutBar>();
		
		bar.SetStatus(Data.party, "hp", "pmax_hp");
	}

	Vector3 pos = Vector3.zero;
	Vector3 damage_pos = Vector3.zero;
	bool damage_first = true;
	public void Damage(int damage) {
		if(damage_time < 0) damage_time = 0;
		// Shake strength grows with damage as a share of max HP: 100 damage at 1000 max HP adds
		// 0.3.
		damage_time += ((float)damage / Data.party.pmax_hp) * 3f;

		// The rest position is captured on the first hit only; the bar returns there after
		// shaking.
		if(damage_first)
			damage_pos = this.transform.localPosition;
		
		damage_first = false;
	}
	
	protected override void Update() {
		base.Update();
		
		if(!damage_first) {
			// Decays by a factor of 1 − 5·Δt each frame. The amplitude is capped at 0.2 units, and
			// the bar holds still while time is paused.
			damage_time *= 1 - Time.deltaTime * 5;
			if(0 < damage_time && Time.timeScale != 0) {
				float range_val = damage_time;
				if(1 < range_val) range_val = 1;
				transform.localPosition = damage_pos + new Vector3(UnityEngine.Random.Range(-1.0f, 1.0f), UnityEngine.Random.Range(-1.0f, 1.0f), -0.1f) * range_val * 0.2f;
			}
			else transform.localPosition = damage_pos;		
		}
	}
}
