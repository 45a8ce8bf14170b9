/*
 * Variant of the friend screen for an incoming friend request. Depending on the friend limit, it
 * shows either the accept boxes or the list-full boxes. On accept, it records the friendship on
 * the server.
 */
using UnityEngine;
using XmlLayout;

public class LayoutFriendApproval : LayoutFriend {
	
	protected override void OnLoad() {
		base.OnLoad();
		doc.GetElementById("chara-select-title").domText.text = friend.name;
		// At or above max_friend_num, the box-ok nodes are hidden; otherwise the box-ng nodes are
		// hidden.
		if(Data.player.max_friend_num <= Data.player.friends.Count) {
			foreach(DomNode node in doc.GetElementsByClassName("box-ok")) {
				node.innerStyles.Add("existence", "nil");
			}
		} else {
			foreach(DomNode node in doc.GetElementsByClassName("box-ng")) {
				node.innerStyles.Add("existence", "nil");
			}
		}
	}
	
	protected override bool OnTouch(DomNode node, TouchSide.Event evt) {
		if(node.id == "submit" || node.id == "cancel") {
			if(node.id == "submit") {
				GLog.Values data = GLog.Values.Hash("uid_to", friend.uid, "state", 2, "time", GLog.Values.utc);
				data.path = "putfriend.xml";
				data.Send();
				ServerData.AddFriend(friend);
			}
			// The request is dropped whether it was accepted or declined; if no requests remain,
			// an extra Back also leaves the request list.
			ServerData.RemoveFriendOrder(friend);
			Data.Save();
			if(ServerData.get_friends(ServerData.FriendOrder.Order).Count == 0) {
				PanelChoice.Instance.Back();
			}
			PanelChoice.Instance.Back();
			return true;
		}
		return base.OnTouch(node, evt);
	}
}
