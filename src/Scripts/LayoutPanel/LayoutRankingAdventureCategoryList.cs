using UnityEngine;
using UnityEngine.UI;
using XmlLayout;
using XmlLayout.Loader;
using XmlLayout.Controller;
using XmlLayout.Widget;
using XmlLayout.Widget.Dom;
using XmlLayout.Repository;

public class LayoutRankingAdventureCategoryList : LayoutAdventureCategoryList {
}
