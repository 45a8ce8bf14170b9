/*
 * Shows four rates on the attached TextMesh: the nominal fixed rate, the measured fixed steps per
 * real second, the rate of each frame and a smoothed average of it.
 */
using UnityEngine;

public class FrameRate : MonoBehaviour {
	float realFixedFrameRate;
	float fixedFrameRate;
	float frameRate;
	float avgFrameRate;
	int fixedcnt;
	float fixedstarttime;
	
	// Use this for initialization
	void Start () {
	}
	
	void FixedUpdate()
	{
		if(Time.fixedDeltaTime != 0) {
			fixedFrameRate = 1 / Time.fixedDeltaTime;
			if(fixedcnt == 0) {
				fixedstarttime = Time.realtimeSinceStartup;
			}
			float now = Time.realtimeSinceStartup;
			if(now - fixedstarttime > 0) {
				// The window starts over every 60 steps. At count 0 the start time was just reset,
				// so the elapsed time is zero and the measured rate keeps its old value.
				realFixedFrameRate = fixedcnt * 1 / (now - fixedstarttime);
			}
			fixedcnt++;
			if(fixedcnt >= 60) {
				fixedcnt = 0;
			}
		}
	}

	// Update is called once per frame
	void Update () {
		if(Time.deltaTime != 0) {
			frameRate = 1 / Time.deltaTime;
			if(avgFrameRate == 0) avgFrameRate = frameRate;
			// Each frame adds 1/30 of its weight to the average. The first sample seeds the
			// average so it does not climb up from zero.
			avgFrameRate = (avgFrameRate * 29 + frameRate) / 30;
		}
		string r = "rf:" + Mathf.RoundToInt(realFixedFrameRate) + "\tf:" + Mathf.RoundToInt(fixedFrameRate) + "\tau:" + Mathf.RoundToInt(avgFrameRate) + "\tu:" + Mathf.RoundToInt(frameRate);
		GetComponent<TextMesh>().text = r;
		renderer.sortingOrder = 65535;
	}
}
