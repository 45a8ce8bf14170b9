/*
 * Shows a status as a row of lamp segments. When StatusRenderer asks for a redraw, ReDraw grows or
 * trims the row to _max, lights the first _now and keeps the row centred.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using UnityEngine;

public class Rumps : StatusRenderer
{
	public Transform vrump;
	public Rump.RumpType rump_type = Rump.RumpType.Chucker;
	Rump.RumpType old_rump_type = Rump.RumpType.Chucker;

	List<Rump> rumps = new List<Rump> ();

	public float height = 1f;

	// Update is called once per frame
	protected override void Update ()
	{
		// A type change also forces a redraw.
		redraw_flag |= (old_rump_type != rump_type); 
		old_rump_type = rump_type;
		base.Update ();
	}

	protected override void ReDraw ()
	{
		// Values are truncated, so 3.9 lamps become 3.
		int max = (int)_max;
		int now = (int)_now;
		if (max < rumps.Count) {
			for (int i=rumps.Count - 1; i>=max; i--) {
				Destroy (rumps [i].gameObject);
				rumps.RemoveAt (i);
			}
		} else if (rumps.Count < max) {
			int add = max - rumps.Count;
			for (int i=0; i<add; i++) {
				Transform r = (Transform)Instantiate (vrump);
				Rump num = r.GetComponent<Rump> ();
				rumps.Add (num);
				r.parent = transform;
				num.rump_type = rump_type;
				num.Make (height);
			}
		}

		for (int i=0; i<rumps.Count; i++) {
			rumps [i].on = (i < now);
			rumps [i].rump_type = rump_type;
			// Centres the row, e.g. four lamps of height 1 sit at x -1.5, -0.5, 0.5, 1.5.
			rumps [i].transform.localPosition =
				new Vector3 (height * (i + 0.5f - rumps.Count / 2f), 0, 0);
		}
	}
}
