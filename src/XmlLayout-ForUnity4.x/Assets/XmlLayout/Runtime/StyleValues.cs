/*
 * Turns CSS-like strings into typed style values. Each class's static Parse returns an instance,
 * or returns null when the text does not fit, and that null is how a value is rejected. The
 * numeric classes read a number through the inherited ParseUnit and keep only the units they allow
 * in fval and unit. The keyword classes map a fixed set of words onto an enum whose None member
 * marks no match. Implicit conversions move between a style value, its string form and its
 * underlying File, WebColor, int or enum, falling back to null, None, UnMatch or 0 when the value
 * is absent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace XmlLayout
{
#region  num
public class StyleValuePx : StyleValue
{
  public StyleValuePx() {}
  // "none"        paramter error
  // "##px"        AbsSize  ##  px pixel
  //   "##"        AbsSize  ##  px pixel
  public static new StyleValuePx Parse(string val) {
    float fval;Unit unit;
    if(ParseUnit(val, out fval, out unit)) {
      switch(unit) {// object parametric
      case Unit.None: case Unit.Px: case Unit.Per:// texture-size only
        return new StyleValuePx {fval=fval,unit=unit};
      }
    }
    return null;
  }
}
public class StyleValueSize : StyleValue
{
  /// <summary>
  /// Greedy and Unselfish are only set by the keyword branch of Parse; numeric results leave greed
  /// at None.
  /// </summary>
  public enum Greed   {None, Greedy, Unselfish}
  public Greed greed;
  public StyleValueSize() {}
  // "greed"       RateSize Greed automatic broad
  //               RateSize scale 1% to 100% broad
  // "unselfish"   RateSize scale 0% to 100% broad
  // "##m"         VolSize  ##  m meter scale
  //   "##"        AbsSize  ##  px pixel
  public static new StyleValueSize Parse(string val) {
    float fval;Unit unit;
    if(ParseUnit(val, out fval, out unit)) {
      switch(unit) {// object parametric
      case Unit.None: case Unit.Px: case Unit.M: case Unit.Per:
        return new StyleValueSize {fval=fval,unit=unit};
      }
    }// simple parametric
    Greed greed = Greed.None;
    switch(val) {
    case    "greed":      greed = Greed.Greedy;  break;
    case    "unselfish":  greed = Greed.Unselfish;  break;
    }
    if(greed != Greed.None) {
      return new StyleValueSize {greed = greed};
    }
    return null;
  }
}
public class StyleValuePer : StyleValue
{
  public StyleValuePer() {}
  // "##"          Next   next justice 0 to 100%
  // "##%"         Self self     apply %
  public static new StyleValuePer Parse(string val) {
    float fval;Unit unit;
    if(ParseUnit(val, out fval, out unit)) {
      switch(unit) {// object parametric
      case Unit.None: case Unit.Per:
        return new StyleValuePer {fval=fval,unit=unit};
      }
    }
    return null;
  }
  /// <summary>
  /// Returns a new instance with the same number and unit, so the copy can be changed without
  /// touching the original.
  /// </summary>
  public StyleValuePer Copy() {
    return new StyleValuePer {fval=fval,unit=unit};
  }
}
public class StyleValueM : StyleValue
{
  public StyleValueM() {}
  // "0.5m"        0.5  m meter scale
  // "0.5" etc     0.5  m meter scale
  public static new StyleValueM Parse(string val) {
    float fval;Unit unit;
    if(ParseUnit(val, out fval, out unit)) {
      switch(unit) {// object parametric
      case Unit.None: case Unit.M:
        return new StyleValueM {fval=fval,unit=unit};
      }
    }
    return null;
  }
}
#endregion
public class StyleValueFile : StyleValue
{
  private File file;// string
  public StyleValueFile() {}
  /// <summary>
  /// The url(...) wrapper is stripped first, and the remaining path is resolved against owner
  /// through the File constructor.
  /// </summary>
  public static StyleValueFile Parse(string val, File owner) {
    string path = RemoveParenthesis(val);
    return new StyleValueFile {file=new File(owner, path)};
  }
  public static new StyleValueFile Parse(string val) {
    string path = RemoveParenthesis(val);
    return new StyleValueFile {file=new File(path)};
  }
  public static StyleValueFile Parse(File val) {
    return new StyleValueFile {file=val};
  }
  /// <summary>
  /// Takes the first token from Styles.SplitValue, which drops quote marks, so url('a.png') becomes
  /// url(a.png), and removing url( and everything from the last ) leaves a.png. Without a url(
  /// prefix, or without a closing bracket after it, the original untokenised string is returned.
  /// </summary>
  public static string RemoveParenthesis(string val) {
    string s = val;
    s = Styles.SplitValue(val)[0];
    int i = s.IndexOf("url(");
    if(0 <= i) {
      s = s.Remove(i, 4);// length of "url(" == 4
      int j = s.LastIndexOf(")");
      if(0 <= j) {
        s = s.Remove(j);
        return s;
      }
    }
    return val;
  }
  /// <summary>
  /// Writes the path back in url('...') form; an empty string means no file is held.
  /// </summary>
  public override string ToString() {
    if(file != null) {
      return "url('" + file.ToString() + "')";
    }
    return string.Empty;
  }
  public static implicit operator File(StyleValueFile sval) {
    return sval.file;
  }
  public static implicit operator StyleValueFile(File val) {
    return Parse(val);
  }
  /// <summary>
  /// These conversions let the value stand in for a File or a string; the string form is null when
  /// sval fails its truth test.
  /// </summary>
  public static implicit operator string(StyleValueFile sval) {
    return sval ? sval.ToString() : null;
  }
  public static implicit operator StyleValueFile(string val) {
    return Parse(val);
  }
}
public class StyleValueColor : StyleValue
{
  private WebColor color;
  public StyleValueColor() {}
  // "(#rgb)"      color        ex. "#fff"
  // "(#rrggbb)"   color-8      ex. "#ffffff"
  // "color-name"  color-name   ex. "white","gray"
  // "rgb(255,255,255)"  color-rgb  ex. "rgb(255,255,255)","rgba(255,255,255,0.5)"
  public static new StyleValueColor Parse(string val) {
    WebColor color = WebColor.Parse(val);
    if(color) {
      return new StyleValueColor {color=color};
    }
    return null;
  }
  public static StyleValueColor Parse(WebColor val) {
    if(val) {
      return new StyleValueColor {color=val};
    }
    return null;
  }
  public override string ToString() {
    return color.ToString();
  }
  /// <summary>
  /// An absent value converts to WebColor.UnMatch rather than to a default color.
  /// </summary>
  public static implicit operator WebColor(StyleValueColor sval) {
    return sval ? sval.color : WebColor.UnMatch;
  }
  public static implicit operator StyleValueColor(WebColor val) {
    return val ? Parse(val) : null;
  }
  public static implicit operator string(StyleValueColor sval) {
    return sval ? sval.ToString() : null;
  }
  public static implicit operator StyleValueColor(string val) {
    return Parse(val);
  }
}
public class StyleValueLayer : StyleValue
{
  /// <summary>
  /// -1 marks no layer; both Parse overloads only store indexes of 0 or more.
  /// </summary>
  private int layer = -1;
  public StyleValueLayer() {}
  // "(name)"      layer name
  public static new StyleValueLayer Parse(string val) {
    // Unity's NameToLayer returns -1 for a name not defined in the layer settings, and the check
    // below turns that into null.
    int l = LayerMask.NameToLayer(val);
    if(0 <= l) {
      return new StyleValueLayer {layer=l};
    }
    return null;
  }
  public static StyleValueLayer Parse(int val) {
    if(0 <= val) {
      return new StyleValueLayer {layer=val};
    }
    return null;
  }
  public override string ToString() {
    return LayerMask.LayerToName(layer);
  }
  /// <summary>
  /// Reading an absent layer gives 0, the first layer index, not -1.
  /// </summary>
  public static implicit operator int(StyleValueLayer sval) {
    return sval ? sval.layer : 0;
  }
  public static implicit operator StyleValueLayer(int val) {
    // Negative indexes become null before Parse is reached.
    return 0 <= val ? Parse(val) : null;
  }
  public static implicit operator string(StyleValueLayer sval) {
    return sval ? sval.ToString() : null;
  }
  public static implicit operator StyleValueLayer(string val) {
    return Parse(val);
  }
}
public class StyleValueFit : StyleValue
{
  public  enum Fit {None, Contain, Cover,}
  public Fit fit;
  public StyleValueFit() {}
  /// <summary>
  /// Matching is exact and case-sensitive; anything other than contain or cover gives null.
  /// </summary>
  public static new StyleValueFit Parse(string val) {
    Fit fit = Fit.None;
    switch(val) {
    case    "contain": fit = Fit.Contain;         break;
    case    "cover":   fit = Fit.Cover;           break;
    }
    if(fit != Fit.None) {
      return new StyleValueFit {fit=fit};
    }
    return null;
  }
  public override string ToString() {
    switch(fit) {
    case Fit.Contain:   return "contain";        
    case Fit.Cover:     return "cover";          
    default:            return string.Empty;
    }
  }
  public static implicit operator string(StyleValueFit sval) {
    return sval ? sval.ToString() : null;
  }
  public static implicit operator StyleValueFit(string val) {
    return Parse(val);
  }
  public static implicit operator Fit(StyleValueFit sval) {
    return sval ? sval.fit : Fit.None;
  }
}
public class StyleValueAnchorX : StyleValue
{
  public  enum Anchor {None, Left, Center, Right,}
  public Anchor anchor;
  public StyleValueAnchorX() {}
  /// <summary>
  /// Same keyword pattern as StyleValueFit: None is the no-match sentinel and is never stored by
  /// Parse.
  /// </summary>
  public static new StyleValueAnchorX Parse(string val) {
    Anchor a = Anchor.None;
    switch(val) {
    case    "left":     a = Anchor.Left;         break;
    case    "center":   a = Anchor.Center;       break;
    case    "right":    a = Anchor.Right;        break;
    }
    if(a != Anchor.None) {
      return new StyleValueAnchorX {anchor=a};
    }
    return null;
  }
  public override string ToString() {
    switch(anchor) {
    case Anchor.Left:       return "left";          
    case Anchor.Center:     return "center";        
    case Anchor.Right:      return "right";           
    default:                return string.Empty;
    }
  }
  public static implicit operator string(StyleValueAnchorX sval) {
    return sval ? sval.ToString() : null;
  }
  public static implicit operator StyleValueAnchorX(string val) {
    return Parse(val);
  }
  public static implicit operator Anchor(StyleValueAnchorX sval) {
    return sval ? sval.anchor : Anchor.None;
  }
}
public class StyleValueAnchorY : StyleValue
{
  public  enum Anchor {None, Upper, Middle, Lower,}
  public Anchor anchor;
  public StyleValueAnchorY() {}
  /// <summary>
  /// Vertical counterpart of StyleValueAnchorX, taking upper, middle and lower; None again means no
  /// match.
  /// </summary>
  public static new StyleValueAnchorY Parse(string val) {
    Anchor a = Anchor.None;
    switch(val) {
    case    "upper":    a = Anchor.Upper;       break;
    case    "middle":   a = Anchor.Middle;      break;
    case    "lower":    a = Anchor.Lower;       break;
    }
    if(a != Anchor.None) {
      return new StyleValueAnchorY {anchor=a};
    }
    return null;
  }
  public override string ToString() {
    switch(anchor) {
    case Anchor.Upper:      return "upper";          
    case Anchor.Middle:     return "middle";        
    case Anchor.Lower:      return "lower";           
    default:                return string.Empty;
    }
  }
  public static implicit operator string(StyleValueAnchorY sval) {
    return sval ? sval.ToString() : null;
  }
  public static implicit operator StyleValueAnchorY(string val) {
    return Parse(val);
  }
  public static implicit operator Anchor(StyleValueAnchorY sval) {
    return sval ? sval.anchor : Anchor.None;
  }
}
public class StyleValueVisibility : StyleValue
{
  public  enum Visibility {None, Visible, Hidden}
  /// <summary>
  /// Defaults to Visible, so an instance built with the constructor reads as visible until it is
  /// set.
  /// </summary>
  public Visibility visibility = Visibility.Visible;
  public StyleValueVisibility() {}
  public static new StyleValueVisibility Parse(string val) {
    Visibility visibility = Visibility.None;
    switch(val) {
    case "visible":     visibility = Visibility.Visible;  break;
    case "hidden":      visibility = Visibility.Hidden;   break;
    }
    if(visibility != Visibility.None) {
      return new StyleValueVisibility {visibility=visibility};
    }
    return null;
  }

  /// <summary>
  /// Only Hidden prints as hidden; Visible and None both print visible.
  /// </summary>
  public override string ToString() {
    if(this.visibility == Visibility.Hidden)
      return "hidden";
    else
      return "visible";
  }

  public static implicit operator string(StyleValueVisibility sval)
  { return sval ? sval.ToString() : null; }
  public static implicit operator StyleValueVisibility(string val)
  { return Parse(val); }
  /// <summary>
  /// An absent value converts to None, not Visible, so callers can tell unset from visible.
  /// </summary>
  public static implicit operator Visibility(StyleValueVisibility sval)
  { return sval ? sval.visibility : Visibility.None; }
}
public class StyleValueLayout : StyleValue
{
  public  enum    Layout { None, Vertical, Horizontal, Grid }
  public Layout layout;
  public StyleValueLayout() {}
  /// <summary>
  /// vertical, horizontal and grid map to their members; any other text returns null.
  /// </summary>
  public static new StyleValueLayout Parse(string val)
  {
    Layout layout = Layout.None;
    switch(val) {
    case "vertical":      layout = Layout.Vertical;     break;
    case "horizontal":    layout = Layout.Horizontal;   break;
    case "grid":          layout = Layout.Grid;         break;
    }
    if(layout != Layout.None) {
      return new StyleValueLayout {layout=layout};
    }
    return null;
  }

  public override string ToString() {
    switch(this.layout)
    {       
    case Layout.Vertical     : return "vertical";      
    case Layout.Horizontal   : return "horizontal";    
    case Layout.Grid         : return "grid";          
    default              : return string.Empty;
    }
  }

  public static implicit operator string(StyleValueLayout sval) {
    return sval ? sval.ToString() : null;
  }
  public static implicit operator StyleValueLayout(string val) {
    return Parse(val);
  }
  public static implicit operator Layout(StyleValueLayout sval) {
    return sval ? sval.layout : Layout.None;
  }
}
}
