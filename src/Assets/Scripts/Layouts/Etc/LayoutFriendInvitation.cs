/*
 * When the invitation panel is ready, it marks the code as seen and writes Data.invitation_id into
 * the element with id invitation-id, if that element exists.
 */
using UnityEngine;
using XmlLayout;

public class LayoutFriendInvitation : LayoutPanel {
	// 招待コードを見たか(フッターのバッジ)
	public static bool shown = false;

	protected override void OnReady() {
		base.OnReady();
		shown = true;
		DomNode code = doc.GetElementById("invitation-id");
		if(code) {
			code.domText.text = Data.invitation_id;
		}
	}
}
