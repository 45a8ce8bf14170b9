/*
 * On each left click, spawns a pointer under the cursor just past the camera's near clip plane,
 * drawn at sorting order 1000.
 */
using UnityEngine;

public class TouchPointers : MonoBehaviour {

	public Transform vpointer;
	
	void Update () {
		
		if (Input.GetMouseButtonDown (0)) {
			
			var mpos = Input.mousePosition;
			mpos.z = Camera.main.nearClipPlane*1.01f;
			var wpos = Camera.main.ScreenToWorldPoint(mpos);
			
			var pointer = (Transform)Instantiate (vpointer);
			pointer.parent = transform;
			pointer.position = wpos;
			pointer.localEulerAngles = Vector3.zero;
			pointer.renderer.sortingOrder = 1000;
			
		}
		
		
	}
	
}
