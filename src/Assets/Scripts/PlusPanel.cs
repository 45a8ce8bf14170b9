/*
 * Popup that rises about 2 + plus_y units in 0.5 s, then fades over 0.3 s and is destroyed at 0.8
 * s.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class PlusPanel : BaloonPanel {
	public float plus_y = 0;

	protected override IEnumerator anim() {
		iTween.MoveBy(gameObject, iTween.Hash("y", 2+plus_y+Random.Range(0,0.1f), "time", 0.5f, "easetype",iTween.EaseType.easeInOutQuad));
		FadeTo(0.5f, 0.3f);
		Destroy(gameObject, 0.8f);
		yield break;
	}
}
