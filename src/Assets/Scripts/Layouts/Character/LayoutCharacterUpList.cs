/*
 * Base picker for level-up. Lines at max level are greyed and unselectable, and party members are
 * labelled. Touching a line makes its status the new base and clears the material slots before the
 * base class touch handling runs.
 */
using UnityEngine;
using XmlLayout;

public class LayoutCharacterUpList : LayoutCharacterList
{
	protected override bool mob_num_extend
	{
		get
		{
			return false;
		}
	}

	protected virtual bool CheckCanSelect(Status status)
	{
		return (!status.is_max_lv);
	}

	protected override void SetLine(DomNode node, int idx, object obj)
	{
		base.SetLine(node, idx, obj);
		Status status = (Status)obj;
		DomText domUse = (DomText)node.GetElementByClassName("use");

		if (status.is_max_lv)
		{
			domUse.text = "最大Lv";
		}

		if (0 <= Data.GetPartyIndex(status))
		{
			// Puts the party label on its own line under the max-level label.
			if (domUse.text != "")
			{
				domUse.text += "\n";
			}

			domUse.text += "使用中";
		}
		bool flag = CheckCanSelect(status);

		if (!flag)
		{
			SetColor(node, "#606060");
		}
		else
		{
			SetColor(node, "white");
		}

		node["can_select"] = flag;
	}

	protected override bool OnTouch(DomNode node, TouchSide.Event evt)
	{
		if (node.ContainsKey("character-line"))
		{
			if (node["character"] != null)
			{
				LayoutCharacterUp.SetBaseStatus((Status)node["character"]);
			}
			else
			{
				return true;
			}
		}

		if (base.OnTouch(node, evt))
		{
			return true;
		}

		return false;
	}
}
