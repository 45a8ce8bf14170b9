/*
 * Lists the categories of the adventure group passed in before_node["adventure_group"], in reverse
 * of the order the category lookup returns them. OnLoad removes the go-event element for a server
 * group and go-normal otherwise. OnReady fills the title and builds the line list, and SetLine
 * fills each row.
 */
using UnityEngine;
using System.Collections.Generic;

public class LayoutAdventureCategoryList : LayoutPanel {

	public override bool back_reload { get { return false; } }

	public override int animate_type { get { return AnimateType.None; } }

	/// <summary>
	/// True when the group passed in is a ServerAdventureGroup.
	/// </summary>
	bool server_mode { get {
			var group = (AdventureGroup)before_node["adventure_group"];
			if (group is ServerAdventureGroup) {
				return true;
			}
			return false;
		}
	}

	protected override void OnLoad ()
	{
		base.OnLoad ();
		
		XmlLayout.DomNode go_node = null;
		if (server_mode) {
			go_node = doc.GetElementById("go-event");
		} else {
			go_node = doc.GetElementById("go-normal");
		}
		if (go_node) {
			go_node.Remove ();
		}

	}

	protected override void OnReady() {
		base.OnReady ();

		((XmlLayout.DomText)doc.GetElementById ("title-text")).Format(((AdventureGroup)before_node["adventure_group"]).name);

		var list_node = doc.GetElementByClassName ("line-box");
		if (list_node) {
			AdventureGroup group = (AdventureGroup)before_node["adventure_group"];
			
			
			List<AdventureCategory> categorys = null;
			if (group is ServerAdventureGroup) {
				// Server groups get their categories from ServerAdventureCategory, and other
				// groups from AdventureCategory.
				categorys = ServerAdventureCategory.GetAdventureCategorys ((ServerAdventureGroup)before_node ["adventure_group"]);
			} else {
				categorys = AdventureCategory.GetAdventureCategorys ((AdventureGroup)before_node ["adventure_group"]);
			}
			// Reverses the list; for example, [A, B, C] is shown as C, B, A.
			var rev_list = new List<AdventureCategory>();
			for (int i = categorys.Count - 1; i >= 0; i--) {
				rev_list.Add (categorys [i]);
			}
			var sl = Liner (".line-box", ".line", rev_list);
			// show_margin is passed to the list built by Liner.
			sl.show_margin = 1;
		}
	}
	
	protected override void SetLine (XmlLayout.DomNode node, int idx, object obj)
	{
		var category = (AdventureCategory)obj;
		// 名前設定
		var name = (XmlLayout.DomText)node.GetElementByClassName("name");
		name.text = category.name;

		var plus = node.GetElementByClassName("plus");
		// The plus and limit fields are filled only when the row template contains them.
		if (plus) plus.domText.text = ServerData.TermText(category.term_hash);

		var limit = node.GetElementByClassName("limit");
		if (limit) limit.domText.text = ServerData.LimitText(category.limit_time);

		// New!
		var new_node = node.GetElementByClassName("new");
		var clear = node.GetElementByClassName("clear");
		if (category.Cleard || category.Played) { // デバッグ中はサーバー上は残すので、プレイ中も消す
			new_node.Remove();
		}
		// The clear badge stays only on cleared categories.
		if (!category.Cleard) {
			clear.Remove();
		}

		// Stores the category on the row node so it can be read back from that node.
		node["adventure_category"] = category;
	}
}
