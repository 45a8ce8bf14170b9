/*
 * Handles touches in the miscellaneous menu: returning to the title, a confirmation before opening
 * the privacy policy in the browser, and a confirmation before erasing all game data. Other nodes
 * go to the LayoutMenu handler.
 */
using UnityEngine;
using XmlLayout;

public class LayoutEtcMenu : LayoutMenu {
	protected override bool OnTouch(DomNode node, TouchSide.Event evt) {
		if(node.id == "load-title") {
			LayoutLoading.Instance.Show("title");
			return true;
		} else if(node.id == "privacy") {
			LayoutAlert alert = PanelChoice.Instance.CreateAlert();
			alert.SetText("プライバシーポリシーを表示します。\nブラウザーでプライバシーポリシーのページを開いてよろしいですか？");
			alert.SetSubmit("開く", delegate() {
				Application.OpenURL("http://www.game-site.example/privacy.html");
			});
			alert.SetCancel("キャンセル", null);
			return true;
		} else if(node.id == "renew") {
			LayoutAlert alert = PanelChoice.Instance.CreateAlert();
			alert.SetText("初期化を行います。初期化を行うとすべてのゲームデータは削除されます。本当によろしいですか？");
			alert.SetSubmit("初期化する", ReNew);
			alert.SetCancel("しない", null);
			return true;
		}
		return base.OnTouch(node, evt);
	}
	
	/// <summary>
	/// Clears saved data through Data.Reset and restarts from the title screen.
	/// </summary>
	void ReNew() {
		Data.Reset();
		LayoutLoading.Instance.Show("title");
	}
}
