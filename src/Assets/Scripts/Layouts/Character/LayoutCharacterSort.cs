/*
 * Stores the player's chosen character sort order in PlayerPrefs and applies it to a list of
 * statuses. The panel highlights the button whose id matches the saved key. Touching a button
 * saves its id as the key and its text as the display name, plays a slide-out animation that
 * destroys the panel, and reloads the current panel. SortCharacter reorders a list in place by the
 * saved key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.XPath;
using XmlLayout;
using UnityEngine;

public class LayoutCharacterSort : LayoutPanel
{
	public static string sort
	{
		get
		{
			// The key falls back to newest-first by creation time when nothing is saved.
			return PlayerPrefs.GetString("character-sort", "createdatetime-desc");
		}
		set
		{
			PlayerPrefs.SetString("character-sort", value);
		}
	}
	public static string sort_name
	{
		get
		{
			// The display name is stored as Base64-encoded UTF-8 and decoded on read. The default
			// is encoded the same way, so decoding also works when nothing is saved.
			return System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(PlayerPrefs.GetString("character-sort-name", System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("入手")))));
		}
		set
		{
			PlayerPrefs.SetString("character-sort-name", System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value)));
		}
	}

	public static void Reset()
	{
		sort = "createdatetime-desc";
		sort_name = "入手";
	}

	public static void SortCharacter(ref List<Status> statuses)
	{
		// Remembers each status's position before sorting so that equal keys keep their old order,
		// since List.Sort alone is not stable.
		Dictionary<Status, int> olds = new Dictionary<Status, int>();

		for (int i = 0; i < statuses.Count; i++)
		{
			olds[statuses[i]] = i;
		}

		// An unknown key matches no case and leaves the list as it was.
		switch (sort)
		{
			case "createdatetime-desc":
				statuses.Sort((a, b) =>
				{
					// Every comparer also writes sorted_val, the value shown for the current sort,
					// as a side effect of comparing. It is left empty for the level, rarity and
					// attribute sorts.
					if (a != null) a.sorted_val = a.createterm_text;
					if (b != null) b.sorted_val = b.createterm_text;

					// Any comparison involving a null treats the pair as equal.
					if (a == null || b == null)
					{
						return 0;
					}
					else if (b.createdate_tick == a.createdate_tick)
					{
						return olds[a] - olds[b];
					}
					else
					{
						// Descending order: b minus a puts the larger tick first, so ticks 900 and
						// 500 give 900 first.
						return b.createdate_tick - a.createdate_tick;
					}
				});
				break;
			case "lv-desc":
				statuses.Sort((a, b) =>
				{
					if (a != null) a.sorted_val = "";
					if (b != null) b.sorted_val = "";

					if (a == null || b == null)
					{
						return 0;
					}
					else if (b.lv == a.lv)
					{
						return olds[a] - olds[b];
					}
					else
					{
						return b.lv - a.lv;
					}
				});
				break;
			case "hp-desc":
				statuses.Sort((a, b) =>
				{
					if (a != null) a.sorted_val = a.max_hp.ToString();
					if (b != null) b.sorted_val = b.max_hp.ToString();

					if (a == null || b == null)
					{
						return 0;
					}
					else if (b.max_hp == a.max_hp)
					{
						return olds[a] - olds[b];
					}
					else
					{
						return b.max_hp - a.max_hp;
					}
				});
				break;
			case "atk-desc":
				statuses.Sort((a, b) =>
				{
					if (a != null) a.sorted_val = a.atk.ToString();
					if (b != null) b.sorted_val = b.atk.ToString();

					if (a == null || b == null)
					{
						return 0;
					}
					else if (b.atk == a.atk)
					{
						return olds[a] - olds[b];
					}
					else
					{
						return b.atk - a.atk;
					}
				});
				break;
			case "def-desc":
				statuses.Sort((a, b) =>
				{
					if (a != null) a.sorted_val = a.def.ToString();
					if (b != null) b.sorted_val = b.def.ToString();

					if (a == null || b == null)
					{
						return 0;
					}
					else if (b.def == a.def)
					{
						return olds[a] - olds[b];
					}
					else
					{
						return b.def - a.def;
					}
				});
				break;
			case "cost-desc":
				statuses.Sort((a, b) =>
				{
					if (a != null) a.sorted_val = a.cost.ToString();
					if (b != null) b.sorted_val = b.cost.ToString();

					if (a == null || b == null)
					{
						return 0;
					}
					else if (b.cost == a.cost)
					{
						return olds[a] - olds[b];
					}
					else
					{
						return b.cost - a.cost;
					}
				});
				break;
			case "rare-desc":
				statuses.Sort((a, b) =>
				{
					if (a != null) a.sorted_val = "";
					if (b != null) b.sorted_val = "";

					if (a == null || b == null)
					{
						return 0;
					}
					else if (b.rare == a.rare)
					{
						return olds[a] - olds[b];
					}
					else
					{
						return b.rare - a.rare;
					}
				});
				break;
			case "prop-asc":
				statuses.Sort((a, b) =>
				{
					if (a != null) a.sorted_val = "";
					if (b != null) b.sorted_val = "";

					if (a == null || b == null)
					{
						return 0;
					}
					else if (b.prop == a.prop)
					{
						return olds[a] - olds[b];
					}
					else
					{
						// Ascending by the byte value of prop.
						return (byte)a.prop - (byte)b.prop;
					}
				});
				break;
			// Unlike the hp, atk, def and cost sorts, a smaller max_sp comes first, e.g. 3 before
			// 7.
			case "sp-asc":
				statuses.Sort((a, b) =>
				{
					if (a != null) a.sorted_val = a.max_sp.ToString();
					if (b != null) b.sorted_val = b.max_sp.ToString();

					if (a == null || b == null)
					{
						return 0;
					}
					else if (b.max_sp == a.max_sp)
					{
						return olds[a] - olds[b];
					}
					else
					{
						return a.max_sp - b.max_sp;
					}
				});
				break;
		}
	}

	protected override void OnLoad()
	{
		base.OnLoad();

		foreach (DomNode button in doc.GetElementsByClassName("button"))
		{
			// Only the first button whose id equals the saved key is tinted.
			if (button.id == sort)
			{
				button.innerStyles.Add("texture-color", "#FF4080");
				break;
			}
		}

		StartCoroutine("start_anim");
	}

	protected override bool OnTouch(DomNode node, TouchSide.Event evt)
	{
		if (node.HasClass("button"))
		{
			// Button ids double as sort keys, so each button's id must match a case in
			// SortCharacter.
			sort = node.id;
			sort_name = ((DomText)node.GetElementByTagName("text")).text;

			StartCoroutine("remove_anim");

			// Reloads PanelChoice's current panel so it reflects the new key.
			PanelChoice.Instance.current.Reload();

			return true;
		}
		else
		{
			return false;
		}
	}

	IEnumerator start_anim()
	{
		// Starts at local z -2 and eases to 0 over 0.4 s.
		doc.transform.localPosition = Vector3.forward * -2f;
		iTween.MoveTo(doc.gameObject, iTween.Hash(
			"z", 0,
			"islocal", true,
			"time", 0.4f,
			"easetype", iTween.EaseType.easeOutQuad
		));

		yield break;
	}

	IEnumerator remove_anim()
	{
		DomNode body = (DomNode)doc.GetElementsByTagName("body");
		body.innerStyles.Add("additional-order", "120");
		body.innerStyles.Add("texture-color", "#ffffff00");

		iTween.MoveBy(doc.gameObject, iTween.Hash(
			"z", -2,
			"islocal", true,
			"time", 0.3f,
			"easetype", iTween.EaseType.easeOutQuad
		));
		iTween.FadeTo(doc.gameObject, iTween.Hash(
			"alpha", 0,
			"time", 0.3f,
			"easetype", iTween.EaseType.easeOutQuad
		));

		// Destruction waits 0.6 s, until after the 0.3 s move and fade have finished.
		GameObject.Destroy(this.gameObject, 0.6f);

		yield break;
	}
}
