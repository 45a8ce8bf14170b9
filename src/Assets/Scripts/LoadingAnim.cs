/*
 * Loading spinner pinned just in front of the camera, hidden for its first four updates and drawn
 * 300 sorting steps above a renderer under its parent.
 */
using UnityEngine;

public class LoadingAnim : MonoBehaviour {
	float start_timer;
	int cnt = 0;

	void Start() {
		start_timer = Time.realtimeSinceStartup;
		renderer.enabled = false;
	}

	void Update() {
		FitPosition();
		if (cnt++ == 4) {
			renderer.enabled = true;
		}
		float diff = Time.realtimeSinceStartup-start_timer;
		Vector2 scale = renderer.material.mainTextureScale;
		Vector2 offset = renderer.material.mainTextureOffset;
		// The strip advances as many frames per second as it holds, so it cycles once per real
		// second: scale.x 0.125 gives 8 frames of 1/8 s.
		int num = Mathf.RoundToInt(1/scale.x);
		int no = (int)(diff*num)%num;
		offset.x = scale.x * no;
		renderer.material.mainTextureOffset = offset;
		Renderer rend = transform.parent.GetComponentInChildren<Renderer>();
		renderer.sortingOrder = rend.sortingOrder + 300;
	}

	void FitPosition() {
		// ペアレントを張り替え
		Transform parent = transform.parent;
		transform.parent = Camera.main.transform;
		transform.localPosition = Vector3.forward * Camera.main.nearClipPlane * 1.1f;
		transform.localScale = Vector3.one * 0.03f;
		transform.localEulerAngles = Vector3.zero;
		transform.parent = parent;
	}
}
