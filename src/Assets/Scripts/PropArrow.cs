/*
 * Draws an arrow mesh from its own position to end, stretching the middle and scaling the width.
 * Update moves the start toward start_target and sets end from end_target; LateUpdate then reads
 * the position as start and rebuilds the vertices when redraw is set, which each setter raises on
 * a change of value.
 */
using UnityEngine;

public class PropArrow : MonoBehaviour {
	MeshHelper mh;

	Vector3[] vecs;
	Vector3[] init_vecs;

	Vector3 _start=Vector3.zero;
	Transform _start_target;
	[SerializeField]
	Vector3 _end=Vector3.zero;
	Transform _end_target;
	[SerializeField]
	float _width=1f;

	bool redraw = true;
	public Vector3 start_target_diff = Vector3.zero;
	public Vector3 end_target_diff = Vector3.zero;
	public float anim_speed = 0f;

	Color old_color = Color.clear;
	Color _color = Color.white;

	void Awake() {
		mh = MeshHelper.Attach(this);
		// Builds three copies of the quad: copy 0 as is, while copies 1 and 2 are halved in
		// height, shifted down 0.75 and 1.25, and have their UVs halved and shifted down by 0.5
		// and 1.
		mh.MultiplyMesh(3, delegate(int idx, ref Vector3 rotate, ref Vector3 pos, ref Vector3 scale, ref Vector2[] uvs) {
			if (idx == 1) {
				pos -= Vector3.up * 0.75f;
				scale.y *= 0.5f;
				for (int i = 0; i < uvs.Length; ++i) {
					uvs[i].y /= 2f;
					uvs[i] -= Vector2.up * 0.5f;
				}
			}
			if (idx == 2) {
				pos -= Vector3.up * 1.25f;
				scale.y *= 0.5f;
				for (int i = 0; i < uvs.Length; ++i) {
					uvs[i].y /= 2f;
					uvs[i] -= Vector2.up * 1f;
				}
			}
		});
		mh.Move(-Vector3.up*0.5f);
		mh.Rotate(Vector3.right*-90f);
		init_vecs = mh.mesh.vertices;
		vecs = new Vector3[init_vecs.Length];
		Redraw();
	}

	Vector3 start {
		get { return _start; }
		set {
			if (_start != value) {
				redraw = true;
			}
			_start = value;
		}
	}
	public Vector3 end {
		get { return _end; }
		set {
			if (_end != value) {
				redraw = true;
			}
			_end = value;
		}
	}
	public float width {
		get { return _width; }
		set {
			if (_width != value) {
				redraw = true;
			}
			_width = value;
		}
	}
	public Transform start_target {
		get { return _start_target; }
		set { _start_target = value; }
	}
	public Transform end_target {
		get { return _end_target; }
		set { _end_target = value; }
	}

	void Update() {
		if (start_target) {
			if (0f < anim_speed) {
				// With anim_speed above zero the start follows the target smoothly; otherwise it
				// snaps to it.
				transform.position = Vector3.Lerp(transform.position, start_target.position + start_target_diff, Time.deltaTime * anim_speed);
			} else {
				transform.position = start_target.position + start_target_diff;
			}
		}
		if (end_target) {
			end = end_target.position + end_target_diff;
		}
	}

	void LateUpdate() {
		start = transform.position;
		if (redraw) {
			Redraw();
		}
	}

	void Redraw() {
		Vector3 span = end - start;
		float len = span.magnitude;
		// The rest length is 2, and vertices beyond z = 1 move out by the excess: a 5-unit span
		// pushes them 3 further, and spans under 2 leave the mesh unstretched.
		float len_def = len-2;
		if (len_def < 0f) len_def = 0f;
		System.Array.Copy(init_vecs, vecs, init_vecs.Length);
		for (int i = 0; i < vecs.Length; ++i) {
			if (1f < vecs[i].z) {
				vecs[i].z += len_def;
			}
			vecs[i].x *= width;
		}
		mh.mesh.vertices = vecs;

		if (old_color != color) {
			mh.Color(color);
		}
		old_color = color;

		// LookAt turns the local z axis, along which the mesh is stretched, toward end.
		transform.position = start;
		transform.LookAt(end);
	}

	public Color color {
		get { return _color; }
		set {
			if (_color != value) {
				redraw = true;
			}
			_color = value;
		}
	}
}
