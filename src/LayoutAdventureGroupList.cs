/*
 * Lists the adventure groups, in reverse of the order their source returns them. The source
 * depends on server_mode, which is true only when the panel was opened from a node with id
 * go-event. OnLoad removes the button that opens the list for the current mode, and SetLine fills
 * each line's name, term, limit and new or cleared icons.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// アドベンチャーグループのリスト。
/// </summary>
public class LayoutAdventureGroupList : LayoutPanel {
	public LayoutAdventureGroupList() {
	}

	private bool got_server_mode;
	private bool _server_mode;
	/// <summary>
	/// Read once and cached; without a previous node the mode stays false.
	/// </summary>
	protected virtual bool server_mode {
		get {
			if(!got_server_mode) {
				if(before_node) {
					_server_mode = before_node.id == "go-event";
				}
				got_server_mode = true;
			}
			return _server_mode;
		}
	}

	protected override void OnLoad() {
		base.OnLoad();
		XmlLayout.DomNode removenode = null;
		if(server_mode) {
			removenode = doc.GetElementById("go-event");
		} else {
			removenode = doc.GetElementById("go-normal");
		}
		if(removenode) {
			removenode.Remove();
		}
	}
	protected override void OnReady() {
		base.OnReady();
		XmlLayout.DomNode line_box = doc.GetElementByClassName("line-box");
		if(line_box) {
			List<AdventureGroup> adventure_groups = null;
			if(server_mode) {
				adventure_groups = ServerAdventureGroup.AdventureGroups();
			} else {
				adventure_groups = AdventureGroup.AdventureGroups();
			}
			List<AdventureGroup> ags = new List<AdventureGroup>();
			// Copies the groups in reverse order.
			for(int i = adventure_groups.Count - 1; 0 <= i; i--) {
				ags.Add(adventure_groups[i]);
			}
			var sl = Liner(".line-box", ".line", ags);
			sl.show_margin = 1;
		}
	}
	protected override void SetLine(XmlLayout.DomNode node, int idx, object obj) {
		AdventureGroup ag = (AdventureGroup)obj;
		XmlLayout.DomText domname = (XmlLayout.DomText)node.GetElementByClassName("name");
		domname.text = ag.name;
		XmlLayout.DomNode term = node.GetElementByClassName("plus");
		if(term) {
			term.domText.text = ServerData.TermText(ag.term_hash);
		}
		XmlLayout.DomNode limitText = node.GetElementByClassName("limit");
		if(limitText){
			limitText.domText.text = ServerData.LimitText(ag.limit_time);
		}
		XmlLayout.DomNode newIcon = node.GetElementByClassName("new");
		XmlLayout.DomNode clearedIcon = node.GetElementByClassName("clear");
		// New icon only for groups neither cleared nor played; cleared icon only for cleared
		// groups.
		if(ag.Cleard || ag.Played) {
			newIcon.Remove();
		}
		if(!ag.Cleard) {
			clearedIcon.Remove();
		}

		// Stored on the line under the key adventure_group.
		node["adventure_group"] = ag;
	}
}
