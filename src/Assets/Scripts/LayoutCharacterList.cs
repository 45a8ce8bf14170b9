/*
 * Builds the scrolling list of owned characters in the chosen sort order. The same list also picks
 * a character for a party slot when before_node carries "party". In party mode a null entry is
 * placed first and acts as the remove option. Icons that are not cached are requested in pre_load
 * before Liner builds scroll_list, and subclasses wait for that field. SetCharacterLine stores the
 * status on each node, and OnTouch and OnLongDown read it back.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XmlLayout;

public class LayoutCharacterList : LayoutPanel {
	protected ScrollList scroll_list;
	bool pre_loaded;

	/// <summary>
	/// In party mode the list is not padded with empty slots up to the box size.
	/// </summary>
	protected virtual bool mob_num_extend {
		get {
			if (before_node ["party"] != null) {
				return false;
			}
			return true;
		}
	}
	protected override void OnLoad ()
	{
		base.OnLoad ();
		var note = (DomText)doc.GetElementById ("title-note-text");
		note.text = LayoutCharacterSort.sort_name;
	}
	protected override void OnReady ()
	{
		StartCoroutine ("ready");
	}
	protected virtual List<Status> make_list()
	{
		List<Status> ests = Data.statuses;
		LayoutCharacterSort.SortCharacter (ref ests);
		var estatuses = new List<Status> ();
		if (before_node ["party"] != null) {
			estatuses.Add (null);
		}
		foreach (var status in ests) {
			estatuses.Add (status);
		}
		return estatuses;
	}

	protected virtual IEnumerator ready()
	{
		List<Status> estatuses = make_list ();
		StartCoroutine ("pre_load", estatuses);
		while (!pre_loaded) {
			yield return 0;
		}
		base.OnReady ();
		
		
		var line_box = this.doc.GetElementByClassName ("line-box");
		if (line_box) {
			if (mob_num_extend) {
				// Pads the list with nulls up to the player's box capacity, so the empty slots
				// show.
				for (int ii = estatuses.Count; ii < Data.player.max_monster_box_num; ii++) {
					estatuses.Add (null);
				}
			}
			scroll_list = Liner (".line-box", ".line", estatuses);
			scroll_list.show_margin = 1;
		}
	}

	protected IEnumerator pre_load(List<Status> statuses)
	{
		// Reading file.texture requests each icon that is not cached. The first such icon waits
		// 0.5 s. After every 64th one, pre_loaded is set early so the list can appear while the
		// rest keep loading.
		int pre_seek = 0;
		for (int ii = 0; ii < statuses.Count; ii++) {
			var status = statuses [ii];
			if (status == null) {
				continue;
			}
			if (!PanelChoice.Instance.IsChachedIcon(status.no)) {
				var src = "charactericon:" + status.no;
				var file = new File (src);
				var tinfo = file.texture;
				if (pre_seek == 0) {
					yield return new WaitForSeconds (0.5f);
				}
				if (pre_seek++ % 64 == 63) {
					yield return 0;
					yield return 0;
					pre_loaded = true;
				}
			}
		}
		yield return 0;
		yield return 0;
		pre_loaded = true;
	}
	protected override void SetLine (DomNode node, int idx, object obj)
	{
		node ["line-index"] = idx;
		node ["can_select"] = true;
		var status = (Status)obj;
		if (status == null) {
			node ["can_select"] = false;
		}
		SetCharacterLine (node, status);
		// In party mode the null line is the red remove choice and stays selectable. Other null
		// lines are not selectable.
		if (before_node ["party"] != null && status == null) {
			var sort = (DomText)node.GetElementByClassName ("sort");
			if (sort) {
				sort.text = "<color=red>はずす</color>";
			}
			node ["can_select"] = true;
		}
		string note_str = null;
		if (before_node ["party"] != null) {
			// In party mode, a character already in that party shows its 1-based position in the
			// note.
			int party_idx = (int)before_node ["party"];
			if (status != null) {
				var char_idx = Data.partys [party_idx].GetCharacterIndex(status);
				if (0 <= char_idx) {
					note_str = (char_idx + 1) + "";
				}
			}
		}
		SetCharacternote(node, note_str);
	}
	public static void SetCharacterLine(DomNode node, Status status)
	{
		var front = node.GetElementByClassName ("front");
		if (status != null) {
			front.attributes ["src"] = "propfront:" + (int)status.prop;
		} else {
			// A null status shows the None property frame and clears the other images and texts.
			front.attributes ["src"] = "propfront:" + (int)Status.Property.None;
		}
		var icon = node.GetElementByClassName ("icon");
		if (status != null) {
			icon.attributes ["src"] = "charactericon:" + status.no;
		} else {
			icon.attributes ["src"] = string.Empty;
		}
		var propi = node.GetElementByClassName ("propicon");
		if (propi != null) {
			if (status != null) {
				propi.attributes ["src"] = "propicon:" + (int)status.prop;
			} else {
				propi.attributes ["src"] = string.Empty;
			}
		}
		var rarei = node.GetElementByClassName ("rareicon");
		if (rarei != null) {
			if (status != null) {
				rarei.attributes ["src"] = "rareicon:" + status.rare;
			} else {
				rarei.attributes ["src"] = string.Empty;
			}
		}

		var state = (DomText)node.GetElementByClassName ("state");
		if (state) {
			if (status != null) {
				state.text = "Lv." + status.lv;
			} else {
				state.text = string.Empty;
			}
		}
		var sort = (DomText)node.GetElementByClassName ("sort");
		if (sort) {
			if (status != null) {
				sort.text = status.sorted_val;
			} else {
				sort.text = string.Empty;
			}
		}
		if (status != null && !status.shown) {
			var newi = node.GetElementByClassName ("new");
			if (newi) {
				newi.innerStyles.Add ("existence", "exist");
			}
		}
		// The "character" and "character-line" keys are what OnTouch and OnLongDown use to
		// recognise and read a line.
		node ["character"] = status;
		node ["character-line"] = true;
	}
	public static void SetCharacternote(DomNode node, string note_str)
	{
		var note_box = node.GetElementByClassName ("note-box");
		if (!note_box) {
			return;
		}
		if (string.IsNullOrEmpty (note_str)) {
			note_box.innerStyles.Add ("existence", "nil");
		} else {
			// A null style removes the "nil" existence so the note box shows again.
			note_box.innerStyles.Add ("existence", (XmlLayout.StyleValue)null);
			note_box.GetElementByClassName ("note-text").domText.text = note_str;
		}
	}
	public static void SetColor(DomNode node, string color)
	{
		foreach (var dom in node.childNodes) {
			// Every child except the note box is tinted.
			if (!dom.HasClass ("note-box")) {
				dom.innerStyles.Add ("texture-color", color);
			}
		}
	}
	protected override bool OnTouch (DomNode node, TouchSide.Event evt)
	{
		if (node.id == "order-box") {
			var panel = PanelChoice.Instance.Create ("character-sort");
			if (panel) {
				return true;
			}
		}
		// In party mode, any line goes into the slot (a null line empties it), then the panel goes
		// back and the data is saved. Outside party mode, lines that are empty or cannot be
		// selected are used up here and never reach base.OnTouch.
		if (node.ContainsKey ("character-line")) {
			if (before_node ["party"] != null) {
				int party_idx = (int)before_node ["party"];
				int char_idx = (int)before_node ["index"];
				Data.partys [party_idx] [char_idx] = (Status)node ["character"];
				PanelChoice.Instance.Back ();
				Data.Save ();
				return true;
			} else if (node ["character"] != null) {
				if (!(bool)node ["can_select"]) {
					return true;
				}
			} else {
				return true;
			}
		}
		if (base.OnTouch (node, evt)) {
			return true;
		}
		return false;
	}
	protected override bool OnLongDown (DomNode node, TouchSide.Event evt)
	{
		if (Tutorial.Instance.is_tutorial) {
			return base.OnLongDown(node, evt);
		}
		// A long press on a character opens its detail panel over this one. This is skipped during
		// the tutorial.
		if (node ["character"] != null) {
			ResetFocus ();
			var panel = PanelChoice.Instance.Create ("character");
			if (panel) {
				panel.before_node = node;
				PanelChoice.Instance.ChangeCurrent (panel);
				return true;
			}
			return true;
		}
		return base.OnLongDown (node, evt);
	}
}
