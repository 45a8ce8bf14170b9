/*
 * Shows a boss warning. Once the layout is ready, the "alert" node drops in from 4 units above and
 * holds. It then nudges down and toward the camera, and flies up and away while fading. The panel
 * destroys itself about 3.2 seconds after the animation starts. All waits use scaled time.
 */
using UnityEngine;
using System.Collections;

public class BossPanel : LayoutPanel {
	protected override void Start ()
	{
		base.Start ();
	}

	protected override void OnLoad ()
	{
		base.OnLoad ();
	}
	
	protected override void OnReady ()
	{
		base.OnReady ();
		StartCoroutine("sword_anim");
	}
	private IEnumerator sword_anim() {
		yield return 0;
		XmlLayout.DomNode alert = doc.GetElementByClassName ("alert");
		alert.innerStyles.Add("visibility","visible");
		// Starting 4 units up and moving by -4 puts the alert back at its layout position.
		alert.transform.localPosition = Vector3.up*4;
		iTween.MoveBy(alert.gameObject,iTween.Hash("y", -4, "islocal",true, "time",0.5f, "easetype", iTween.EaseType.easeOutBack));
		yield return new WaitForSeconds(1.5f);
		iTween.MoveBy(alert.gameObject,iTween.Hash("y", -1f,"z", -.5f, "islocal",true, "time",0.2f, "easetype", iTween.EaseType.easeOutQuad));
		yield return new WaitForSeconds(0.2f);
		// Both tweens start together, so the alert fades in the first 0.4 of its 0.8-second
		// flight.
		iTween.MoveBy(alert.gameObject,iTween.Hash("y", 3,"z", -5, "islocal",true, "time",0.8f, "easetype", iTween.EaseType.easeOutCubic));
		iTween.FadeTo (alert.gameObject, iTween.Hash ("alpha", 0, "time", 0.4f, "easetype", iTween.EaseType.linear));
		
		yield return new WaitForSeconds(1);
		Destroy(gameObject);
	}
}
