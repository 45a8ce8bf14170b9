/*
 * A scope marker that pops from half size to 1.5 in 0.3 s, then eases back to 1 over 1 s. From
 * then on it spins about its local z axis at 50 degrees per second until it is destroyed.
 */
using UnityEngine;
using System.Collections;

public class MonsterScope : MonoBehaviour {
	IEnumerator Start () {
		transform.localScale = Vector3.one * 0.5f;

		iTween.ScaleTo(gameObject, iTween.Hash("x", 1.5f, "z", 1.5f, "y", 1.5f, 
		                                       "time", 0.3f, "easetype", iTween.EaseType.easeOutBack));

		yield return new WaitForSeconds(0.3f);

		iTween.ScaleTo(gameObject, iTween.Hash("x", 1f, "z", 1f, "y", 1f, 
		                                       "time", 1f, "easetype", iTween.EaseType.easeInBack));

		float timer = 0;
		while(true) {
			timer += Time.deltaTime * 50;
			transform.localEulerAngles = Vector3.forward * timer;
			yield return 0;
		}
	}
}
