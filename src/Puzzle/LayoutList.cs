/*
 * Lists friends, or pending friend requests when opened from the friend-approval-list node. Each
 * row is tagged with its user and the panel it links to.
 */
using UnityEngine;
using XmlLayout;

// フレンドの一覧(行からfriend)、フレンド申請から来たら申請の一覧(行からfriend-approval)
public class LayoutList : LayoutPanel {
	ServerData.FriendOrder order {
		get {
			// Read from before_node on every use, so before_node must stay set for as long as the
			// panel is used.
			return before_node.id == "friend-approval-list" ? ServerData.FriendOrder.Order : ServerData.FriendOrder.Friend;
		}
	}

	protected override void OnReady() {
		base.OnReady();
		if(order == ServerData.FriendOrder.Order) {
			doc.GetElementById("title-text").domText.text = "フレンド申請";
		}
		ScrollList list = Liner(".line-box", ".line", ServerData.get_friends(order));
		list.show_margin = 1f;
	}

	protected override void SetLine(DomNode node, int idx, object obj) {
		ServerData.OtherUser user = (ServerData.OtherUser)obj;
		node.GetElementByClassName("name").domText.text = user.name;
		node.GetElementByClassName("last-play").domText.text = user.last_play;
		node.attributes["href"] = order == ServerData.FriendOrder.Order ? "friend-approval" : "friend";
		node["user"] = user;
	}
}
