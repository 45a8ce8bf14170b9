/*
 * On its first collision the block removes itself and spawns vanim at its position, if vanim is
 * set.
 */
using UnityEngine;

public class BrokenBlock : MonoBehaviour {
	public Transform vanim;

	void OnCollisionEnter(Collision other) {
		Destroy(gameObject,0.01f);
		if (vanim) {
			Transform i = Instantiate (vanim) as Transform;
			i.position = transform.position;
		}
	}
}
