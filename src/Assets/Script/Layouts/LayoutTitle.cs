/*
 * Runs the title screen. When ready, it reloads the term data, blinks the start label, registers
 * each non-null status's monster number with the loading layout one per frame, fades the alert out
 * after five seconds and shows an ad. Touches are routed by the node's href to the agreement
 * panel, the tutorial or the periphery loading screen.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class LayoutTitle : LayoutPanel
{
	static public bool popuped = false;

	protected override void OnReady ()
	{
		popuped = false;
		base.OnReady ();
		ServerData.LoadTerm();
		StartCoroutine("start_blink");
		
		StartCoroutine("check_statuses");
		
		StartCoroutine("auto_remove_alert");
		AdMobManager.instance.show();
	}
	
	IEnumerator check_statuses()
	{
		for(int ii=0; ii<Data.statuses.Count; ++ii) {
			if(Data.statuses[ii] != null) {
				LayoutLoading.Instance.AddMonsterNo(Data.statuses[ii].no);
			}
			yield return 0;
		}
	}
	
	IEnumerator test_lv()
	{
		// Checks Status.LevelToExp against Status.ExpToLevel for bias 1 to 19 and levels 1 to 300:
		// every exp from the previous threshold up to one below this level's threshold must map to
		// level ii-1. The first mismatch is logged and ends the check, and the loop yields every
		// tenth level to spread the work over frames.
		for(int bias=1; bias<20; ++bias) {
			bool out_flag = false;
			int old_exp = 1;
			for(int ii=1; ii<=300; ++ii) {
				int exp = Status.LevelToExp(ii, bias);
				if(exp == 0) {
					continue;
				}
				
				Debug.Log("lv:" + ii + ", " + exp +" , bias:" + bias);
				
				for(int ei=old_exp; ei<exp; ++ei) {
					if(Status.ExpToLevel(ei, bias) != ii-1) {
						out_flag = true;
						Debug.Log("Out Exp:" + (ii-1) + " <> " + Status.ExpToLevel(ei, bias) + ", " + ei + ", " + exp);
						break;
					}
				}
				
				if(out_flag) {
					break;
				}
				
				if(ii % 10 == 0) {
					yield return 0;
				}
				old_exp = exp;
			}
			if(out_flag) {
				break;
			}
		}
	}
	
	IEnumerator start_blink()
	{
		XmlLayout.DomNode start = doc.GetElementById("start");
		float time = 0;
		while(true) {
			// Opacity (cos(3t)+1)/2 swings between 0 and 1 with a period of about 2.1 s (2*pi/3).
			start.innerStyles.Add("opacity", ((Mathf.Cos(time*3)+1)/2)+"");
			yield return 0;
			time += Time.deltaTime;
		}
	}

	bool removed = false;
	IEnumerator auto_remove_alert()
	{
		yield return new WaitForSeconds(5.0f);
		StartCoroutine("remove_alert");
	}

	IEnumerator remove_alert()
	{
		// The removed flag lets the five-second timer and a tap share this coroutine: whichever
		// comes second returns at once, so the 0.4 s fade and Remove happen once.
		if(removed) {
			yield break;
		}
		removed = true;
		XmlLayout.DomNode alert_node = doc.GetElementById("alert");
		anims.Add(new XmlLayout.AnimDelegate(1, 0, 0.4f, iTween.EaseType.linear)).SetFunc((fval) => {
			alert_node.innerStyles.Add("opacity", fval + "");
			return true;
		});
		yield return new WaitForSeconds(0.4f);
		alert_node.Remove();
	}

	protected override bool OnTouch (XmlLayout.DomNode node, TouchSide.Event evt)
	{
		if(node.id == "alert") {
			StartCoroutine("remove_alert");
			return true;
		}
		
		switch(node.attributes["href"]) {
		case "continue":
			// Without a stored agreement, the agreement screen becomes the root and the title
			// destroys itself.
			if(!LayoutAgreement.CheckAgreeHash()) {
				LayoutPanel panel = PanelChoice.Instance.Create("agreement-title");
				PanelChoice.Instance.ChangeRoot(panel);
				
				GameObject.Destroy(gameObject);
				
				return true;
			}

			if(!Tutorial.Instance.is_firstcleared) {
				Tutorial.Instance.GoTutorial();
			}
			else {
				LayoutLoading.Instance.Show("periphery");
			}
			return true;
		case "init":
			Data.Reset();
			ServerData.LoadTerm();
			LayoutLoading.Instance.Show("periphery");
			return true;
		}
		return false;
	}

	protected override void Update ()
	{
		base.Update ();
		// Escape, which the Android back button also sends, quits the app.
		if(Input.GetKeyDown(KeyCode.Escape)) {
			Application.Quit();
		}
	}
}
