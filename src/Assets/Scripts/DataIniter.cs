/*
 * Initializes Data once in Awake, and when the app resumes outside the stage scene after more than
 * four hours paused, sends it to the title through LayoutLoading.
 */
using UnityEngine;
using System;

public class DataIniter : MonoBehaviour {
	static DataIniter me = null;
	public static DataIniter Instance {
		get { return me; }
	}

	DateTime pause_utc;

	void Awake() {
		me = this;
		Data.Init();
		enabled = false;
	}

	public void OnApplicationPause(bool pause) {
		if (pause) {
			pause_utc = DateTime.UtcNow;
		} else {
			if (Application.loadedLevelName != "stage") {
				if (System.TimeSpan.FromHours(4) < DateTime.UtcNow - pause_utc) {
					LayoutLoading.Instance.Show("title");
				}
			}
		}
	}
}
