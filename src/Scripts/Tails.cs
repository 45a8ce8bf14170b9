/*
 * Emits particle trails from tracked block circles in their property colour. Add timestamps a
 * circle, Update emits for each live one and drops destroyed or inactive circles after the loop.
 */
using UnityEngine;
using System.Collections.Generic;

public class Tails : MonoBehaviour {
	Dictionary<BlockCircle, float> circles = new Dictionary<BlockCircle, float>();
	List<BlockCircle> remove_circles = new List<BlockCircle>();

	static Tails me = null;
	public static Tails Instance{
		get{
			return me;
		}
	}
	void Awake(){
		me = this;
	}
	
	public void Clear(){
		circles.Clear ();
	}
	
	public void Add(BlockCircle circle){
		// Adding again restarts the circle's age.
		circles [circle] = Time.timeSinceLevelLoad;
	}
	public void Remove(BlockCircle circle){
		circles.Remove (circle);
	}
	
	void Update() {
		float start_alpha = 0.5f;
		float now = Time.timeSinceLevelLoad;
		remove_circles.Clear ();
		foreach (KeyValuePair<BlockCircle, float> kv in circles) {
			BlockCircle circle = kv.Key;
			// Gathered here and removed after the loop because the dictionary cannot change while
			// it is enumerated.
			if (circle  == null || !circle.gameObject.activeSelf) {
				remove_circles.Add (circle);
			} else {
				Color c = Status.PropertyColor ((Status.Property)circle.prop);
				Vector3 pos = circle.transform.position;
				// The bound is deltaTime / (age + 0.5), always positive, so one particle emits per
				// frame; a second emits only when deltaTime exceeds age + 0.5.
				for (int i = 0; i < (1f / (now - kv.Value + 0.5f)) * Time.deltaTime; i++) {
					pos += new Vector3 (Random.Range (-1f, 1f), Random.Range (-1f, 1f), 0) * 0.01f;
					particleSystem.Emit (pos, new Vector3 (Random.Range (-1f, 1f), Random.Range (-1f, 1f), 0) * 2f, Random.Range (0.3f, 0.5f), start_alpha, c);
				}
			}
		}

		foreach (BlockCircle circle in remove_circles) {
			circles.Remove (circle);
		}
	}
}
