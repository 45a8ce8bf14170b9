/*
 * Holds one element's style declarations as a dictionary from lowercased property name to typed
 * StyleValue. Text enters through Parse, which splits 'key: value; ...' into pairs.
 * Add(string,string) then picks a parser by property name and passes the result to
 * Add(string,StyleValue). That second Add clears the owning node's cached space, position or
 * existence data, derives redraw flags from the key, stores or removes the value, and notifies the
 * node when the value changed. SplitValue tokenises a value while keeping quoted and bracketed
 * parts together, and the background helpers use it to break a shorthand into separate entries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace XmlLayout
{
public class Styles : Dictionary<string, StyleValue>
{ //-------------------------------------------------------------------
  public  enum Inherit { None, Inherit, Force, Rate, }
  /// <summary>
  /// Matches the first quoted run. The backreference makes the closing quote the same kind as the
  /// opening one, and the lazy .*? stops at the first such closer.
  /// </summary>
  private const string QUOTE_PREG = "([\"'])(.*?)\\1";
  /// <summary>
  /// Each constructor sets only one of _ownerUri and node, leaving the other null.
  /// </summary>
  private File _ownerUri;
  protected DomNode node;
  //
  public Styles(File    owner_uri) {_ownerUri = owner_uri;}
  public Styles(DomNode owner_node){node      = owner_node;}
  /// <summary>
  /// The explicit owner file wins. Otherwise the node's documentURI is read on each access, so it
  /// reflects the node's document at the moment a src or texture value is parsed.
  /// </summary>
  private File ownerUri {get{
    if(_ownerUri != null) return _ownerUri;
    if(node)              return node.documentURI; // lazy
    return null;
  }}
  //
  public StyleValue this[string key] {get{
    StyleValue val = null;
    if(TryGetValue(key, out val)) {
      return val;
    }
    return null;
    }}
  //-------------------------------------------------------------------
  public void Add(string key, string val) {
    key = key.ToLower();
    Styles cross = null;
    switch(key) {
    default:break;
    }
    if(cross != null) { // cross set styles
      foreach(var kv in cross) {
        Add(kv.Key, kv.Value);
      }
    } else {
      StyleValue sval = null;
      switch(key) {
      case "texture-size-x":case "texture-size-y":
        sval = StyleValuePx.Parse(val);  // pixel unit, 'px' or ''=none
        break;
      case "texture-fit":
        sval = StyleValueFit.Parse(val); // contain|cover
        break;
      case "width": case "height": case "length":
        sval = StyleValueSize.Parse(val);// => <number>|<number>m|<number>%|greed|unselfish
        break;
      case "src":
      case "texture":
        // Relative paths are resolved against ownerUri, so they depend on the owning file or on
        // the node's document.
        sval = StyleValueFile.Parse(val, ownerUri); // => url('<filepath>')
        break;
      case "collider":
        sval = StyleValueCollider.Parse(val);
        break;
      case "font-size":
        sval = StyleValueM.Parse(val); // => <number>|<number>m => <number>
        break;
      case "character-height":
      case "character-outline-size":
      case "character-line-spacing":
        sval = StyleValue.Parse(val);
        break;
      case "character-outline-vector":
        sval = StyleValueOutlineVector.Parse(val);
        break;
      case "character-outline-color":
        sval = StyleValueColor.Parse(val); // color
        break;
      case "opacity":       
        sval = StyleValuePer.Parse(val); // <number>%
        break;
      case "character-color":
      case "texture-color":
        sval = StyleValueColor.Parse(val); // color
        break;
      case "character-anchor-x":
      case "character-alignment":
        sval = StyleValueAnchorX.Parse(val);// LEFT, CENTER, RIGHT
        break;
      case "character-anchor-y":
        sval = StyleValueAnchorY.Parse(val);// UPPER, MIDDLE, LOWER
        break;
      case "layer":
        sval = StyleValueLayer.Parse(val); // <layer name string>
        break;
      case "visibility":
        sval = StyleValueVisibility.Parse(val); // hidden|visible
        break;
      case "existence":
        sval = StyleValueExistence.Parse(val);
        break;
      case "position":
        sval = StyleValuePosition.Parse(val);
        break;
      case "layout":
        sval = StyleValueLayout.Parse(val); // vertical|horizontal|grid
        break;
      case "scroll":
        sval = StyleValueScroll.Parse(val);
        break;
      case "font-family":
        sval = StyleValueFontFamily.Parse(val);
        break;
      case "additional-order": // <number>%
        sval = StyleValuePer.Parse(val);
        break;
      default:/* pass through string */
        sval = StyleValue.Parse(val);
        break;
      }
      Add(key, sval);
    }
  }
  /// <summary>
  /// Applies one parsed value: invalidates node caches, works out redraw flags from the key, then
  /// stores sval or removes the key when sval is null. The node is only notified when a node
  /// exists, some flag was set and the new value differs from old_sval by !=. Storing the same
  /// instance twice therefore sends nothing.
  /// </summary>
  public virtual void Add(string key, StyleValue sval) {
    DomNode.Redraw redraw = DomNode.Redraw.None;
    key = key.ToLower();
    StyleValue old_sval = null;
    // old_sval stays null when the key was absent, so adding a new non-null value counts as a
    // change.
    TryGetValue(key, out old_sval);
    if(node) {
      // Cache slots 0 to 5 follow the order top, right, bottom, left, far, near for both space and
      // position.
      switch(key) {
      case "space-top":     node.cache.ClearSpace(0);break;
      case "space-right":   node.cache.ClearSpace(1);break;
      case "space-bottom":  node.cache.ClearSpace(2);break;
      case "space-left":    node.cache.ClearSpace(3);break;
      case "space-far":     node.cache.ClearSpace(4);break;
      case "space-near":    node.cache.ClearSpace(5);break;
      //
      case "top":           node.cache.ClearPos  (0);break;
      case "right":         node.cache.ClearPos  (1);break;
      case "bottom":        node.cache.ClearPos  (2);break;
      case "left":          node.cache.ClearPos  (3);break;
      case "far":           node.cache.ClearPos  (4);break;
      case "near":          node.cache.ClearPos  (5);break;
      //
      case "existence":     node.cache.ClearExistence(); break;
      }
    }
    switch(key) {
    // An edge offset on an axis whose size is not set adds Reassign and Layout on top of Arrange.
    // For example, setting left with no width gives all three flags, while setting it with width
    // present gives only Arrange.
    case "top": case "left": case "space-left": case "space-top":
      if(!ContainsKey("width")) {
        redraw |= DomNode.Redraw.Reassign; // when rate, reassign auto
        redraw |= DomNode.Redraw.Layout;
        }
      redraw |= DomNode.Redraw.Arrange;
      break;
    case "bottom":case "right":case "space-bottom":case "space-right":
      if(!ContainsKey("height")) {
        redraw |= DomNode.Redraw.Reassign;
        redraw |= DomNode.Redraw.Layout;
        }
      redraw |= DomNode.Redraw.Arrange;
      break;
    case "near":case "far":case "space-near":case "space-far":
      if(!ContainsKey("length")) {
        redraw |= DomNode.Redraw.Reassign;
        redraw |= DomNode.Redraw.Layout;
        }
      redraw |= DomNode.Redraw.Arrange;
      break;
    
    case "scroll":
      redraw |= DomNode.Redraw.Reassign; // when rate, reassign auto
      redraw |= DomNode.Redraw.Arrange;
      break;
    case "width": case "height": case "length":
      redraw |= DomNode.Redraw.Reassign; // when rate, reassign auto
      redraw |= DomNode.Redraw.Layout;
      redraw |= DomNode.Redraw.Arrange;   
      break;
    case "src": case "texture":
    case "character-outline-size": case "character-outline-vector":
    case "character-outline-color": case "character-color":
      redraw |= DomNode.Redraw.Resource;
      break;
    case "visibility":
      redraw |= DomNode.Redraw.Visibility;
      break;
    case "font-size":
    case "character-height":
    case "character-line-spacing":
    case "character-anchor-x":
    case "character-anchor-y": case "character-alignment":
      redraw |= DomNode.Redraw.Resource;
      redraw |= DomNode.Redraw.Arrange;
      break;
    case "position": case "existence":
      redraw |= DomNode.Redraw.Reassign;
      break;
    case "texture-color":
      redraw |= DomNode.Redraw.Color;
      break;
    case "opacity":
      redraw |= DomNode.Redraw.Opacity;
      break;
    case "layer":
      redraw |= DomNode.Redraw.AttachLayer;
      break;
    case "collider":
      redraw |= DomNode.Redraw.AttachCollider;
      break;
    case "additional-order":
      redraw |= DomNode.Redraw.Order;
      break;
    }
    // Writing through base[key] replaces any earlier value without re-entering this method.
    if(sval != null) {
      base[key] = sval;
    } else {
      Remove(key);
    }
    if(redraw != DomNode.Redraw.None && node && old_sval != sval) {
      node.SendRedraw(redraw);
    }
  }
  //-------------------------------------------------------------------
  public static List<string> SplitValue(string val) {
    var list = new List<string>();
    StringBuilder buf = new StringBuilder();
    string value = val.ToLower();
    // Quote checks come before the bracket check, so a quote inside brackets switches to quote
    // mode and is not copied.
    bool blackets = false;
    bool quote1   = false;
    bool quote2   = false;
    // i tracks the position in val so the case-preserving branches can copy the original
    // character.
    int i = 0;
    foreach(char c in value) {
      int code = 0;
      switch(c) {
      case ' ':case '\t':case '\n':case '\r':
        code = 1; break;
      case '(': code = 2; break;
      case ')': code = 3; break;
      case '"': code = 4; break;
      case '\'':code = 5; break;
      }
      if(quote1) {
        if(code == 5) quote1 = false;
        else buf.Append(val, i, 1);
      } else if(quote2) {
        if(code == 4) quote2 = false;
        else buf.Append(val, i, 1);
      } else if(code == 5) {
        quote1 = true;
      } else if(code == 4) {
        quote2 = true;
      } else if(blackets) {
        if(code == 3) blackets = false;
        buf.Append(val, i, 1);
      } else if(code == 2) {
        blackets = true;
        buf.Append(c);
      } else if(code == 1) {
        if(0 < buf.Length) {
          list.Add(buf.ToString());
          buf.Length = 0;
        }
      } else {
        buf.Append(c);
      }
      ++i;
    }
    // Flushes the last token, which has no trailing whitespace to end it.
    if(0 < buf.Length) {
      list.Add(buf.ToString());
      buf.Length = 0;
    }
    return list;
  }
  /// <summary>
  /// Rejoins the SplitValue tokens with single spaces, giving a lowercased, whitespace-normalised
  /// form without quote marks; for example '  Left   TOP ' becomes 'left top'.
  /// </summary>
  public static string ToLowerValue(string val) {
    var s = new StringBuilder();
    var list = Styles.SplitValue(val);
    int i = 0;
    foreach(var v in list) {
      s.Append(v);
      if(i != list.Count-1) {
        s.Append(" ");
      }
      ++i;
    }
    return s.ToString();
  }
  /// <summary>
  /// Returns the text between the first matching pair of quotes, so url('a.png') gives a.png. Text
  /// without a quoted run comes back unchanged, and null stays null.
  /// </summary>
  public static string InnerQuote(string buf) {
    if(!(buf != null)) return null;
    Match m = Regex.Match(buf, QUOTE_PREG);
    if(m.Success) {
      // 'url(...)' or url(...)
      return m.Groups[2].Value;
    }
    return buf;
  }
  /// <summary>
  /// Splits a background shorthand into separate entries in a fixed order: position, image, repeat,
  /// attachment, color. Each stage removes the tokens it used, so a later stage cannot claim them
  /// again, and tokens that no stage accepts are ignored.
  /// </summary>
  public void ParseBackground(string aval) {
    var params_ = SplitValue(aval);
    bool done = false;
    var buf = new StringBuilder();
    /*
    <background> => <background-color> || <background-image> || <background-repeat> || <background-attachment>
    */
    // <background-size> = [ [width|auto]{1,2} | cover | contain ] [ / <absolute-size> ]{0,2}
    // parse background-position
    done = false;
    buf.Length = 0;
    var list_= new List<string>();
    // Tries each adjacent pair and stops at the first one ParseBackgroundPosition accepts. With a
    // single token the loop body never runs, so no position is set.
    for(int i = 0; i < params_.Count-1; ++i) {
      list_.Clear();
      list_.Add(params_[i]);
      list_.Add(params_[i+1]);
      int ret = ParseBackgroundPosition(list_);
      if(ret == 2) {
        params_.RemoveAt(i);params_.RemoveAt(i);
        break;
      } else if(ret == 1) {
        params_.RemoveAt(i);
        break;
      }
    }
    // background-image
    done = false;
    buf.Length = 0;
    for(int i = 0; i < params_.Count; ++i) {
      string v = params_[i];
      // Only a token starting with url( counts as an image; the first such token is stored and any
      // others are left.
      if(0 == v.IndexOf("url(")) {
        Add("background-image", v);
        params_.RemoveAt(i);
        break;
      }
    }
    // background-repeat
    done = false;
    buf.Length = 0;
    for(int i = 0; i < params_.Count; ++i) {
      string v = params_[i];
      switch(v) {
      case "repeat-x":  
      case "repeat-y":
      case "repeat":
      case "no-repeat":
        Add("background-repeat", v);
        params_.RemoveAt(i);
        done = true;
        break;
      }
      if(done) break;
    }
    // background-attachment
    done = false;
    buf.Length = 0;
    for(int i = 0; i < params_.Count; ++i) {
      string v = params_[i];
      switch(v) {
      case "scroll":
      case "fixed":
      case "local":
        Add("background-attachment", v);
        params_.RemoveAt(i);
        done = true;
        break;
      }
      if(done) break;
    }
    // background-color
    for(int i = 0; i < params_.Count; ++i) {
      string v = params_[i];
      // The first token WebColor accepts becomes the color, stored as its original token text.
      WebColor color = WebColor.Parse(v);
      if(color) {
        Add("background-color", v);
        params_.RemoveAt(i);
        break;
      }
    }
  }
  public int ParseBackgroundPosition(string aval) {
    var params_ = SplitValue(aval);
    return ParseBackgroundPosition(params_);
  }
  /// <summary>
  /// Sets bits in check_flag: 1 for an x keyword, 2 for an x number, 4 for a y keyword, 8 for a y
  /// number. A number is only tested when that side's keyword bit is unset. If both sides match, it
  /// adds two entries and returns 2. If only x matches, y is set to center and it returns 1;
  /// otherwise nothing is added and it returns 0. For example, left top gives 1|4 = 5 and returns
  /// 2, and a lone left returns 1.
  /// </summary>
  public int ParseBackgroundPosition(List<string> vals) {
    int check_flag = 0;
    for(int i = 0; i < 2; ++i) { // x, y
      if(i < vals.Count) {
        string v = vals[i];
        if(i == 0) {  // x
          switch(v) {
          case "left": case "center": case "right":
            check_flag |= 1;
            break;
          }
        } else { // y
          switch(v) {
          case "top": case "center": case "bottom":
            check_flag |= 4;
            break;
          }
        }
        float fval;StyleValue.Unit unit;
        if((check_flag & (1 << (i*2))) == 0) {
          if(StyleValue.ParseUnit(v, out fval, out unit)) {
            check_flag |= 1 << ((i*2+1) % 32);
          }
        }
      }
    }
    if((check_flag & 3) != 0 && (check_flag & 12) != 0) {
      Add("background-position-x", vals[0]);
      Add("background-position-y", vals[1]);
      return 2; // remove two string
    } else if((check_flag & 3) != 0) {
      Add("background-position-x", vals[0]);
      Add("background-position-y", "center");
      return 1; // remove one string
    }
    return 0; // failed
  }
  /// <summary>
  /// Builds a separate Styles with no node, so its Adds send no redraws. It uses the same bit
  /// scheme as ParseBackgroundPosition, with auto, contain and cover as keywords for both sides.
  /// When only one side matched, the first token is used for both x and y, so cover sets
  /// background-size-x and background-size-y to cover.
  /// </summary>
  public static Styles ParseBackgroundSize(string aval, File owner_uri) {
    var params_ = SplitValue(aval);
    var style = new Styles(owner_uri);
    int check_flag = 0;
    for(int i = 0; i < 2; ++i) { // x, y
      if(i < params_.Count) {
        var v = params_[i];
        switch(v) {
        case "auto":case "contain":case "cover":
          check_flag |= 1 << ((i*2) % 32);
          break;
        }
        float fval;StyleValue.Unit unit;
        if((check_flag & (1 << (i*2))) == 0) {
          if(StyleValue.ParseUnit(v, out fval, out unit)) {
            check_flag |= 1 << ((i*2+1) % 32);
          }
        }
      }
    }
    if((check_flag & 3) != 0 && (check_flag & 12) != 0) {
      style.Add("background-size-x", params_[0]);
      style.Add("background-size-y", params_[1]);
    } else if((check_flag & 3) != 0) {
      style.Add("background-size-x", params_[0]);
      style.Add("background-size-y", params_[0]);
    } else if((check_flag & 4) != 0) {
      style.Add("background-size-x", params_[0]);
      style.Add("background-size-y", params_[0]);
    }
    return style;
  }
  /// <summary>
  /// Writes straight into the dictionary, bypassing Add: keys from src_other overwrite, other keys
  /// stay, no cache is cleared and no redraw is sent.
  /// </summary>
  public void Copy(Styles src_other) { // src_subject override
    foreach(var kv in src_other) {base[kv.Key] = kv.Value;}
  }
  /// <summary>
  /// Clear drops the old entries without redraw notices; only keys present in buf then go through
  /// Add and can trigger redraws.
  /// </summary>
  public void ReParse(string buf) {
    Clear();
    Parse(buf);
  }
  public void Parse(string buf) {
    Dictionary<string,string> list = ParseStrings(buf);
    foreach(var kv in list) {
      Add(kv.Key, kv.Value);
    }
  }
  /// <summary>
  /// Splits 'key: value; key: value' text into raw pairs. Inside single or double quotes, ; and :
  /// are literal. Outside quotes, a ; ends a pair and a : switches to the value without being
  /// copied, so a value with its own colon needs quotes to keep it. Keys and values are trimmed but
  /// not lowercased, pairs with an empty side are skipped, and a repeated key keeps its last value.
  /// </summary>
  public static Dictionary<string,string> ParseStrings(string buf) {
    Dictionary<string,string> list = new Dictionary<string,string>();
    bool is_key = true;
    // nest is 0 outside quotes, 1 inside single quotes and 2 inside double quotes; the quote
    // characters themselves are kept in the text.
    int nest = 0;
    StringBuilder key_buf = new StringBuilder();StringBuilder val_buf = new StringBuilder();
    foreach(char c in buf)
    {
      if(nest != 0)
      {
        if(nest == 1 && c == '\'') nest = 0;
        else if(nest == 2 && c == '"') nest = 0;
        if(is_key) key_buf.Append(c);else val_buf.Append(c);
      }
      else if(c == ';')
      {
        string k = key_buf.ToString().Trim();
        string v = val_buf.ToString().Trim();
        if(0 < k.Length && 0 < v.Length)
          list[k] = v;
        key_buf.Length = 0;val_buf.Length = 0;is_key = true;
        continue;
      }
      else if(c == ':')
      {
        is_key = false;
      }
      else
      {
        if(c == '\"') nest = 2;
        else if(c == '\'') nest = 1;
        if(is_key) key_buf.Append(c);else val_buf.Append(c);
      }
    }
    // The last pair needs no trailing semicolon, so it is flushed here.
    string k2 = key_buf.ToString().Trim();
    string v2 = val_buf.ToString().Trim();
    if(0 < k2.Length && 0 < v2.Length) list[k2] = v2;
    key_buf.Length = 0;val_buf.Length = 0;is_key = true;
    return list;
  }
  /// <summary>
  /// Writes each entry as key:value; followed by a space, using each value's string conversion, in
  /// the dictionary's enumeration order.
  /// </summary>
  public override string ToString() {
    StringBuilder sb = new StringBuilder();
    foreach(var kv in this) {
      string key = kv.Key;
      sb.Append(key);
      sb.Append(":");
      sb.Append((string)kv.Value);
      sb.Append("; ");
    }
    return sb.ToString();
  }
}
}
