/*
 * Shows the ranking for the adventure just finished, then leads on to the "periphery" screen. If
 * rankers for the same adventure key are already cached, it reuses them. Otherwise it waits for
 * the finish log to be sent before asking the server for the ranking.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using XmlLayout;

public class LayoutFinishRankingList : LayoutRankingList {
	
	override public Adventure adventure {
		get {
			return Data.adventure;
		}
	}

	protected override void OnReady() {
		DomNode line_box = doc.GetElementByClassName("line-box");
		if(line_box) {
			if(last_adventure_key == Adventure.CreateAdventureKey(adventure.category.group.no, adventure.category.no, adventure.no)) {
				wait_loaded(adventure.category.group.no, adventure.category.no, adventure.no, last_rankers);
			} else {
				StartCoroutine("put_log");
			}
		}
	}
	
	IEnumerator put_log() {
		var time = Time.realtimeSinceStartup;
		// Polls each frame while sended_log_type is still 0, giving up after 10 seconds of real
		// time.
		while(LayoutAdventureFinishPlayer.sended_log_type == 0 && 10 >= Time.realtimeSinceStartup - time) {
			yield return 0;	
		}
		Debug.Log("Sended_Log_Type:" + LayoutAdventureFinishPlayer.sended_log_type);
		// A value of 0 (timeout) or below means no ranking is requested; the alert's OK goes
		// straight to the next screen.
		if(LayoutAdventureFinishPlayer.sended_log_type <= 0) {
			LayoutAlert alert = PanelChoice.Instance.CreateAlert();
			alert.SetText("ランキングが取得できませんでした。");
			alert.SetSubmit("ＯＫ", delegate() {
				GoNext();
			});
			yield break;
		}
		
		ServerData.LoadRanking(adventure.category.group.no, adventure.category.no, adventure.no, wait_loaded);
	}
	
	protected override void GoNext() {
		LayoutLoading.Instance.Show("periphery");
		
	}
	
	protected override bool OnTouch(DomNode node, TouchSide.Event evt) {
		// base.OnTouch runs first for every touch; a "ranking-list" link also removes this panel.
		bool ret = base.OnTouch(node, evt);
		string href = node.attributes["href"];
		if(href == "ranking-list") {
			PanelChoice.Instance.Remove(this);
		}
		if(node.id == "submit") {
			GoNext();
			return true;
		} else {
			return ret;
		}
	}
}
