/*
 * Allows only characters at maximum level to be picked as combining material, on top of the base
 * selection rules.
 */
using XmlLayout;

public class LayoutCharacterComposeSubList : LayoutCharacterSubList  {
	protected override bool CheckCanSelect (Status status)
	{
		return base.CheckCanSelect (status) && status.is_max_lv;
	}
}
