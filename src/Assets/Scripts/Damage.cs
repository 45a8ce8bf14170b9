/*
 * Collects the hits on one monster, or on the party when no monster is set, and releases them one
 * by one as DamageSub popups, at least 0.05 s apart while the monster exists and one per frame
 * once it is gone. A running total on the Number child shows after two hits, counts up, pulses and
 * fades, and the object destroys itself 2 s after its last popup.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class Damage : MonoBehaviour {
	const float DAMAGE_PER = 100;
	public struct DamageParam {
		public int number;
		public Status.Property prop;
		public float prop_bias;
		public float combo_bias;

		public DamageParam(int number, Status.Property prop, float prop_bias, float combo_bias) {
			this.number = number;
			this.prop = prop;
			this.prop_bias = prop_bias;
			this.combo_bias = combo_bias;
		}
	}
	
	public Transform vsub;
	public Monster monster;
	
	float initCharasize;
	Color initColor;
	public int damage = 0;

	Queue<DamageParam> damage_queue = new Queue<DamageParam>();
	Word _number_mesh;
	Vector3 size = Vector3.zero;
	int ax = 1;
	float ay = 0f;
	int acnt = 0;
	int old_damage = 0;

	int max_hp = 1;

	float update_timer = 0f;
	bool monster_flag = false;

	public Word number_mesh {
		get {
			if (!_number_mesh) {
				_number_mesh = transform.FindChild("Number").GetComponent<Word>();
			}
			return _number_mesh;
		}
	}

	void Awake() {
		initCharasize = number_mesh.height;
		initColor = number_mesh.color;
		number_mesh.renderer.enabled = false;
		number_mesh.renderer.sortingOrder = 20;
	}

	public void Add(int number, Status.Property prop, float prop_bias, float combo_bias) {
		damage_queue.Enqueue(new DamageParam(number, prop, prop_bias, combo_bias));
		size = monster.getLocalBounds().size;
	}

	public void Add(DamageParam[] damages) {
		for (int i=0; i<damages.Length; i++) {
			damage_queue.Enqueue(damages[i]);
		}
	}

	void Update() {
		// update_timer is zero on the first frame and right after each spawn, so max HP is reread
		// from the monster or the party at those points.
		if (update_timer == 0f) {
			monster_flag = monster != null;
			if (monster_flag) {
				max_hp = monster.status.max_hp;
			} else {
				max_hp = Data.party.max_hp;
			}
		}

		update_timer += Time.deltaTime;
		if (0.05f < update_timer || monster == null) {
			if (0 < damage_queue.Count) {
				DamageParam param = damage_queue.Dequeue();
				Transform vsub = (Transform)Instantiate(this.vsub);
				vsub.parent = transform;
				vsub.localEulerAngles = Vector3.zero;
				// Popups alternate sides of the monster and start lower as ay grows, each hit
				// adding 0.2 while ay decays by 0.5 per second.
				if (monster_flag)
					vsub.localPosition = new Vector3(ax*Random.Range(0f, size.x/2), size.y * 0.75f - ay%size.y*0.75f, -0.2f);
				else
					vsub.localPosition = new Vector3(Characters.Instance.ChuckerX(acnt), 0.5f, 0);
				ax *= -1;
				ay += 0.2f;
				DamageSub sub = vsub.GetComponent<DamageSub>();
				sub.prop = param.prop;
				sub.damage = param.number;
				sub.prop_bias = param.prop_bias;
				sub.max_hp = max_hp;
				sub.note = string.Empty;

				// モンスターが倒されてから１つ以上の属性値が出ればOKだよ。
				if (monster == null && param.number == 0)
					Destroy(vsub.gameObject);

				this.damage += param.number;
				acnt ++;
				update_timer = 0f;
			}
		}

		// The total appears only after two hits and half a second with no new one.
		if (2 <= acnt && 0.5f < update_timer) {
			number_mesh.renderer.enabled = true;
		}

		if (2f < update_timer) {
			Destroy(gameObject);
		}

		Color c = initColor;
		// Alpha (2 - t) * 2, clamped to 1, fades the total over the last half second: t = 1.75
		// gives 0.5.
		c.a = (2f - update_timer) * 2;
		if (1 < c.a) c.a = 1;
		number_mesh.color = c;
		Color o = number_mesh.outlineColor;
		o.a = c.a;
		number_mesh.outlineColor = o;
		// Lerp clamps update_timer to 1, so the shown total catches up from old_damage within a
		// second after each spawn.
		int damage = Mathf.RoundToInt(Mathf.Lerp(old_damage, this.damage, update_timer));
		if (this.damage <= damage) {
			damage = this.damage;
			old_damage = this.damage;
		}

		float sec = update_timer;
		if (1 < sec) sec = 1;
		float scale = 0f;
		// Height is the eighth root of 1 + total/max HP times |cos(10π·sec)|, pulsing every 0.1 s
		// and settling at full size at sec 1; a total equal to max HP gives about 1.09.
		scale += Mathf.Sqrt(Mathf.Sqrt(Mathf.Sqrt(1+(float)damage/max_hp))) * Mathf.Abs(Mathf.Cos(sec*5*Mathf.PI*2));
		number_mesh.height = initCharasize * scale;
		number_mesh.text = damage + string.Empty;

		if (monster) {
			transform.position = monster.transform.position;
			transform.eulerAngles = Camera.main.transform.eulerAngles;
			number_mesh.transform.localPosition = Vector3.up * (sec+size.y*0.5f);
		}
		ay -= Time.deltaTime * 0.5f;
		if (ay < 0f) { ay = 0f; }
	}
}
