/*
 * Menu panel that adds nothing to the LayoutMenu behaviour it inherits.
 */
using UnityEngine;

public class LayoutAdventurePartyList : LayoutMenu
{
}
