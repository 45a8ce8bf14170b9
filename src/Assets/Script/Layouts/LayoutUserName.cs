/*
 * Asks for a user name with an immediate-mode GUI text field laid over the input box node. Each
 * frame, the submit button is grayed while the text is invalid or a submit is in progress. A valid
 * submit saves the name and switches the root to the adventure group list, and the checking flag
 * then hides the field and blocks repeat taps.
 */
using System.Collections;
using UnityEngine;

public class LayoutUserName : LayoutMenu
{
	static public string checked_text = null;
	
	XmlLayout.DomNode vinput = null;
	bool checking = false;

	protected override void OnReady ()
	{
		base.OnReady ();
		vinput = doc.GetElementByClassName("input-text-box");
		
		style.font = vinput.font;
		style.fontSize = 32;
		style.border = new RectOffset(1, 1, 1, 1);
		style.normal = new GUIStyleState();
		style.normal.textColor = Color.black;
		style.alignment = TextAnchor.UpperCenter;
		style.contentOffset = new Vector2(0, 4);
		style.richText = false;
		
		StartCoroutine("check_button");
	}
	
	IEnumerator check_button()
	{
		XmlLayout.DomNode button = doc.GetElementById("submit");
		while(true) {
			// Rechecked every frame so the button colour follows typing; the static checked_text
			// is null whenever the text is not 1 to 10 characters.
			checked_text = check_text();
			if(checking || checked_text == null) {
				button.innerStyles.Add("texture-color", "gray");
			}
			else {
				button.innerStyles.Add("texture-color", "white");
			}
			yield return 0;
		}
	}
	
	public GUIStyle style = new GUIStyle();
	string input_text = string.Empty;
	void OnGUI()
	{
		if(vinput != null && !checking) {
			Vector3 pos = vinput.transform.position;
			Vector3 size = vinput.parent.size;
			// Moves from the node's centre to its top-left corner using the parent's size; GUI
			// rects count y from the top of the screen, hence Screen.height - p1.y.
			pos -= new Vector3(size.x, -size.y, 0)/2;
			Vector3 p1 = Camera.main.WorldToScreenPoint(pos);
			Vector3 p2 = Camera.main.WorldToScreenPoint(pos+size);
			Rect rect = new Rect(p1.x, Screen.height-p1.y, p2.x-p1.x, p2.y-p1.y);
			
			GUI.SetNextControlName("TextField");
			// At most 10 characters are accepted, newlines are stripped, and focus is forced back
			// to the field on each GUI pass.
			input_text = GUI.TextField(rect, input_text, 10, style);
			input_text = input_text.Replace("\n", string.Empty);
			input_text = input_text.Replace("\r", string.Empty);
			GUI.FocusControl("TextField");
		}
	}
	
	protected override bool OnTouch (XmlLayout.DomNode node, TouchSide.Event evt)
	{
		if(node.id == "submit") {
			if(checking) {
				return true;
			}
			checked_text = check_text();
			if(checked_text != null) {
				// Once checking is set, the field disappears and further taps on submit are
				// ignored.
				checking = true;
				Data.uname = checked_text;
				Data.Save();
				GLog.uname_changed = true;
				PanelChoice.Instance.ChangeRoot(PanelChoice.Instance.Create("adventure-group-list"));
				return true;
			}
			else {
				checking = false;
				return true;
			}
		}
		return base.OnTouch (node, evt);
	}
	
	IEnumerator release_checking()
	{
		yield return new WaitForSeconds(0.5f);
		checking = false;
	}
	
	string check_text()
	{
		string txt = string.Empty;
		txt = input_text;
		// Accepts 1 to 10 characters, so an empty field returns null.
		if(1 <= txt.Length && txt.Length <= 10) {
			return txt;
		}
		return null;
	}
}
