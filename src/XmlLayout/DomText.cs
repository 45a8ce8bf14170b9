/*
 * Text node that holds a string, taken from the XML node's InnerText. On redraw it pushes the
 * string into a Word component on the same GameObject, creating one if absent, together with the
 * computed font, colour, size, alignment, anchor, width and outline styles. Changing the text
 * requests a Draw and Position redraw, and ReColor later folds the computed opacity into the text
 * and outline colours. Format keeps the first text as a template so it can be filled again, and
 * serialising gives the text XML-escaped.
 */
using System;
using System.Xml;
using System.Security;
using UnityEngine;
namespace XmlLayout {
// <text>
public class DomText : DomNode {

    /// <summary>
    /// Set on each OnReDraw, and read by OnRePosition and ReColor, so those rely on a redraw having
    /// run first.
    /// </summary>
    Word word;
    string _text;
    /// <summary>
    /// Template captured from text on the first Format call and reused afterwards.
    /// </summary>
    string format_text;

    public DomText()
    {
    }

    // text
    public string text { get {
        return _text;
    }
    set {
        // A redraw is requested only when the value actually changes.
        if(_text != value) SendRedraw(Redraw.Draw|Redraw.Position);
        _text = value;
    }}

    // フォーマットされた文字列を設定する
    //
    // ex: format_text = "score:{0}/{1}"
    //     Format(1, 2); => text = "score:1/2"
    public void Format(params object[] args)
    {
        // Example: with text "hp:{0}", Format(3) gives "hp:3", and a later Format(4) still formats
        // the saved template to give "hp:4" rather than working on "hp:3".
        if(format_text == null) format_text = text;
        text = String.Format(format_text, args);
    }

    // 再描画
    protected override void OnReDraw()
    {
        word = GetComponent<Word>();
        if(!word) word = gameObject.AddComponent<Word>();

        var fonttex = font;
        word.font = fonttex;
        if(text == null) {
            word.richText = false;
        } else {
            // Rich text is turned on only when the string contains '<', so plain strings are not
            // parsed for markup.
            word.richText = (text.IndexOf('<') != -1);
        }

        word.color = characterColor;
        word.height = characterHeight;
        word.lineSpace = characterLineSpacing;
        word.fontSize = fontSize;

        {
            var anchor_x = (StyleValueAnchorX)GetStyle("character-alignment");
            // None falls through to Left, so text with no alignment set is left-aligned.
            switch((StyleValueAnchorX.Anchor) anchor_x) {
            case StyleValueAnchorX.Anchor.None:
            case StyleValueAnchorX.Anchor.Left: word.alignment = TextAlignment.Left; break;
            case StyleValueAnchorX.Anchor.Center: word.alignment = TextAlignment.Center; break;
            case StyleValueAnchorX.Anchor.Right: word.alignment = TextAlignment.Right; break;
            }
        }

        {
            var anchor_x = (StyleValueAnchorX)GetStyle("character-anchor-x");
            var anchor_y = (StyleValueAnchorY)GetStyle("character-anchor-y");
            // The horizontal and vertical anchors combine into one of nine TextAnchor values, and
            // None on an axis counts as Left or Upper.
            switch((StyleValueAnchorX.Anchor) anchor_x) {
            case StyleValueAnchorX.Anchor.None:
            case StyleValueAnchorX.Anchor.Left:
                switch((StyleValueAnchorY.Anchor) anchor_y) {
                case StyleValueAnchorY.Anchor.None:
                case StyleValueAnchorY.Anchor.Upper: word.anchor = TextAnchor.UpperLeft; break;
                case StyleValueAnchorY.Anchor.Middle: word.anchor = TextAnchor.MiddleLeft; break;
                case StyleValueAnchorY.Anchor.Lower: word.anchor = TextAnchor.LowerLeft; break;
                }
                break;
            case StyleValueAnchorX.Anchor.Center:
                switch((StyleValueAnchorY.Anchor) anchor_y) {
                case StyleValueAnchorY.Anchor.None:
                case StyleValueAnchorY.Anchor.Upper: word.anchor = TextAnchor.UpperCenter; break;
                case StyleValueAnchorY.Anchor.Middle: word.anchor = TextAnchor.MiddleCenter; break;
                case StyleValueAnchorY.Anchor.Lower: word.anchor = TextAnchor.LowerCenter; break;
                }
                break;
            case StyleValueAnchorX.Anchor.Right:
                switch((StyleValueAnchorY.Anchor) anchor_y) {
                case StyleValueAnchorY.Anchor.None:
                case StyleValueAnchorY.Anchor.Upper: word.anchor = TextAnchor.UpperRight; break;
                case StyleValueAnchorY.Anchor.Middle: word.anchor = TextAnchor.MiddleRight; break;
                case StyleValueAnchorY.Anchor.Lower: word.anchor = TextAnchor.LowerRight; break;
                }
                break;
            }
            rend.sharedMaterial = fonttex.material;
        }

        word.text = text;
        // The text width follows the node's box width computed in the layout cache.
        float w = cache.size.x;
        word.width = w;

        if(rend) rend.enabled = cache.visible;

        // "character-outline"
        StyleValueOutlineVector outline_vector = (StyleValueOutlineVector)GetStyle("character-outline-vector");
        // Outline values are applied only when a vector other than None is styled; otherwise the
        // outline settings already on word are left as they are.
        if((Word.OutlinePosition)outline_vector != Word.OutlinePosition.None) {
            word.outlinePosition = (Word.OutlinePosition)outline_vector;
            
            StyleValue outline_size = GetStyle("character-outline-size");
            // The outline size is resolved against the character height and the current zoom.
            word.outlineWidth = outline_size.Get(word.height, zoom);

            StyleValueColor col = (StyleValueColor)GetStyle("character-outline-color");
            if(col) word.outlineColor = (WebColor)col;
        }
        
        word.CheckRedraw(0);
    }

    protected override void OnSize()
    {
    }

    protected override void OnRePosition()
    {
        base.OnRePosition();

        float w = cache.size.x;
        Vector3 b_size = bounds.size;

        switch(word.anchor) {
        case TextAnchor.UpperCenter:
        case TextAnchor.MiddleCenter:
        case TextAnchor.LowerCenter:
            break;
        case TextAnchor.UpperRight:
        case TextAnchor.MiddleRight:
        case TextAnchor.LowerRight:
            break;
        }
    }

    protected override void ReColor()
    {
        float opacity = cache.opacity;
        Color c = word.color;
        // Opacity replaces the text alpha outright, while below it multiplies the outline alpha:
        // an outline alpha of 0.5 at opacity 0.5 ends at 0.25.
        c.a = opacity;
        word.color = c;

        StyleValueColor outline_color_value = (StyleValueColor)GetStyle("character-outline-color");
        if(outline_color_value) {
            Color col = (WebColor)outline_color_value;
            col.a *= opacity;
            word.outlineColor = col;
        }
    }

    public new static DomText Create()
    {
        var go = new GameObject();
        return go.AddComponent<DomText>();
    }

    /// <summary>
    /// Returns true for an empty string or one made only of whitespace; a null buf throws when
    /// Length is read.
    /// </summary>
    public static bool IsEmpty(string buf)
    {
        for(int i1=0; i1<buf.Length; i1++) {
            if(!Char.IsWhiteSpace(buf[i1])) return false;
        }
        return true;
    }
    
    // XMLから生成
    public override void SetNode(XmlNode node)
    {
        base.SetNode(node);
        // Assigning through the property requests a redraw when the new text differs.
        text = node.InnerText;
    }

    public override void CopyProperty(DomNode node)
    {
        base.CopyProperty(node);
        // The field is copied directly, so no redraw request is sent for the copied text.
        _text = ((DomText)node)._text;
    }

    protected override string ToStringChildren()
    {
        // SecurityElement.Escape replaces <, >, &, quotes and apostrophes so the text can sit
        // inside the XML output.
        return SecurityElement.Escape(text);
    }
};
}
