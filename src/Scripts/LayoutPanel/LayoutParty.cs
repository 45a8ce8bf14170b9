/*
 * Shows one party's characters, skills and stat totals, pages between parties, and, in subclasses
 * that allow it, reorders members by dragging. OnLoad draws the character nodes and starts the
 * slide-in, and Update rewrites the totals every frame from the live party. Back and next touches
 * change Data.party_idx first; next_party then slides the panel out and reloads, so the new index
 * is drawn. OnDown, OnMove and OnUp share down_character, down_idx, down_node_left and the slot
 * positions captured on the first press. While dragging, they swap entries in both the party and
 * the characters list.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using XmlLayout;

public class LayoutParty : LayoutMenu {
  NodeList state_vals;
  NodeList skill_lines;
  protected NodeList characters;
  /// <summary>
  /// Slide direction for the page animations: -1 after back and 1 after next. At 0 only the fade
  /// plays.
  /// </summary>
  int party_vec;
  /// <summary>
  /// Set while next_party runs, so repeated back or next touches start only one slide-and-reload.
  /// </summary>
  bool nexted_flag = false;
  protected DomNode down_character;
  /// <summary>
  /// Slot positions (left, top) read from the character nodes on the first drag press; null until
  /// then.
  /// </summary>
  Vector2[] character_poses;
  int down_idx;
  /// <summary>
  /// Horizontal position of the dragged node, moved by OnMove and clamped between the first and
  /// last slot.
  /// </summary>
  float down_node_left;
  /// <summary>
  /// Draw order of the first pressed node; the dragged node is raised 5 above it and set back on
  /// release.
  /// </summary>
  int down_order;
  /// <summary>
  /// Return-to-slot animations started by dragging, kept so DrawCharacters can drop them from anims
  /// before it places the nodes itself.
  /// </summary>
  List<AnimDelegate> drag_anims = new List<AnimDelegate>();

  protected virtual Party party { get { return Data.partys[party_idx]; } }
  protected int party_idx { get { return Data.party_idx; } }
  protected virtual bool draggable { get { return false; } }

  protected override void OnLoad() {
    base.OnLoad();

    // The paging buttons and title exist only in some layouts; at the first or last party the
    // matching arrow is removed.
    if(doc.GetElementById("party-back")) {
      if(Data.party_idx == 0) {
        doc.GetElementById("party-back").Remove();
      }

      if(Data.party_idx == Data.partys.Count-1) {
        doc.GetElementById("party-next").Remove();
      }

      string title = "パーティー";
      if(party_idx == 0) {
        title = "メインパーティー";
      } else {
        title = "サブパーティー"+party_idx;
      }

      doc.GetElementById("chara-select-title").domText.text = title;
    }

    XmlLayout.File.ClearTextureInfoChache();
    DrawCharacters();

    StartCoroutine("start_party");
  }
  protected virtual void DrawCharacters() {
    // Node order in this list is slot order: the n-th monster node shows party[n], and all three
    // passes below rely on that.
    characters = doc.GetElementsByClassName("monster");

    List<StatusOwner> ally_list = new List<StatusOwner>();
    int idx = 0;
    // The ally list keeps a null for each empty slot, so its indexes stay aligned with the party
    // slots.
    foreach(DomNode character in characters) {
      Status status = party[idx];

      if(status != null) {
        StatusOwner owner = character.gameObject.AddComponent<StatusOwner>();
        owner.status = status;
        character["status_owner"] = owner;
        ally_list.Add(owner);
      } else {
        ally_list.Add(null);
      }

      idx++;
    }

    ActiveSkills.ASkillObj.party_characters = ally_list;

    idx = 0;
    foreach(DomNode node in characters) {
      Status status = party[idx];

      if(status != null) {
        status.sorted_val = status.cost.ToString();
      }

      LayoutCharacterList.SetCharacterLine(node,status);
      // OnDown reads index to find the pressed slot, and OnMove rewrites it on each swap.
      node["party"] = party_idx;
      node["index"] = idx;
      // character_poses is only set once a drag has started, so this branch runs on a redraw after
      // reordering: pending return animations are dropped and each node is snapped to its slot's
      // stored left.
      if(character_poses != null) {
        // フォーメーション整理とかで展開される場合
        foreach(AnimDelegate e in drag_anims) {
          anims.Remove(e);
        }
        drag_anims.Clear();
        // 位置とかもちゃんと再計算
        node.innerStyles.Add("left",character_poses[idx].x.ToString());
        node.SendRedraw(DomNode.Redraw.All);
      }

      idx++;
    }

    idx = 0;
    foreach(DomNode character in characters) {
      // スキル表示
      Status status = party[idx];
      if(status != null) {
        // Slot 0 is the leader; slot Party.CHARACTER_NUM also counts on the helper panel when the
        // helper is a friend, and only these slots get a passive skill object.
        bool is_master = false;
        if(idx == 0) {
          is_master = true;
        } else if(idx == Party.CHARACTER_NUM && (this is LayoutPartyHelper && ((LayoutPartyHelper)this).helper.is_friend)) {
          is_master = true;
        }

        if(is_master) {
          StatusOwner owner = (StatusOwner)character["status_owner"];
          if(owner) {
            ActiveSkillPanel.CreateASkillObj(status.passive_skill,owner);
          }
        }
      }

      idx++;
    }

    // The matches are used by position: Update writes HP to entry 0, cost to 1, the five attack
    // totals to 2 through 6 and defence to 7.
    state_vals = doc.GetElementsBySelector("#party-state-box .sum-value");
    skill_lines = doc.GetElementsBySelector("#skill-box .line");

    DrawSkills(party,skill_lines);

    DomNode leaderskill_node = doc.GetElementById("leader-skill");
    if(leaderskill_node) {
      DomNode title_node = leaderskill_node.GetElementByClassName("skill-title");
      DomNode note_node = leaderskill_node.GetElementByClassName("skill-note");

      // With an empty leader slot, the leader skill texts keep whatever the layout holds.
      if(party[0] != null) {
        title_node.domText.text = party[0].passive_skill.name;
        note_node.domText.text = party[0].passive_skill.note;
      }
    }
  }
  protected override void Update() {
    base.Update ();
    if(state_vals) {
      if(!state_vals[0]) {
        return;
      }

      // Each stat shows its base value and, when the modified value differs, the difference on a
      // small line. For example, hp 1200 with pmax_hp 1350 gives 1,200 and a yellow (+150), while
      // a drop of 80 gives a blue (-80) through the second format section.
      int hp = party.max_hp, php = party.pmax_hp;
      ((DomText)state_vals[0]).text = hp.ToString("#,0")+(php-hp!=0?"< height=0.2 >"+(php-hp).ToString("<color=yellow>(+#,0)</color>;<color=blue>(-#,0)</color>")+"</height>":string.Empty);

      int cost = party.cost, pcost = party.pcost;
      // The whole cost text turns red when the modified cost exceeds the player's maximum, the
      // same check the helper panel uses to block starting.
      if(Data.player.max_cost < pcost) {
        ((DomText)state_vals[1]).text = "<color=red>"+(cost.ToString("#,0")+(pcost-cost!=0?"< height=0.2 >"+(pcost-cost).ToString("<color=yellow>(+#,0)</color>;<color=blue>(-#,0)</color>")+"</height>":string.Empty))+"/"+(Data.player.max_cost)+"</color>";
      } else {
        ((DomText)state_vals[1]).text = cost.ToString("#,0")+(pcost-cost!=0?"< height=0.2 >"+(pcost-cost).ToString("<color=yellow>(+#,0)</color>;<color=blue>(-#,0)</color>")+"</height>":string.Empty)+"/"+(Data.player.max_cost);
      }

      int[] atks = party.atks;

      // Five buckets indexed by each character's prop: bef_atks sums the character's own atk and
      // pat_atks the party's adjusted atks entry for the same slot.
      int[] bef_atks = new int[5];
      int[] pat_atks = new int[5];

      for(int i = 0 ; i < party.Count ; i++) {
        Status character = party[i];
        if(character != null) {
          bef_atks[(int)character.prop] += character.atk;
          pat_atks[(int)character.prop] += atks[i];
        }
      }

      for(int i = 0 ; i < 5 ; i++) {
        int att = bef_atks[i];
        int patt = pat_atks[i];

        ((DomText)state_vals[2+i]).text = att.ToString("#,0")+(patt-att!=0?"< height=0.2 >"+(patt-att).ToString("<color=yellow>(+#,0)</color>;<color=blue>(-#,0)</color>")+"</height>":string.Empty);
      }

      {
        int def = party.def, pdef = party.pdef;
        ((DomText)state_vals[7]).text = def.ToString("#,0")+(pdef-def!=0?"< height=0.2 >"+(pdef-def).ToString("<color=yellow>(+#,0)</color>;<color=blue>(-#,0)</color>")+"</height>":string.Empty);
      }
    }
  }
  public static void DrawSkills(Party statuses,NodeList skill_lines) {
    if(skill_lines.Count == 0) {
      return;
    }
    // 並び順に、各キャラのアクティブスキル(名前と説明)を書く
    for(int i = 0; i < skill_lines.Count; i++) {
      DomNode title_node = skill_lines[i].GetElementByClassName("skill-title");
      DomNode note_node = skill_lines[i].GetElementByClassName("skill-note");
      // Lines missing either text node are skipped. An empty slot, or one without an active skill,
      // clears both texts, so no earlier skill is left behind after a swap.
      if(!title_node || !note_node) {
        continue;
      }
      Status status = statuses[i];
      if(status != null && status.active_skill != null) {
        title_node.domText.text = status.active_skill.name;
        note_node.domText.text = status.active_skill.note;
      } else {
        title_node.domText.text = string.Empty;
        note_node.domText.text = string.Empty;
      }
    }
  }
  protected override bool OnTouch(DomNode node,TouchSide.Event evt) {
    if(node.id == "party-back") {
      // The index changes before the slide-out so the Reload at the end of next_party draws the
      // new party; the touch is consumed even at the first party.
      if(0 < Data.party_idx) {
        Data.party_idx--;
        party_vec = -1;
        StartCoroutine("next_party");
      }
      return true;
    }
    if(node.id == "party-next") {
      if(Data.party_idx < Data.partys.Count-1) {
        Data.party_idx++;
        party_vec = 1;
        StartCoroutine("next_party");
      }
      return true;
    }

    if(base.OnTouch(node,evt)) {
      return true;
    }

    return false;
  }
  IEnumerator start_party() {
    DomNode center_panel = doc.GetElementById("center");
    DomNode main_panel = doc.GetElementById("main");

    // The value runs from 1 to 0 over 0.3 seconds: opacity rises from 0 to 1 and left moves from
    // 256*party_vec to 0, so after next the panel enters from the right.
    anims.Add(new AnimDelegate(1,0,0,0.3f,iTween.EaseType.easeOutCirc)).SetFunc((fval) => {
      center_panel.innerStyles.Add("opacity",(1-fval)+(""));
      main_panel.innerStyles.Add("left",(-fval*256f*-party_vec)+(""));
      return true;
    });

    yield return new WaitForSeconds(0.5f);
  }
  IEnumerator next_party() {
    if(nexted_flag) {
      yield break;
    }
    nexted_flag = true;

    DomNode center_panel = doc.GetElementById("center");
    DomNode main_panel = doc.GetElementById("main");

    // Mirrors start_party with the value going 0 to 1: center fades out and main moves to
    // -256*party_vec. After next (vec 1), it leaves to the left before the reload.
    anims.Add(new AnimDelegate(0,1,0,0.3f,iTween.EaseType.easeOutCirc)).SetFunc((fval) => {
      center_panel.innerStyles.Add("opacity",(1-fval)+(""));
      main_panel.innerStyles.Add("left",(fval*256f*-party_vec)+(""));
      return true;
    });

    yield return new WaitForSeconds(0.5f);
    nexted_flag = false;

    Reload();
  }
  protected override bool OnLongDown(DomNode node, TouchSide.Event evt) {
    // During the tutorial, long presses go straight to the base handler.
    if(Tutorial.Instance.is_tutorial) {
      return base.OnLongDown(node,evt);
    }
    // キャラクターを詳細表示
    if(node["character"] != null) {
      // The pressed node becomes before_node of the character panel; the press is consumed even if
      // that panel could not be created.
      ResetFocus();
      LayoutPanel st = PanelChoice.Instance.Create("character");
      if(st) {
        st.before_node = node;
        PanelChoice.Instance.ChangeCurrent(st);
        return true;
      }
      return true;
    }

    return base.OnLongDown(node,evt);
  }
  protected override bool OnDown(XmlLayout.DomNode node,TouchSide.Event evt) {
    if(!this.draggable) {
      return base.OnDown(node,evt);
    }

    // Only monster nodes without no-drag are draggable; any other press clears down_character, so
    // OnMove and OnUp do nothing.
    if(node.HasClass("monster") && !node.HasClass("no-drag")) {
      down_character = node;
      down_idx = (int)node["index"];

      // Positions are read once, before any swap moves the nodes, and later presses reuse them;
      // down_order comes only from the first pressed node.
      if(character_poses == null) {
        character_poses = new Vector2[Party.CHARACTER_NUM];
        for(int i = 0 ; i < Party.CHARACTER_NUM ; i++) {
          character_poses[i] = new Vector2(characters[i].GetStyle("left").Get(0),characters[i].GetStyle("top").Get(0));
        }

        down_order = (int)down_character.cache.order;
      }

      down_node_left = character_poses[down_idx].x;
      down_character.innerStyles.Add("additional-order",(down_order+5).ToString());
    } else {
      down_character = null;
    }

    return base.OnDown(node,evt);
  }
  protected override bool OnUp(DomNode node,TouchSide.Event evt) {
    if(!this.draggable) {
      return base.OnUp(node,evt);
    }

    if(down_character) {
      DomNode snode = down_character;
      StyleValue pos = snode.GetStyle("left");

      // The node eases from where it was released to its current slot's x, which is a different
      // slot from the pressed one if swaps happened.
      drag_anims.Add(anims.Add(new AnimDelegate(down_node_left,character_poses[down_idx].x,0,0.2f,iTween.EaseType.easeOutCirc)).SetFunc((fval) => {
        snode.innerStyles.Add("left",(fval)+(""));
        return true;
      }));

      down_character.innerStyles.Add("additional-order",down_order+("")); 
      down_character = null;
    }

    return base.OnUp(node,evt);
  }
  protected override bool OnMove(DomNode node, TouchSide.Event evt) {
    if(!this.draggable) {
      return base.OnMove(node,evt);
    }

    if(down_character) {
      // Pointer movement is divided by zoom to get layout units, then clamped to the span from
      // slot 0 to the last slot.
      down_node_left += evt.frameVector.x/node.zoom;
      if(down_node_left < character_poses[0].x) {
        down_node_left = character_poses[0].x;
      }
      if(character_poses[Party.CHARACTER_NUM-1].x < down_node_left) {
        down_node_left = character_poses[Party.CHARACTER_NUM-1].x;
      }
      down_character.innerStyles.Add("left",down_node_left.ToString());

      // 現在のポジションから最寄りのポジションを見つける
      float unit = character_poses[1].x - character_poses[0].x;

      int neary_idx = 0;
      // Each slot i from 1 owns the window (x - unit/2, x + unit/2], and a miss falls back to slot
      // 0. With slots at 0, 100, 200 and 300, a position of 160 lands in (150, 250] and picks slot
      // 2; exactly 50 misses slot 1's window and stays at 0.
      for(int i = 1 ; i < Party.CHARACTER_NUM ; i++) {
        if(character_poses[i].x - unit/2 < down_node_left 
            && down_node_left <= character_poses[i].x + unit/2) {
          neary_idx = i;
          break;
        }
      }

      if(down_idx != neary_idx) {
        // 入れ替える
        Status status = party[down_idx];
        party[down_idx] = party[neary_idx];
        party[neary_idx] = status;

        DomNode node2 = characters[down_idx];
        characters[down_idx] = characters[neary_idx];
        characters[neary_idx] = node2;

        characters[down_idx]["index"] = down_idx;
        characters[neary_idx]["index"] = neary_idx;

        DomNode snode = characters[down_idx];
        StyleValue pos = snode.GetStyle("left");

        drag_anims.Add(anims.Add(new AnimDelegate(character_poses[neary_idx].x,character_poses[down_idx].x,0,0.2f,iTween.EaseType.easeOutCirc)).SetFunc((fval) => {
          snode.innerStyles.Add("left",(fval)+(""));
          return true;
        }));

        // The dragged node now belongs to the new slot, so further moves and the release compare
        // against it.
        down_idx = neary_idx;

        // Skill lines follow slot order, so they are redrawn after each swap.
        DrawSkills(party,skill_lines);
      }
    }

    return base.OnMove(node,evt);
  }
}
