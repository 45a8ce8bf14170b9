/*
 * A camera that shakes in response to damage. Awake registers it as the static instance.
 */
using UnityEngine;
using System;

public class PlaceCameraBorn : CameraBorn {
	public static PlaceCameraBorn me = null;
	public static PlaceCameraBorn Instance {
		get {
			return me;
		}
	}
	private float damage_time;

	void Awake () {
		me = this;
	}

	protected override void Update () {
		base.Update ();
		if(Time.timeScale == 0) {
			return;
		}
		if(0 < damage_time) {
			// A random offset of up to a tenth of the shake strength per axis is added to the
			// position each frame.
			transform.localPosition += new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)) * damage_time * 0.1f;
		}
		// The shake fades each frame by a factor of (1 - 2*dt), about 0.967 at 60 fps. It is
		// frozen while timeScale is 0.
		damage_time *= (1 - Time.deltaTime * 2);
	}
	
	public void Damage(int damage) {
		// Any negative strength is cleared before the damage is added.
		if(damage_time < 0f) {
			damage_time = 0f;
		}
		damage_time += damage;
	}

	protected override Rect GetScreenRect() {
		var size = Places.Instance.ScreenSize();
		return new Rect(0, 0, size.x, size.y);
	}
}
