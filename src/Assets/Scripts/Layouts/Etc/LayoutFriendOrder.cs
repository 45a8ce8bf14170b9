/*
 * A friend-request panel whose friend is the helper of the current party. Submit sends a request
 * and then goes to the ranking list, and cancel goes there without sending. Any other touch is
 * handled by LayoutFriend.
 */
using UnityEngine;
using XmlLayout;

// 冒険で助っ人になってもらったユーザーにフレンド申請する
public class LayoutFriendOrder : LayoutFriend {
	public override ServerData.OtherUser friend {
		get {
			return Data.party.helper;
		}
	}

	protected override bool OnTouch(DomNode node, TouchSide.Event evt) {
		if(node.id == "submit" || node.id == "cancel") {
			if(node.id == "submit") {
				// The helper's uid, state 1 and the current UTC time are posted to putfriend.xml.
				// Only submit reaches this, so cancel sends nothing.
				GLog.Values data = GLog.Values.Hash("uid_to", friend.uid, "state", 1, "time", GLog.Values.utc);
				data.path = "putfriend.xml";
				data.Send();
			}
			LayoutRankingList.last_adventure_key = null;
			LayoutPanel next = PanelChoice.Instance.Create("finish-ranking-list");
			PanelChoice.Instance.ChangeCurrent(next);
			return true;
		}
		return base.OnTouch(node, evt);
	}
}
