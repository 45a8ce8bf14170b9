/*
 * Countdown display that reads its own timer property through StatusRenderer. It shows whole
 * seconds, or the skill's remaining turns when turn is set, and destroys itself once the value
 * reaches 0.
 */
using UnityEngine;

public class TimerPanel : StatusRenderer {

	Word tcounter;

	float _timer;
	/// <summary>
	/// Rounds up: 2.3 shows 3, and 0 is reached only when _timer is 0 or below.
	/// </summary>
	public int timer { get { return Mathf.CeilToInt(_timer); } set { _timer = value; SetStatus (this, "timer", null);  } }
	
	public ActiveSkills.ASkillObj askillobj;
	
	public bool turn;
	
	protected override void ReDraw () {
		
		if ( ! tcounter) {
			
			tcounter = transform.Find ("Counter").GetComponent<Word>();
			tcounter.renderer.sortingOrder = 1;
			
		}
		
		if (now <= 0) {
			
			tcounter.text = string.Empty;
			Destroy (gameObject);
			
		} else if (turn) {
			
			tcounter.text = "Turn " + now;
			
		} else {
			
			tcounter.text = now.ToString();
			
		}
		
	}
	
	protected override void Update () {
		
		if (turn) {
			
			_timer = askillobj.rest_turn;
			
		} else {
			
			_timer -= Time.deltaTime;
			
		}
		
		// Runs after _timer is updated, so the base class reads this frame's value.
		base.Update ();
		
	}
	
}
