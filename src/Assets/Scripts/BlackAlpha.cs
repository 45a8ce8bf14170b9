/*
 * Keeps the most recently awakened instance as the static Instance. Setting on shows or hides the
 * dimming by enabling or disabling its renderer.
 */
using UnityEngine;

/// <summary>
/// ステージが止まっている間、画面を暗くする半透明の黒
/// </summary>
public class BlackAlpha : MonoBehaviour {
	static BlackAlpha me = null;
	public static BlackAlpha Instance { get { return me; } }

	void Awake() {
		me = this;
	}

	public bool on {
		get { return renderer.enabled; }
		set { renderer.enabled = value; }
	}
}
