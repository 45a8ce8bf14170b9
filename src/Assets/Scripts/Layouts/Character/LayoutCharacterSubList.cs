/*
 * Character picker for the material slots of LayoutCharacterUp, opened from a node on the previous
 * panel. If that node carries an index, touching a monster fills that slot and goes back. If it is
 * the multi-select node, touches toggle monsters in and out of the slots, and the panel goes back
 * once all slots are filled. The sell-value texts show the current coin cost and exp, or only
 * LayoutCharacterCompose's coin cost when there is a single such text.
 */
using UnityEngine;
using XmlLayout;


public class LayoutCharacterSubList : LayoutCharacterList
{
	protected override bool mob_num_extend
	{
		get
		{
			return false;
		}
	}

	protected NodeList values;

	protected virtual bool CheckCanSelect(Status status)
	{
		// The base monster and party members cannot be used as material.
		return (status != LayoutCharacterUp.base_status && Data.GetPartyIndex(status) < 0);
	}

	protected override void OnLoad()
	{
		base.OnLoad();

		values = doc.GetElementsByClassName("sell-value");

		if (values)
		{
			if (values.Count == 2)
			{
				values[0].domText.Format(LayoutCharacterUp.compose_coin);
				values[1].domText.Format(LayoutCharacterUp.compose_exp);
			}
			else
			{
				values[0].domText.Format(LayoutCharacterCompose.compose_coin);
			}
		}
	}

	protected override void SetLine(DomNode node, int idx, object obj)
	{
		base.SetLine(node, idx, obj);
		Status status = (Status)obj;
		DomText domUse = (DomText)node.GetElementByClassName("use");
		// Unselectable statuses are greyed. Picked ones are greyed too but stay touchable so they
		// can be removed.
		bool is_enable_character = !CheckCanSelect(status);
		bool is_not_select = is_enable_character;

		if (status == LayoutCharacterUp.base_status)
		{
			domUse.text = "ベース";
			is_not_select = true;
		}
		else if (0 <= Data.GetPartyIndex(status))
		{
			domUse.text = "使用中";
			is_not_select = true;
			domUse.innerStyles.Add("existence", (StyleValue)null);
		}
		else
		{
			domUse.innerStyles.Add("existence", "nil");
		}

		// Shows the slot position plus one, so slot index 2 shows 3.
		int selected_index = LayoutCharacterUp.SelectedIndex(status);

		if (0 <= selected_index)
		{
			SetCharacternote(node, (selected_index + 1) + "");
			is_not_select = true;
		}
		else
		{
			SetCharacternote(node, "");
		}

		if (is_not_select)
		{
			SetColor(node, "#606060");
		}
		else
		{
			SetColor(node, "white");
		}

		node["can_select"] = !is_enable_character;

		// Refreshed on every line so the totals follow each toggle.
		if (values)
		{
			if (values.Count == 2)
			{
				values[0].domText.Format(LayoutCharacterUp.compose_coin);
				values[1].domText.Format(LayoutCharacterUp.compose_exp);
			}
			else
			{
				values[0].domText.Format(LayoutCharacterCompose.compose_coin);
			}
		}
	}

	protected override bool OnTouch(DomNode node, TouchSide.Event evt)
	{
		if (node.ContainsKey("character-line"))
		{
			if (node["character"] != null)
			{
				if (!(bool)node["can_select"])
				{
					return true;
				}

				Status status = (Status)node["character"];

				// before_node is the node touched on the previous panel that opened this list.
				if (before_node["index"] != null)
				{
					LayoutCharacterUp.AddStatus(status, (int)before_node["index"]);
					PanelChoice.Instance.Back();
					return true;
				}
				else if (before_node.id == "multi-select")
				{
					int selected_index = LayoutCharacterUp.SelectedIndex(status);

					if (0 <= selected_index)
					{
						LayoutCharacterUp.DelStatus(status);
						SetLine(node, (int)node["line-index"], status);
					}
					else
					{
						LayoutCharacterUp.AddStatus(status, -1);
						SetLine(node, (int)node["line-index"], status);
					}

					// Goes back automatically once all ADD_STATUS_NUM slots are full, e.g. on the
					// fifth pick with the default of 5.
					if (LayoutCharacterUp.AddStatusCount() == LayoutCharacterUp.ADD_STATUS_NUM)
					{
						PanelChoice.Instance.Back();
					}

					return true;
				}
			}
			else
			{
				return true;
			}
		}

		if (node.id == "sell-submit")
		{
			PanelChoice.Instance.Back();
			return true;
		}
		else if (node.id == "sell-cancel")
		{
			// Cancel empties every material slot, then redraws the list.
			foreach (Status status in LayoutCharacterUp.add_statuses)
			{
				if (status != null)
				{
					int selected_index = LayoutCharacterUp.SelectedIndex(status);

					if (0 <= selected_index)
					{
						LayoutCharacterUp.DelStatus(status);
					}
				}
			}

			Reload();

			return true;
		}
		else
		{
			if (base.OnTouch(node, evt))
			{
				return true;
			}

			return false;
		}
	}
}
