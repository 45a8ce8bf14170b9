using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using XmlLayout;
using XmlLayout.Loader;
using XmlLayout.Controller;
using XmlLayout.Widget;
using XmlLayout.Widget.Dom;
using XmlLayout.Repository;

public class LayoutRankingAdventureGroupList : LayoutAdventureGroupList {
  protected override bool OnTouch(DomNode node,TouchSide.Event evt) {
    bool b = base.OnTouch(node,evt);

    string href = node.attributes["href"];

    if(href == "ranking-adventure-group-list") {
      PanelChoice.Instance.Remove(this);
    }

    return b;

  }
}
