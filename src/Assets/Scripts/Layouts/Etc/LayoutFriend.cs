/*
 * Shows another user's party, taken from the before_node's "user" entry, and lets the player
 * remove that user as a friend. OnReady first downloads the party's monster images and only then
 * runs the base OnReady. If the download fails, an alert is shown and the panel goes back instead.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using XmlLayout;

public class LayoutFriend : LayoutParty {
	ServerData.OtherUser _friend;
	public virtual ServerData.OtherUser friend {
		get {
			if(_friend == null) {
				// Read once and cached; the panel must be created with a before_node that holds an
				// OtherUser under "user".
				_friend = (ServerData.OtherUser) before_node["user"];
			}
			return _friend;
		}
	}
	
	Party _party;
	override protected Party party {
		get {
			if(_party == null) {
				_party = new Party();
				foreach(Status status in friend.statuses) {
					_party.Add(status);
				}
			}
			return _party;
		}
	}
	
	protected override void OnLoad() {
		base.OnLoad();
		doc.GetElementById("chara-select-title").domText.text = friend.name;
	}
	
	protected override void OnReady() {
		StartCoroutine("ready");
	}
	
	IEnumerator ready() {
		ServerData.IndividualFiles mimgs = new ServerData.IndividualFiles();
		foreach(Status status in party) {
			if(status != null) {
				mimgs.AddMonster(status.no);
			}
		}
		// 0 while loading, 1 on success and 2 on failure, set by the load callback.
		int waiting_img = 0;
		mimgs.Load(delegate(bool success) {
			if(success) {
				waiting_img = 1;
			} else {
				waiting_img = 2;
			}
		});
		while(waiting_img == 0) {
			yield return 0;
		}
		if(waiting_img == 2) {
			LayoutAlert alert = PanelChoice.Instance.CreateAlert();
			alert.SetText("サーバーとの接続に失敗しました。");
			alert.SetSubmit("ＯＫ", delegate() {
				PanelChoice.Instance.Back();
			});
			yield break;
		}
		foreach(Status status in party) {
			if(status != null) {
				PanelChoice.Instance.ReCharacterIcon(status.no);
			}
		}
		NodeList icons = doc.GetElementsBySelector(".monster > .icon");
		foreach(DomNode icon in icons) {
			icon.SendRedraw(DomNode.Redraw.All);
		}
		
		base.OnReady();
	}
	
	protected override void DrawCharacters() {
		base.DrawCharacters();
		foreach(DomNode node in characters) {
			// Empty slots get an empty href, so touching them leads nowhere.
			if(node["character"] == null) {
				node.attributes["href"] = string.Empty;
			}
		}
	}
	
	protected override bool OnTouch(DomNode node, TouchSide.Event evt) {
		if(node.id == "submit" || node.id == "cancel") {
			if(node.id == "submit") {
				Data.player.friends.Remove(friend.uid);
				ServerData.RemoveFriend(friend);
				Data.Save();
			}
			// When no friends remain, one extra Back also leaves the emptied friend list.
			if(ServerData.get_friends(ServerData.FriendOrder.Friend).Count == 0) {
				PanelChoice.Instance.Back();
			}
			PanelChoice.Instance.Back();
			return true;
		}
		return base.OnTouch(node, evt);
	}
}
