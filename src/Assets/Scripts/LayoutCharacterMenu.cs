/*
 * Shows badges with the counts of new characters and new bingos. On any touch it first clears
 * LayoutCharacterUp's base and material selection, then passes the touch on.
 */
using XmlLayout;

public class LayoutCharacterMenu : LayoutMenu {
	protected override void OnLoad ()
	{
		base.OnLoad ();
		//キャラ新着表示
		if (0 < LayoutFooter.Instance.character_num) {
			var msg = doc.GetElementByClassName("character_message");
			msg.innerStyles.Add ("existence", "exist");
			msg.domText.text = LayoutFooter.Instance.character_num + "";
		}
		//ビンゴ新着表示
		if (0 < LayoutFooter.Instance.book_bingo_num) {
			var bingo_msg = doc.GetElementByClassName("bingo_message");
			bingo_msg.innerStyles.Add ("existence", "exist");
			bingo_msg.domText.text = LayoutFooter.Instance.book_bingo_num + "";
		}
	}
	protected override bool OnTouch (DomNode node, TouchSide.Event evt)
	{
		LayoutCharacterUp.SetBaseStatus (null);
		LayoutCharacterUp.ClearAddStatus ();
		return base.OnTouch (node, evt);

	}
}
