/*
 * Sweeps the child burning-points effect along local x from -size to +size in two seconds, raises
 * every child renderer's sorting order by 20 so it draws on top, and destroys the whole object
 * after three seconds.
 */
using UnityEngine;

public class BingoEffect : MonoBehaviour {

	Transform teffect;

	public float size = 3f;

	// Use this for initialization
	void Start () {
		teffect = transform.FindChild("demoEffectBurningPoints");
		teffect.localPosition = Vector3.right * -size;
		iTween.MoveTo(teffect.gameObject, iTween.Hash("position", Vector3.right * size, "time", 2f, "islocal", true, "easetype", iTween.EaseType.easeOutQuad)); 
		Destroy(gameObject, 3);

		foreach (var item in GetComponentsInChildren<Renderer>()) {
			item.sortingOrder += 20;
		}
	}
}
