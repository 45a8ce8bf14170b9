/*
 * Balloon panel tinted with a property's colour, scaled by scale and drawn at sorting order 21,
 * with no animation over time.
 */
using UnityEngine;
using System.Collections;

public class WeekPanel : BaloonPanel {

	public Status.Property prop = Status.Property.None;
	public float scale = 1;
	
	/// <summary>
	/// Write-only; it adds to uv_x, so repeated sets accumulate.
	/// </summary>
	public int prop_bias_no { set { uv_x += value; } }
	
	protected override IEnumerator anim () {
		
		renderer.sortingOrder = 21;
		
		mh.Scale (Vector3.one*scale*1f);
		mh.Color ( Status.PropertyColor (prop) );
		
		
		yield break;
		
	}
	
}
