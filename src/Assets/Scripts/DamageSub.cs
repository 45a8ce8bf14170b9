/*
 * Shows one hit as a number tinted by its property that pops in with an elastic scale, rises 0.3
 * units and is destroyed after 0.7 s; hits with a high property bias also spawn a WeekPanel beside
 * it.
 */
using UnityEngine;
using System.Collections;

public class DamageSub : MonoBehaviour {
	const float DAMAGE_PER = 150;
	public Transform vweek;
	public Status.Property prop = Status.Property.None;
	float initCharasize;
	public int damage = 0;
	public int max_hp = 1;
	public string note;
	public float prop_bias;
	Word _number_mesh;
	Word _note_mesh;
	public Word number_mesh {
		get {
			if (!_number_mesh) {
				_number_mesh = transform.FindChild("Number").GetComponent<Word>();
			}
			return _number_mesh;
		}
	}
	public Word note_mesh {
		get {
			if (!_note_mesh) {
				_note_mesh = transform.FindChild("Note").GetComponent<Word>();
			}
			return _note_mesh;
		}
	}
	FontOutline fo;
	float timer;

	void Awake() {
	}

	IEnumerator Start() {
		initCharasize = number_mesh.height;
		number_mesh.renderer.sortingOrder = 23;
		number_mesh.text = "<color="+new WebColor(Status.PropertyColor(prop)).ToStringX()+">"+damage+"</color>";
		note_mesh.text = note;
		number_mesh.outlineColor = Status.PropertyOutlineColor(prop);

		Vector3 pos = transform.localPosition+Vector3.up*0.3f;
		iTween.MoveTo(gameObject, iTween.Hash("position",pos, "islocal",true, "time",0.5f, "easetype",iTween.EaseType.easeInBack));

		Destroy(gameObject, 0.7f);

		// A WeekPanel appears only for prop_bias of 1.5 or more; its scale is 1 plus the fourth
		// root of damage/max HP, so damage of max_hp/16 gives 1.5, and a bias of 2 or more picks
		// variant 1.
		if (1.5f <= prop_bias && vweek) {
			Transform week = (Transform)Instantiate(vweek);
			week.parent = transform;
			week.localPosition = new Vector3(0.1f,-0.4f,-0.15f);
			week.localEulerAngles = Vector3.zero;
			WeekPanel wpanel = week.GetComponent<WeekPanel>();
			wpanel.prop = prop;
			wpanel.scale = 1f + Mathf.Sqrt(Mathf.Sqrt((float)damage/max_hp));
			if (2f <= prop_bias) {
				wpanel.prop_bias_no = 1;
			} else if (1.5f <= prop_bias) {
				wpanel.prop_bias_no = 0;
			}
		}

		yield break;
	}

	void Update() {
		timer += Time.deltaTime;
		float scale = 0f;
		// Size grows with the fourth root of 1 + damage/150, so 150 damage gives about 1.19, and
		// the elastic ease plays over the first 0.5 s.
		scale += Mathf.Sqrt(Mathf.Sqrt(1f + damage/DAMAGE_PER));
		float start = timer / 0.5f;
		if (1 < start) start = 1;
	    number_mesh.height = initCharasize * scale * iTween.GetEasingFunction(iTween.EaseType.easeOutElastic)(0f,1f,start);
	}
}
