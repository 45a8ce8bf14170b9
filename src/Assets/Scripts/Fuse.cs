/*
 * Animates a countdown fuse: the timer text, a shrinking fuse mesh and a spark follow the
 * remaining time, and at zero the rocket lights and flies off while the object shakes and is
 * removed half a second later. Setting timer also sets max_timer, which fixes how fast the fuse
 * burns down, while col_move separately eases the box collider into place.
 */
using UnityEngine;
using System.Collections;

public class Fuse : MonoBehaviour {
	public float timer { 
		get { return _timer; }
		set {
			_timer = value;
			max_timer = _timer;
		}
	}
	/// <summary>
	/// Time drains at twice real speed, so a timer of 3 lasts 1.5 s.
	/// </summary>
	public const float TIMER_BIAS = 2f;
	float max_timer = 3f;
	float _timer = 3f;

	IEnumerator Start() {
		Transform fuse = transform.Find("Fuse");
		Transform fire = transform.Find("Fire");
		Transform rocket = transform.Find("Rocket");
		Transform flame = rocket.Find("Flame");
		TextMesh text = transform.Find("Timer").GetComponent<TextMesh>();

		MeshHelper rmh = MeshHelper.Attach(rocket);
		rmh.Scale(rocket.localScale);
		rocket.localScale = Vector3.one;
		rmh.ScaleUV(new Vector2(1f/4, 1f));

		MeshHelper fmh = MeshHelper.Attach(fuse);
		fmh.mesh.MarkDynamic();
		fmh.Move(Vector3.right*0.5f);
		fuse.localPosition -= fuse.localScale/2;
		fmh.Scale(fuse.localScale);
		fuse.localScale = Vector3.one;
		fmh.ScaleUV(new Vector2(0.75f, 0.5f));
		fmh.MoveUV(new Vector2(0.25f, 0.5f));
		// Snapshots of the set-up mesh; each frame restores them before scaling, so the shrink
		// applies to the original fuse and not to last frame's.
		Vector3[] vecs = fmh.mesh.vertices;
		Vector2[] uvs = fmh.mesh.uv;
		foreach (Renderer rend in GetComponentsInChildren<Renderer>()) {
			rend.sortingOrder = 80;
		}
		text.renderer.sortingOrder += 2;

		// 　|　び━━━━━｜　　　　　　｜　｜
		float size_w = 3;			// 長さ
		float init_x = 96f;			// UV_xピクセル
		float x = init_x;			// UV_xピクセル

		StartCoroutine("col_move");

		float init_csize = text.characterSize;
		while (true) {
			_timer -= Time.deltaTime * TIMER_BIAS;
			text.text = Mathf.CeilToInt(timer).ToString();
			// Each digit starts at double size and shrinks toward normal: timers 2.99 and 2.01
			// both show 3, at about 2x and 1.01x.
			text.characterSize = init_csize * (2f - (Mathf.CeilToInt(timer)-timer));
			text.GetComponent<FontOutline>().ForceRedraw();

			float speed = init_x/max_timer;
			x = timer * speed;
			float px = x;
			float y = -Mathf.Sin(px*-0.2f) * Mathf.Sqrt((px-32)*px*(px-32));
			// px times (px-32)² is negative only once the timer passes zero, where the root gives
			// NaN.
			if (float.IsNaN(y)) { y = 0f; }
			fire.localPosition = new Vector3(x/init_x, -y*1f/3/init_x/16,0f) * size_w + new Vector3(-1.5f,-0.3f,-0.5f);
			
			fmh.mesh.vertices = vecs;
			fmh.mesh.uv = uvs;
			fmh.Scale(new Vector3(x/init_x, 1f, 1f));
			fmh.ScaleUV(new Vector2(x/init_x, 1f));
			fmh.MoveUV(new Vector2(0.25f-0.25f*x/init_x,0f));

			yield return 0;
			if (timer <= 0f) break;
		}

		flame.gameObject.SetActive(true);
		fire.gameObject.SetActive(false);
		
		iTween.MoveBy(rocket.gameObject, iTween.Hash("x", 3f, "y", 5f, "z",-6f, "islocal",true, "delay",0.1f, "time",0.4f, "easetype",iTween.EaseType.easeInBack));

		iTween.ShakePosition(gameObject, iTween.Hash("x", 0.1f));
		
		Destroy(gameObject, 0.5f);

		yield break;
	}

	IEnumerator col_move() {
		BoxCollider bc = (BoxCollider)collider;
		Vector3 init_center = bc.center;
		float max_timer = 0.2f;
		float timer = max_timer;
		while (true) {
			// The center offset eases from 0.5 up to 0 over 0.2 s, with overshoot.
			bc.center = init_center + Vector3.up * iTween.GetEasingFunction(iTween.EaseType.easeOutBack)(0.5f, 0f, (max_timer-timer)/max_timer);
			if (timer <= 0f) break;
			yield return 0;
			timer -= Time.deltaTime;
			if (timer < 0f) timer = 0f;
		}
	}
}
