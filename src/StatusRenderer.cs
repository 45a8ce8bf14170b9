/*
 * Base for world-space status displays. Each frame it reads a current and a maximum value by
 * property name from any object through reflection, and calls ReDraw when they change. It can also
 * face the camera and follow a target transform. Subclasses override ReDraw to draw the values.
 */
using UnityEngine;
using System.Reflection;

public class StatusRenderer : MonoBehaviour {

	public bool look_camera = true;
	
	protected bool redraw_flag;

	protected float _max = 1;
	/// <summary>
	/// Lowering max below now clamps now to it.
	/// </summary>
	public float max { get { return _max; } set { if (_max != value) redraw_flag = true; _max = value; if (_max < _now) _now = _max;} }
	protected float _now;
	public float now { get { return _now; } set { if (_now != value) redraw_flag = true; _now = value; redraw_flag = true; } }
	
	bool visible_flag = true;
	public bool visible { set { visible_flag = value; redraw_flag = true; } }
	
	Transform target = null;
	Vector3 position = Vector3.zero;
	
	object status = null;
	string now_prop = null, max_prop = null;
	public virtual void SetStatus (object status, string now_prop, string max_prop) {	
		this.status = status;
		this.now_prop = now_prop;
		this.max_prop = max_prop;
	}

	protected virtual void Update () {
		
			if (status != null) {
				
				if (now_prop != null) {
					
					var pinfo = status.GetType().GetProperty (now_prop);
					
					if (pinfo != null) {
						
						try {
							
							// Unboxing a boxed int as float throws InvalidCastException, so int
							// properties fall back to the int cast; other types still throw.
							now = (float)pinfo.GetValue (status, null);
							
						} catch (System.InvalidCastException) {
							
							now = (int)pinfo.GetValue (status, null);
							
						}
						
					}
					
				}
				
				// Read after now, so a lowered max clamps the new now in the same frame.
				if (max_prop != null) {
					
					var pinfo = status.GetType().GetProperty (max_prop);
					
					if (pinfo != null) {
						
						try {
							
							max = (float)pinfo.GetValue (status, null);
							
						} catch (System.InvalidCastException) {
							
							max = (int)pinfo.GetValue (status, null);
							
						}
						
					}
					
				}
				
			}
			
			// Visibility is applied to every child renderer only on a redraw, which the visible
			// setter forces.
			if (redraw_flag) {
				ReDraw ();
				foreach (var rend in GetComponentsInChildren<Renderer>())
					rend.enabled = visible_flag;
			}
		
		redraw_flag = false;
		
		if (look_camera) transform.eulerAngles = Camera.main.transform.eulerAngles;
		
		if (target) {
			transform.position = target.position + position;
		}
		
	}
	
	/// <summary>
	/// Moves at once, so the display does not sit at its old place until the next Update.
	/// </summary>
	public void SetTarget (Transform target, Vector3 position) {
		
		this.target = target;
		this.position = position;
		transform.position = target.position + position;
		
	}
	
	protected virtual void ReDraw () {}
	
}
