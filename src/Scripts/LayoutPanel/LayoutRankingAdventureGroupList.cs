/*
 * Handles touches as the adventure group list does, then removes this panel from PanelChoice when
 * the touched link targets another ranking group list.
 */
using UnityEngine;
using System.Collections.Generic;
using XmlLayout;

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
