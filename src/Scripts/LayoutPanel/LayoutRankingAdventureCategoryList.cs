/*
 * Reuses the adventure category list as it is, adding no behaviour.
 */
using UnityEngine;
using XmlLayout;

public class LayoutRankingAdventureCategoryList : LayoutAdventureCategoryList {
}
