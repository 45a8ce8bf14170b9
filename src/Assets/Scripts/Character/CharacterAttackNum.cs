/*
 * Shows a damage number that counts up to no and bounces whenever no changes. Update compares no
 * with old_no, plays a sound and restarts the anim coroutine. At speed 1 the text grows in and
 * hops up 0.3 then back. Any other speed gives a size pulse without movement. The animation runs
 * for 0.7/speed seconds.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

// 攻撃力を表示。
public class CharacterAttackNum : MonoBehaviour
{
	Word tmesh;
	
	public int no;		// ダメージ
	public float speed = 1;
	public Status.Property prop = Status.Property.None;
	
	float init_height;
	Vector3 init_pos = Vector3.zero;

	// Use this for initialization
	void Start () {
		renderer.sortingOrder = 7;
		tmesh = GetComponent<Word>();
		tmesh.text = no+"";
		tmesh.color = Status.PropertyColor(prop);
		init_height = tmesh.height;
		init_pos = transform.localPosition;
	}
	private IEnumerator anim() {
		// StartCoroutine runs this up to the first yield at once, before Update overwrites old_no,
		// so counting starts from the previous value.
		float now_no = old_no;
		float max_time = 0.7f/speed;
		float timer = 0;
		while(timer <= max_time) {
			
			// Each frame moves a growing fraction of the remaining gap toward no, so the count
			// rushes at first and settles near the end.
			now_no = Mathf.Lerp(now_no, no ,timer/max_time);
			tmesh.text = Mathf.RoundToInt(now_no)+"";
			if (speed == 1) {
				tmesh.height = iTween.GetEasingFunction(iTween.EaseType.easeOutBack)(init_height * .5f, init_height,timer/max_time);
			}else {
				if (timer < max_time * 0.5f) {
					tmesh.height = iTween.GetEasingFunction(iTween.EaseType.easeOutBack)(init_height * 1f, init_height * 1.5f,timer/max_time);
				}else {
					tmesh.height = iTween.GetEasingFunction(iTween.EaseType.easeInBack)(init_height * 1.5f, init_height,timer/max_time);
				}
			}
			
			Vector3 pos = init_pos;
			if (speed == 1) {
				if (timer < max_time * 0.5f) {
					// Time is normalised per half, so the first half rises 0.3 and the second half
					// falls back to init_pos.y.
					pos.y = iTween.GetEasingFunction(iTween.EaseType.easeOutQuart)(init_pos.y, init_pos.y + 0.3f,timer/max_time/0.5f);
				}else {
					pos.y = iTween.GetEasingFunction(iTween.EaseType.easeInQuart)(init_pos.y + 0.3f, init_pos.y,(timer - max_time * 0.5f)/max_time/0.5f);
				}
			}
			transform.localPosition = pos;
			
			yield return 0;
			timer += Time.deltaTime;
		}
	}
	
	/// <summary>
	/// Starting at -1 makes the first Update start the animation for any other value of no.
	/// </summary>
	int old_no = -1;
	// Update is called once per frame
	void Update () {
		if (old_no != no) {
			if (speed == 1) {
				AudioSource asc= Sounds.Play("Sounds/attack_calc");
				asc.volume *= 3f;
			}else {
				AudioSource asc= Sounds.Play("Sounds/attack_calc2");
				asc.volume *= 3f;
			}
			// Stopping first keeps only one anim coroutine writing the text and height.
			StopCoroutine("anim");
			StartCoroutine("anim");
			old_no = no;
		}
	}
}
