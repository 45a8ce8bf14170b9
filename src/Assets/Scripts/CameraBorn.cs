/*
 * Moves and turns the camera each frame toward a followed point so that the point sits at a chosen
 * vertical edge of the view. The followed point is either a fixed position or a target transform
 * plus an offset. Update measures how wide the screen is at the near clip plane and scales an
 * offset so that width equals radius. It then rotates the offset by euler and eases the camera
 * toward the point minus that offset. Start must run first, because Update uses the Camera that
 * Start caches.
 */
using UnityEngine;

public class CameraBorn : MonoBehaviour {
	
	public enum Vertical {
		DOWN = -1,
		CENTER = 0,
		UP = 1
	}
	
	private Camera cmr;
	
	private Transform _target;
	private Vector3 _position = Vector3.zero;
	private Vector3 _targetPosition = Vector3.zero;
	public Vector3 position {
		get {
			// With a target set, its live position plus the offset is followed. Setting position
			// drops the target, and setting target zeroes the offset, so assign target first and
			// targetPosition after it.
			if(_target) return _target.position + _targetPosition;
			else return _position;
		}
		set {
			_target = null;
			_targetPosition = Vector3.zero;
			_position = value;
		}
	}
	public Transform target {
		get { return _target; }
		set {
			_target = value;
			_targetPosition = Vector3.zero;
			_position = Vector3.zero;
		}
	}
	public Vector3 targetPosition {
		get { return _targetPosition; }
		set { _targetPosition = value; }
	}
	
	public Vector3 euler = Vector3.right * 16;
	public Vertical vertical = Vertical.DOWN;
	public float radius = 1.0f;
	
	// Use this for initialization
	protected void Start () {
		cmr = GetComponent<Camera>();
	}
	
	// Update is called once per frame
	protected virtual void Update () {
		
		Rect sRect = GetScreenRect();
		float sHorizonY = 0;
		float vAdd = 0;
		switch(vertical) {
		case Vertical.UP:
			sHorizonY = sRect.yMin;
			vAdd = 1;
			break;
		case Vertical.DOWN:
			sHorizonY = sRect.yMax;
			vAdd = -1;
			break;
		}
		
		Vector3 wVerticalTop = cmr.ScreenToWorldPoint(new Vector3(sRect.center.x, sRect.yMin, cmr.nearClipPlane));
		Vector3 wVerticalBottom = cmr.ScreenToWorldPoint(new Vector3(sRect.center.x, sRect.yMax, cmr.nearClipPlane));
		Vector3 wHorizonLeft = cmr.ScreenToWorldPoint(new Vector3(sRect.xMin, sHorizonY, cmr.nearClipPlane));
		Vector3 wHorizonRight = cmr.ScreenToWorldPoint(new Vector3(sRect.xMax, sHorizonY, cmr.nearClipPlane));
		float wVerticalLength = (wVerticalTop - wVerticalBottom).magnitude;
		float wHorizonLength = (wHorizonLeft - wHorizonRight).magnitude;
		
		// rate makes the horizon span equal radius, e.g. radius 1 over a 2-unit span gives 0.5.
		// For the full-screen rect the x term and the centre term are zero, so with DOWN and a
		// 1.5-unit vertical span d is (0, -0.375, near clip * 0.5).
		float rate = radius / wHorizonLength;
		Vector3 d = new Vector3(wHorizonLength * (sRect.center.x / Screen.width - 0.5f), -wVerticalLength * (sRect.center.y / Screen.height - 0.5f) + wVerticalLength * vAdd * 0.5f, cmr.nearClipPlane) * rate;
		
		Vector3 r = Quaternion.Euler(euler) * d;
		
		float lerp = 4.0f;
		// The factor VTime.deltaTime times 4 closes a share of the remaining gap each frame, e.g.
		// 0.016 s closes 6.4%, so the camera eases toward the point instead of jumping.
		transform.position = Vector3.Lerp(transform.position, position - r, VTime.deltaTime*lerp);
		
		Quaternion q = Quaternion.Lerp(Quaternion.Euler(transform.eulerAngles), Quaternion.Euler(euler), VTime.deltaTime*lerp);
		transform.eulerAngles = q.eulerAngles;
	}
	
	/// <summary>
	/// A subclass can return a smaller rect; the centre terms in Update are then no longer zero.
	/// </summary>
	protected virtual Rect GetScreenRect() {
		return new Rect(0, 0, Screen.width, Screen.height);
	}
}
