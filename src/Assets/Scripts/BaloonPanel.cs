/*
 * Base for camera-facing popup sprites: on start it picks one cell of a 4x4 texture grid and runs
 * the anim coroutine, which subclasses override, while FadeTo fades the mesh out.
 */
using UnityEngine;
using System.Collections;

public class BaloonPanel : MonoBehaviour {
	public int uv_x = 0;
	public int uv_y = 0;	
	protected MeshHelper mh;
	/// <summary>
	/// The cell number is x plus 4 times y; MoveUV receives 3-uv_y, so row 0 maps to the highest UV
	/// row.
	/// </summary>
	public int uv_no { get { return (uv_x+uv_y*4)%16; } set { uv_x=value%4; uv_y=value/4; } }

	void Start() {
		transform.localEulerAngles = Camera.main.transform.localEulerAngles;
		mh = MeshHelper.Attach(this);
		mh.MoveUV(new Vector2(uv_x,3-uv_y));
		StartCoroutine("anim");
	}

	protected virtual IEnumerator anim() { yield break; }

	public void FadeTo(float delay, float time) {
		StartCoroutine("fade_to", new float[]{delay,time});
	}

	protected IEnumerator fade_to(float[] times) {
		float delay = times[0];
		float time = times[1];
		MeshHelper mh = MeshHelper.Attach(this);
		mh.mesh.MarkDynamic();
		float timer = 0f;
		Color c = Color.white;
		while (true) {
			if (delay <= timer) {
				// Alpha falls linearly once the delay has passed, so delay 0.5 and time 0.3 reach
				// zero at 0.8 s and end the loop.
				float alpha = 1f - (timer-delay) / time;
				if (alpha < 0) alpha = 0;
				c.a = alpha;
				mh.Color(c);
				if (alpha == 0f) {
					break;
				}
			}
			yield return 0;
			timer += Time.deltaTime;
		}
	}
}
