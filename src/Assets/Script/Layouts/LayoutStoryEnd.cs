/*
 * Plays the ending scene of an adventure in the alert panel, choosing one of two scripted
 * sequences by whether the adventure is the last. Both sequences slide the panel in, fade the
 * title in and start serif. They animate the act node against mon-box through the inherited act
 * fields and the act_walk and mon_fuwa coroutines, while jump and long_jump move transforms by
 * hand under gravity. Touching submit starts remove_anim and sets end.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class LayoutStoryEnd : LayoutStory
{
	const string RESOURCE_ACTOR = "Adventures/imgs";
	const int ACTOR_WIDTH = 19;
	const int ACTOR_HEIGHT = 28;
	public bool end = false;

	protected override string text {
		get {
			// Text for this layout is the espeech entry of the current adventure's hash.
			return Data.adventure.hash["espeech"];
		}
	}

	protected override bool OnTouch (XmlLayout.DomNode node, TouchSide.Event evt)
	{
		if(node.id == "submit") {
			StartCoroutine("remove_anim");
			end = true;
			return true;
		}
		return base.OnTouch (node, evt);
	}
	
	protected override IEnumerator start_anim ()
	{
		if(Data.adventure.is_last) {
			yield return StartCoroutine("start_anim2");
		}
		else {
			yield return StartCoroutine("start_anim1");
		}
	}
	
	protected IEnumerator start_anim1()
	{
		// The submit label reads To Be Continued because this branch runs when more adventures
		// follow.
		doc.GetElementById("submit").domText.text = "To Be Continued";
		doc.GetElementById("submit").domText.innerStyles.Add("character-height", "16");
		
		XmlLayout.DomNode body = doc.GetElementById("alert");
		// The body stays transparent for 0.3 s, then the document drops from 10 units up to y 0 in
		// 0.6 s; ignoretimescale keeps it moving even under a zero time scale.
		body.innerStyles.Add("opacity", "0");
		yield return new WaitForSeconds(0.3f);
		
		doc.transform.localPosition = Vector3.up*10;
		iTween.MoveTo(doc.gameObject, iTween.Hash("y", 0, "islocal", true, "time", 0.6f
				, "ignoretimescale", true, "easetype", iTween.EaseType.easeOutBack));
		body.innerStyles.Add("opacity", "1");
		
		XmlLayout.DomNode title = doc.GetElementById("alert-title");
		title.domText.text = Data.adventure.name;
		anims.Add(new XmlLayout.AnimDelegate(0, 1, 1, iTween.EaseType.linear)).SetFunc((fval) => {
			title.innerStyles.Add("opacity", fval + "");
			return true;
		});
		
		StartCoroutine("serif");
		
		act = doc.GetElementById("act");
		
		XmlLayout.DomNode mon_box = doc.GetElementById("mon-box");
		XmlLayout.NodeList mons = mon_box.GetElementsByClassName("mon");
		XmlLayout.DomNode alert1 = doc.GetElementById("alert-mark-right");
		mons[1].innerStyles.Add("visibility", "hidden");
		
		Vector3 act_pos = act.transform.localPosition;
		// act starts 4.75 units left of its layout position, which is kept in act_pos as the
		// turning point for the chase.
		act.transform.localPosition -= Vector3.right*4.75f;
		
		act_x_vec = 1;
		act_uv_y = 0;
		StartCoroutine("act_walk", 6);
		// Eight hops of about 0.8 s each (2*4/9.8) give roughly 6.5 s of bouncing before mon-box
		// slides in to x -3.
		for(int ii=0; ii<8; ii++) {
			yield return StartCoroutine("long_jump");
		}
		
		iTween.MoveTo(mon_box.gameObject, iTween.Hash("x", -3, "islocal", true, "time", 2.5f
				, "easetype", iTween.EaseType.linear));
		StartCoroutine("mon_fuwa", mons);
		for(int ii=0; ii<3; ii++) {
			yield return StartCoroutine("long_jump");
		}
		
		act_uv_y = 1;
		act_x_vec = 1;
		alert1.innerStyles.Add("visibility", "visible");
		alert1.innerStyles.Add("left", "-7%");
		yield return new WaitForSeconds(0.4f);
		alert1.innerStyles.Add("visibility", "hidden");
		float time = 1.5f;
		// Endless chase: act runs to act_pos.x and then out to -act_pos.x-2, and mon-box follows
		// each leg after a random 0.5 to 1.0 s delay. The visible mon element is swapped with the
		// direction. The first leg takes 1.5 s and all later ones 3 s, each followed by 1.5 s of
		// waiting.
		while(true) {
			act_x_vec = -1;
			mons[0].innerStyles.Add("visibility", "visible");
			mons[1].innerStyles.Add("visibility", "hidden");
			iTween.MoveTo(act.gameObject, iTween.Hash("x", act_pos.x, "islocal", true
					, "time", time, "easetype", iTween.EaseType.linear));
			iTween.MoveTo(mon_box.gameObject, iTween.Hash("x", act_pos.x, "islocal", true
					, "delay", Random.Range(0.5f, 1.0f), "time", time, "easetype", iTween.EaseType.linear));
			yield return new WaitForSeconds(time+1.5f);
			
			time = 3;
			act_x_vec = 1;
			mons[0].innerStyles.Add("visibility", "hidden");
			mons[1].innerStyles.Add("visibility", "visible");
			iTween.MoveTo(act.gameObject, iTween.Hash("x", -act_pos.x-2, "islocal", true
					, "time", 3, "easetype", iTween.EaseType.linear));
			iTween.MoveTo(mon_box.gameObject, iTween.Hash("x", -act_pos.x-2, "islocal", true
					, "delay", Random.Range(0.5f, 1.0f), "time", 3, "easetype", iTween.EaseType.linear));
			yield return new WaitForSeconds(4.5f);
		}
	}
	
	protected IEnumerator start_anim2()
	{
		XmlLayout.DomNode body = doc.GetElementById("alert");
		body.innerStyles.Add("opacity", "0");
		yield return new WaitForSeconds(0.3f);
		
		doc.transform.localPosition = Vector3.up*10;
		iTween.MoveTo(doc.gameObject, iTween.Hash("y", 0, "islocal", true, "time", 0.6f
				, "ignoretimescale", true, "easetype", iTween.EaseType.easeOutBack));
		body.innerStyles.Add("opacity", "1");
		
		XmlLayout.DomNode title = doc.GetElementById("alert-title");
		title.domText.text = Data.adventure.name;
		anims.Add(new XmlLayout.AnimDelegate(0, 1, 1, iTween.EaseType.linear)).SetFunc((fval) => {
			title.innerStyles.Add("opacity", fval + "");
			return true;
		});
		
		StartCoroutine("serif");
		
		act = doc.GetElementById("act");
		
		XmlLayout.DomNode mon_box = doc.GetElementById("mon-box");
		XmlLayout.NodeList mons = mon_box.GetElementsByClassName("mon");
		mons[1].innerStyles.Add("visibility", "hidden");
		
		// Here act is not shifted; act and mon-box walk toward each other for 2.5 s, to x 1.5 and
		// x -3.
		Vector3 act_pos = act.transform.localPosition;
		
		act_x_vec = 1;
		act_uv_y = 1;
		StartCoroutine("act_walk", 6);
		StartCoroutine("mon_fuwa", mons);
		
		iTween.MoveTo(act.gameObject, iTween.Hash("x", 1.5f, "islocal", true, "time", 2.5f
				, "easetype", iTween.EaseType.linear));
		iTween.MoveTo(mon_box.gameObject, iTween.Hash("x", -3, "islocal", true, "time", 2.5f
				, "easetype", iTween.EaseType.linear));
		
		yield return new WaitForSeconds(2.5f);
		StopCoroutine("act_walk");
		mon_fuwa_stop = true;
		DrawAct(1);
		yield return new WaitForSeconds(1.0f);
		StopCoroutine("mon_fuwa");
		yield return new WaitForSeconds(0.4f);
		StopCoroutine("act_walk");
		DrawAct(2);
		iTween.MoveBy(act.gameObject, iTween.Hash("x", 0.5f, "islocal", true, "time", 0.5f
				, "easetype", iTween.EaseType.easeOutBack));
		iTween.MoveBy(mon_box.gameObject, iTween.Hash("x", -0.5f, "islocal", true, "time", 0.5f
				, "easetype", iTween.EaseType.easeOutBack));
		yield return new WaitForSeconds(0.5f);
		
		yield return new WaitForSeconds(0.3f);
		DrawAct(2);
		// jump runs beside the frame changes below, lifting act and mon-box together while pushing
		// them apart; the DrawAct calls one frame apart switch act's frames during the leap.
		StartCoroutine("jump", mon_box);
		DrawAct(1);
		yield return 0;
		DrawAct(0);
		yield return new WaitForSeconds(0.5f);
		DrawAct(1);
		yield return 0;
		DrawAct(2);
		yield return new WaitForSeconds(2.0f);
		
		// mon-box tips 90 degrees and drops to y -1.6 in 0.2 s; act then walks on, hopping
		// forever.
		iTween.RotateTo(mon_box.gameObject, iTween.Hash("z", 90, "islocal", true, "time", 0.2f
				, "easetype", iTween.EaseType.easeOutBounce));
		iTween.MoveTo(mon_box.gameObject, iTween.Hash("y", -1.6f, "islocal", true, "time", 0.2f
				, "easetype", iTween.EaseType.easeOutBounce));
		
		yield return new WaitForSeconds(1.0f);
		
		act_uv_y = 0;
		StartCoroutine("act_walk", 6);
		while(true) {
			yield return StartCoroutine("jump", act);
		}
	}
	
	/// <summary>
	/// Steps a parabola by Time.deltaTime under gravity 9.8. Passed act itself, only act rises,
	/// from vy 3, and stays aloft about 0.6 s. Passed another node, both rise from vy 6 (about 1.2
	/// s, peak about 1.8 units) while act moves left and the other node right at 4 units per
	/// second. Landing is judged by act alone, and only act's y is reset.
	/// </summary>
	IEnumerator jump(XmlLayout.DomNode mon_box)
	{
		float timer = 0;
		float vy = 6;
		if(mon_box == act) {
			vy = 3;
		}
		float init_y = act.transform.localPosition.y;
		while(true) {
			float dt = Time.deltaTime;
			if(mon_box != act) {
				act.transform.localPosition += Vector3.right*(-dt)*4;
				mon_box.transform.localPosition += Vector3.right*dt*4;
			}
			act.transform.localPosition += Vector3.up*vy*dt;
			if(mon_box != act) {
				mon_box.transform.localPosition += Vector3.up*vy*dt;
			}
			vy += -9.8f*dt;
			if(act.transform.localPosition.y < init_y) {
				break;
			}
			yield return 0;
			timer += dt;
		}
		Vector3 lpos = act.transform.localPosition;
		lpos.y = init_y;
		act.transform.localPosition = lpos;
	}
	
	/// <summary>
	/// Vertical hop of act from vy 4: it peaks about 0.82 units up and lands after about 0.82 s.
	/// Its y is then reset to the start so repeated hops do not sink.
	/// </summary>
	IEnumerator long_jump()
	{
		float timer = 0;
		float vy = 4;
		float init_y = act.transform.localPosition.y;
		while(true) {
			float dt = Time.deltaTime;
			act.transform.localPosition += Vector3.up*vy*dt;
			vy += -9.8f*dt;
			if(act.transform.localPosition.y < init_y) {
				break;
			}
			yield return 0;
			timer += dt;
		}
		Vector3 lpos = act.transform.localPosition;
		lpos.y = init_y;
		act.transform.localPosition = lpos;
	}
}
