using UnityEngine;
using XmlLayout;

// メッセージの一覧。行をタップするとそのメッセージ(message)を開く
public class LayoutMailList : LayoutPanel {
	protected override void OnReady() {
		base.OnReady();
		ScrollList list = Liner(".line-box", ".line", new Messages());
		list.show_margin = 1f;
	}

	protected override void SetLine(DomNode node, int idx, object obj) {
		Messages.Message message = (Messages.Message)obj;
		node.GetElementByClassName("name").domText.text = message.title;
		// Already accepted messages lose their "new" marker.
		if(message.is_accepted) {
			node.GetElementByClassName("new").Remove();
		}
		// The row keeps its message for the message panel.
		node["message"] = message;
	}
}
