/*
 * Shows the coins still needed before the monster attacks (max - now). From the first redraw, a
 * loop blinks the text and outline alpha, speeding up as the remaining count falls from 3 to 0.
 * The text stays fully opaque while more than 4 coins remain.
 */
using UnityEngine;
using System.Collections;

public class MonsterCoinNum : StatusRenderer {
	
	Word tmesh;
	protected override void ReDraw ()
	{
		renderer.sortingOrder = 4;
		float rest_coin = max - now;
		// "#,0" prints the count with thousands separators and no decimals.
		string str = rest_coin.ToString("#,0");
		if (!tmesh) {
			old_rest_coin = rest_coin;
			tmesh = GetComponent<Word>();
			StartCoroutine("anim_size");
		}
		tmesh.text = str;

		old_rest_coin = rest_coin;
	}

	float old_rest_coin;
	IEnumerator anim_size() {
		float init_size = tmesh.height;
		iTween.EasingFunction func = iTween.GetEasingFunction (iTween.EaseType.easeInOutBack);
		while (true) {
			per += Time.deltaTime * 4;
			if (1 < per) {
				per = 1;
			}

			float speed = 1;
			if (old_rest_coin == 0) speed *= 4;
			if (old_rest_coin == 1) speed *= 3;
			if (old_rest_coin == 2) speed *= 2;
			if (old_rest_coin == 3) speed *= 1.5f;

			// For example, with 0 coins remaining the phase advances 4 * 5 = 20 radians per
			// second.
			timer += Time.deltaTime * speed * 5;
			float caster = (Mathf.Sin(timer) + 1 )/ 2;
			float calpha = caster;
			if (4 < old_rest_coin) {
				calpha = 1f;
			}
			Color color = tmesh.color;
			color.a = calpha;
			tmesh.color = color;

			color = tmesh.outlineColor;
			color.a = calpha;
			tmesh.outlineColor = color;

			yield return 0;
		}
	}

	private float per = 1;
	private float timer;
}
