/*
 * Draws a flickering rectangle of particles around a target object. A coroutine works out the
 * target's four corners from its bounds, then pulls them inward by a margin. It emits short-lived
 * particles spaced along the four edges, then waits 0.1 seconds and repeats. The target can be a
 * Transform, which uses all its enabled child renderers, a Collider or a Renderer. With any other
 * component, or no enabled renderer, nothing is drawn that step.
 */
using UnityEngine;
using System.Collections;

public class TutorialCursor : MonoBehaviour {
	private ParticleSystem ps;
	/// <summary>
	/// Only a Transform, Collider or Renderer is drawn around; any other component type makes the
	/// coroutine skip each step.
	/// </summary>
	public Component comp;	// Component か GameObject を指定。

	// Use this for initialization
	void Start () {
		ps = GetComponent<ParticleSystem>();
		// Sorting order 200 puts the particles in front of renderers with a lower sorting order.
		renderer.sortingOrder = 200;
		StartCoroutine("anim");
	}
	
	private IEnumerator anim() {
		// Advances only on steps that draw, and drives the brightness pulse through color_bias.
		float sin_timer = 0;
		while(true) {
			if (comp) {
				Vector3[] poses = new Vector3[4];
				if (comp is Transform) {
					// 全レンダラのバウンドを算出
					int cnt = 0;
					// Starting min at the largest float and max at the lowest means the first
					// enabled renderer's bounds replace both.
					Vector3 min = Vector3.one * float.MaxValue;
					Vector3 max = Vector3.one * float.MinValue;
					foreach(Renderer rend in comp.GetComponentsInChildren<Renderer>()) {
						if (!rend || !rend.enabled) continue;
						
						Bounds rbounds = rend.bounds;
						if (max.x < rbounds.max.x) max.x = rbounds.max.x;
						if (max.y < rbounds.max.y) max.y = rbounds.max.y;
						if (max.z < rbounds.max.z) max.z = rbounds.max.z;
						
						if (rbounds.min.x < min.x) min.x = rbounds.min.x;
						if (rbounds.min.y < min.y) min.y = rbounds.min.y;
						if (rbounds.min.z < min.z) min.z = rbounds.min.z;
						cnt ++;
					}
					// With no enabled renderer the bounds would stay at the extreme floats, so it
					// waits one frame and tries again.
					if (cnt == 0) {
						yield return 0;
						continue;
					}
					// Corners run min, (max.x,min.y), max, (min.x,max.y), so consecutive entries
					// are edges of the rectangle.
					poses[0] = min;
					poses[1] = new Vector3(max.x,min.y,max.z);
					poses[2] = max;
					poses[3] = new Vector3(min.x,max.y,max.z);
				}else if (comp is Collider) {
					Collider col = comp as Collider;
					poses[0] = col.bounds.min;
					poses[1] = new Vector3(col.bounds.max.x,col.bounds.min.y,col.bounds.max.z);
					poses[2] = col.bounds.max;
					poses[3] = new Vector3(col.bounds.min.x,col.bounds.max.y,col.bounds.max.z);
				}else if (comp is Renderer) {
					Renderer sren = comp as Renderer;
					poses[0] = sren.bounds.min;
					poses[1] = new Vector3(sren.bounds.max.x,sren.bounds.min.y,sren.bounds.max.z);
					poses[2] = sren.bounds.max;
					poses[3] = new Vector3(sren.bounds.min.x,sren.bounds.max.y,sren.bounds.max.z);
				}else{
					yield return 0;
					continue;
				}
				// カーソルとぴったりだと見難いので若干マージンを取る。
				float margin = 0.1f;
				// ちっちゃいとアレになるので調整
				if (poses[1].x - poses[0].x < 0.4f || poses[2].y - poses[0].y < 0.4f) margin = -0.2f;
				// Positive margin moves each corner inward. For width 0.3 the margin becomes -0.2,
				// so corner 0 moves by (-0.2,-0.2) and small targets are circled from outside.
				poses[0] += new Vector3(1,1,0)*margin;
				poses[1] += new Vector3(-1,1,0)*margin;
				poses[2] += new Vector3(-1,-1,0)*margin;
				poses[3] += new Vector3(1,-1,0)*margin;
				
				sin_timer += Time.deltaTime * 2f;
				// (sin+1)/2 keeps the factor between 0 and 1, so all particle colours fade dark
				// and bright together.
				float color_bias = (Mathf.Sin(sin_timer) + 1) / 2f;
				
				float dlen = 0.2f;
				for(int i=0;i<poses.Length;i++) {
					Vector3 spos = poses[i];
					Vector3 epos = poses[(i+1) % poses.Length];
					float len = (epos - spos).magnitude;
					// A random start offset stops the dots landing on the same spots each step.
					// With 0.2 spacing, a 1-unit edge gets about five particles.
					for(float dp=Random.Range(0f,dlen);dp<len;dp+=dlen) {
						// Each particle gets up to 0.1 jitter in x and y, no velocity, size 0.2 to
						// 0.3, a 0.2-second life and a colour scaled by color_bias.
						ps.Emit(
							Vector3.Lerp(spos,epos,dp/len) + new Vector3(Random.Range(-1f,1f),Random.Range(-1f,1f),0)*0.1f,
							Vector3.zero,
							Random.Range(0.2f,0.3f),
							0.2f,
							(Color32)new Color(
								Random.Range(0.2f,1)*color_bias,
								Random.Range(0.2f,1)*color_bias,
								Random.Range(0.2f,1)*color_bias,
								Random.Range(0.8f,1)
							)
						);
					}
				}
			}
			yield return new WaitForSeconds(0.1f);
		}
	}
}
