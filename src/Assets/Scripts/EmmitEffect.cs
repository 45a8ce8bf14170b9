/*
 * Spawns a child copy of every source prefab at a random local position inside the x/y/z ranges,
 * then waits a random time between time_min and time_max before the next round. Each copy can be
 * given a random lifetime, after which its particles are stopped and it is destroyed.
 */
using UnityEngine;
using System.Collections;

public class EmmitEffect : MonoBehaviour {

	public Transform[] srces;

	public float time_min, time_max = 1;
	public float x_min, x_max;
	public float y_min, y_max;
	public float z_min, z_max;

	public float remove_min, remove_max;

	// Use this for initialization
	void Start () {
		StartCoroutine("dupp");
	}
	
	IEnumerator dupp() {
		while (true) {
			foreach (var src in srces) {
				var t = (Transform)Instantiate (src);
				t.parent = transform;
				t.localPosition = new Vector3 (Random.Range (x_min, x_max), Random.Range (y_min, y_max), Random.Range (z_min, z_max));
				// When this object has a renderer, the copies take its sorting order so they draw
				// in the same layer.
				if (renderer) {
					foreach (var r in t.GetComponentsInChildren<Renderer>()) {
						r.sortingOrder = renderer.sortingOrder;
					}
				}

				StartCoroutine ("auto_destroy", t);
			}

			yield return new WaitForSeconds (Random.Range (time_min, time_max));
		}
	}

	IEnumerator auto_destroy(Transform t) {
		// With both bounds at zero, copies are never removed.
		if (remove_min == 0 && remove_max == 0) {
			yield break;
		}

		yield return new WaitForSeconds (Random.Range (remove_min, remove_max));

		foreach (ParticleSystem ps in t.GetComponentsInChildren<ParticleSystem>()) {
			ps.Stop();
		}

		// The three-second pause lets stopped particles finish before the object goes.
		yield return new WaitForSeconds (3);

		Destroy (t.gameObject);
	}
}
