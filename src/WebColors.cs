/*
 * Turns web color notations into Unity colors, each wrapped in a WebColor that also records
 * whether the input was recognised. WebColor.Parse first tries a regular expression for #hex and
 * rgb()/rgba() forms. If that finds nothing, it lower-cases and trims the text and looks it up in
 * the name table held by WebColors. WebColors fills that table once, in its static constructor, by
 * passing hex strings back through WebColor.Parse; those always take the regex path, so building
 * the table never calls Get. Failed input yields an unmatched WebColor, which reads as false in a
 * boolean context.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Static lookup from lower-case color names to parsed WebColor values, filled once on first use of
/// the class.
/// </summary>
public class WebColors
{
    /// <summary>
    /// Keys are all lower-case, which is why Get lower-cases its argument before looking it up.
    /// </summary>
    private static Dictionary<string, WebColor> colors;

    static WebColors()
    {
        // Each entry below goes through WebColor.Parse on a six-digit hex string, so alpha stays 1
        // for every name except "transparent".
        colors = new Dictionary<string, WebColor>();
        colors["black"] = WebColor.Parse("#000000");
        colors["aliceblue"] = WebColor.Parse("#f0f8ff");
        colors["darkcyan"] = WebColor.Parse("#008b8b");
        colors["lightyellow"] = WebColor.Parse("#ffffe0");
        colors["coral"] = WebColor.Parse("#ff7f50");
        colors["dimgray"] = WebColor.Parse("#696969");
        colors["lavender"] = WebColor.Parse("#e6e6fa");
        colors["teal"] = WebColor.Parse("#008080");
        colors["lightgoldenrodyellow"] = WebColor.Parse("#fafad2");
        colors["tomato"] = WebColor.Parse("#ff6347");
        colors["gray"] = WebColor.Parse("#808080");
        colors["lightsteelblue"] = WebColor.Parse("#b0c4de");
        colors["darkslategray"] = WebColor.Parse("#2f4f4f");
        colors["lemonchiffon"] = WebColor.Parse("#fffacd");
        colors["orangered"] = WebColor.Parse("#ff4500");
        colors["darkgray"] = WebColor.Parse("#a9a9a9");
        colors["lightslategray"] = WebColor.Parse("#778899");
        colors["darkgreen"] = WebColor.Parse("#006400");
        colors["wheat"] = WebColor.Parse("#f5deb3");
        colors["red"] = WebColor.Parse("#ff0000");
        colors["silver"] = WebColor.Parse("#c0c0c0");
        colors["slategray"] = WebColor.Parse("#708090");
        colors["green"] = WebColor.Parse("#008000");
        colors["burlywood"] = WebColor.Parse("#deb887");
        colors["crimson"] = WebColor.Parse("#dc143c");
        colors["lightgrey"] = WebColor.Parse("#d3d3d3");
        colors["steelblue"] = WebColor.Parse("#4682b4");
        colors["forestgreen"] = WebColor.Parse("#228b22");
        colors["tan"] = WebColor.Parse("#d2b48c");
        colors["mediumvioletred"] = WebColor.Parse("#c71585");
        colors["gainsboro"] = WebColor.Parse("#dcdcdc");
        colors["royalblue"] = WebColor.Parse("#4169e1");
        colors["seagreen"] = WebColor.Parse("#2e8b57");
        colors["khaki"] = WebColor.Parse("#f0e68c");
        colors["deeppink"] = WebColor.Parse("#ff1493");
        colors["whitesmoke"] = WebColor.Parse("#f5f5f5");
        colors["midnightblue"] = WebColor.Parse("#191970");
        colors["mediumseagreen"] = WebColor.Parse("#3cb371");
        colors["yellow"] = WebColor.Parse("#ffff00");
        colors["hotpink"] = WebColor.Parse("#ff69b4");
        colors["white"] = WebColor.Parse("#ffffff");
        colors["navy"] = WebColor.Parse("#000080");
        colors["mediumaquamarine"] = WebColor.Parse("#66cdaa");
        colors["gold"] = WebColor.Parse("#ffd700");
        colors["palevioletred"] = WebColor.Parse("#db7093");
        colors["snow"] = WebColor.Parse("#fffafa");
        colors["darkblue"] = WebColor.Parse("#00008b");
        colors["darkseagreen"] = WebColor.Parse("#8fbc8f");
        colors["orange"] = WebColor.Parse("#ffa500");
        colors["pink"] = WebColor.Parse("#ffc0cb");
        colors["ghostwhite"] = WebColor.Parse("#f8f8ff");
        colors["mediumblue"] = WebColor.Parse("#0000cd");
        colors["aquamarine"] = WebColor.Parse("#7fffd4");
        colors["sandybrown"] = WebColor.Parse("#f4a460");
        colors["lightpink"] = WebColor.Parse("#ffb6c1");
        colors["floralwhite"] = WebColor.Parse("#fffaf0");
        colors["blue"] = WebColor.Parse("#0000ff");
        colors["palegreen"] = WebColor.Parse("#98fb98");
        colors["darkorange"] = WebColor.Parse("#ff8c00");
        colors["thistle"] = WebColor.Parse("#d8bfd8");
        colors["linen"] = WebColor.Parse("#faf0e6");
        colors["dodgerblue"] = WebColor.Parse("#1e90ff");
        colors["lightgreen"] = WebColor.Parse("#90ee90");
        colors["goldenrod"] = WebColor.Parse("#daa520");
        colors["magenta"] = WebColor.Parse("#ff00ff");
        colors["antiquewhite"] = WebColor.Parse("#faebd7");
        colors["cornflowerblue"] = WebColor.Parse("#6495ed");
        colors["springgreen"] = WebColor.Parse("#00ff7f");
        colors["peru"] = WebColor.Parse("#cd853f");
        colors["fuchsia"] = WebColor.Parse("#ff00ff");
        colors["papayawhip"] = WebColor.Parse("#ffefd5");
        colors["deepskyblue"] = WebColor.Parse("#00bfff");
        colors["mediumspringgreen"] = WebColor.Parse("#00fa9a");
        colors["darkgoldenrod"] = WebColor.Parse("#b8860b");
        colors["violet"] = WebColor.Parse("#ee82ee");
        colors["blanchedalmond"] = WebColor.Parse("#ffebcd");
        colors["lightskyblue"] = WebColor.Parse("#87cefa");
        colors["lawngreen"] = WebColor.Parse("#7cfc00");
        colors["chocolate"] = WebColor.Parse("#d2691e");
        colors["plum"] = WebColor.Parse("#dda0dd");
        colors["bisque"] = WebColor.Parse("#ffe4c4");
        colors["skyblue"] = WebColor.Parse("#87ceeb");
        colors["chartreuse"] = WebColor.Parse("#7fff00");
        colors["sienna"] = WebColor.Parse("#a0522d");
        colors["orchid"] = WebColor.Parse("#da70d6");
        colors["moccasin"] = WebColor.Parse("#ffe4b5");
        colors["lightblue"] = WebColor.Parse("#add8e6");
        colors["greenyellow"] = WebColor.Parse("#adff2f");
        colors["saddlebrown"] = WebColor.Parse("#8b4513");
        colors["mediumorchid"] = WebColor.Parse("#ba55d3");
        colors["navajowhite"] = WebColor.Parse("#ffdead");
        colors["powderblue"] = WebColor.Parse("#b0e0e6");
        colors["lime"] = WebColor.Parse("#00ff00");
        colors["maroon"] = WebColor.Parse("#800000");
        colors["darkorchid"] = WebColor.Parse("#9932cc");
        colors["peachpuff"] = WebColor.Parse("#ffdab9");
        colors["paleturquoise"] = WebColor.Parse("#afeeee");
        colors["limegreen"] = WebColor.Parse("#32cd32");
        colors["darkred"] = WebColor.Parse("#8b0000");
        colors["darkviolet"] = WebColor.Parse("#9400d3");
        colors["mistyrose"] = WebColor.Parse("#ffe4e1");
        colors["lightcyan"] = WebColor.Parse("#e0ffff");
        colors["yellowgreen"] = WebColor.Parse("#9acd32");
        colors["brown"] = WebColor.Parse("#a52a2a");
        colors["darkmagenta"] = WebColor.Parse("#8b008b");
        colors["lavenderblush"] = WebColor.Parse("#fff0f5");
        colors["cyan"] = WebColor.Parse("#00ffff");
        colors["darkolivegreen"] = WebColor.Parse("#556b2f");
        colors["firebrick"] = WebColor.Parse("#b22222");
        colors["purple"] = WebColor.Parse("#800080");
        colors["seashell"] = WebColor.Parse("#fff5ee");
        colors["aqua"] = WebColor.Parse("#00ffff");
        colors["olivedrab"] = WebColor.Parse("#6b8e23");
        colors["indianred"] = WebColor.Parse("#cd5c5c");
        colors["indigo"] = WebColor.Parse("#4b0082");
        colors["oldlace"] = WebColor.Parse("#fdf5e6");
        colors["turquoise"] = WebColor.Parse("#40e0d0");
        colors["olive"] = WebColor.Parse("#808000");
        colors["rosybrown"] = WebColor.Parse("#bc8f8f");
        colors["darkslateblue"] = WebColor.Parse("#483d8b");
        colors["ivory"] = WebColor.Parse("#fffff0");
        colors["mediumturquoise"] = WebColor.Parse("#48d1cc");
        colors["darkkhaki"] = WebColor.Parse("#bdb76b");
        colors["darksalmon"] = WebColor.Parse("#e9967a");
        colors["blueviolet"] = WebColor.Parse("#8a2be2");
        colors["honeydew"] = WebColor.Parse("#f0fff0");
        colors["darkturquoise"] = WebColor.Parse("#00ced1");
        colors["palegoldenrod"] = WebColor.Parse("#eee8aa");
        colors["lightcoral"] = WebColor.Parse("#f08080");
        colors["mediumpurple"] = WebColor.Parse("#9370db");
        colors["mintcream"] = WebColor.Parse("#f5fffa");
        colors["lightseagreen"] = WebColor.Parse("#20b2aa");
        colors["cornsilk"] = WebColor.Parse("#fff8dc");
        colors["salmon"] = WebColor.Parse("#fa8072");
        colors["slateblue"] = WebColor.Parse("#6a5acd");
        colors["azure"] = WebColor.Parse("#f0ffff");
        colors["cadetblue"] = WebColor.Parse("#5f9ea0");
        colors["beige"] = WebColor.Parse("#f5f5dc");
        colors["lightsalmon"] = WebColor.Parse("#ffa07a");
        colors["mediumslateblue"] = WebColor.Parse("#7b68ee");
        // "transparent" is built from Color.clear, so it is the only named entry with alpha 0. It
        // is still a matched color, unlike WebColor.UnMatch.
        colors["transparent"] = new WebColor(Color.clear);
    }
    
    /// <summary>
    /// Matching ignores case ("Coral" finds "coral") but not surrounding whitespace; Parse trims
    /// before calling here. An unknown name returns a fresh unmatched WebColor rather than null.
    /// </summary>
    public static WebColor Get(string color)
    {
        color = color.ToLower();
        if (colors.ContainsKey(color))
        {
            return colors[color];
        }
        return WebColor.UnMatch;
    }
}

/// <summary>
/// A Color32 plus a flag saying whether parsing or lookup succeeded. The implicit bool conversion
/// exposes that flag, so callers can write if (webColor) to test for success.
/// </summary>
public class WebColor
{
    /// <summary>
    /// Groups 1 and 2 capture long and short hex digits. Groups 3, 5, 7 and 9 capture the numbers
    /// of rgb()/rgba(), and groups 4, 6, 8 and 10 capture the optional percent sign after each one.
    /// The fourth component is optional, and either function name accepts three or four values.
    /// </summary>
    public const string COLOR_REG_STR = @"(?:#([0-9a-f]{6,8})|#([0-9a-f]{3,4})|(?:rgb|RGB|rgba|RGBA)\(\s*([\d\.]+)\s*(%){0,1}\s*,\s*([\d\.]+)\s*(%){0,1}\s*,\s*([\d\.]+)\s*(%){0,1}\s*(?:,\s*([\d\.]+)\s*(%){0,1}\s*){0,1}\))";

    /// <summary>
    /// Stored as bytes, so any float channel assigned here is clamped to 0..1 and quantized to
    /// 0..255 by Unity's Color-to-Color32 conversion.
    /// </summary>
    private Color32 color = Color.clear;
    private bool match = true;

    /// <summary>
    /// Used only by UnMatch; the color stays Color.clear, so an unmatched value converts to
    /// transparent black.
    /// </summary>
    private WebColor()
    {
        match = false;
    }

    public WebColor(Color32 lcolor)
    {
        color = lcolor;
        match = true;
    }
    
    public WebColor(Color lcolor)
    {
        color = lcolor;
        match = true;
    }

    /// <summary>
    /// Returns a new instance on each access. Because == is not overloaded, compare with Equals or
    /// test the bool conversion instead.
    /// </summary>
    public static WebColor UnMatch
    {
        get
        {
            return new WebColor();
        }
    }

    /// <summary>
    /// The pattern is not anchored, so the first color notation found anywhere in the text is used,
    /// and any text around it is ignored.
    /// </summary>
    public static WebColor Parse(string val)
    {
        // IgnoreCase lets uppercase hex digits such as "#FF7F50" match the lower-case character
        // classes.
        var regex = new Regex(COLOR_REG_STR, RegexOptions.IgnoreCase);
        var match = regex.Match(val);
        if (match.Success)
        {
            var wcolor = new Color();
            // Opaque by default; alpha changes only when the input supplies a fourth component.
            wcolor.a = 1;
            // The six-to-eight-digit alternative is tried before the short one, so "#ffffff" lands
            // here and "#fff" falls through to group 2.
            if (match.Groups[1].Success)
            {
                var v = match.Groups[1].Value;
                // Each pair of hex digits is a byte scaled to 0..1. For "#ff7f50": r = 255/255 =
                // 1, g = 127/255 ≈ 0.498, b = 80/255 ≈ 0.314.
                wcolor.r = Convert.ToInt32(v.Substring(0, 2), 16) / 255f;
                wcolor.g = Convert.ToInt32(v.Substring(2, 2), 16) / 255f;
                wcolor.b = Convert.ToInt32(v.Substring(4, 2), 16) / 255f;
                if (v.Length == 8)
                {
                    wcolor.a = Convert.ToInt32(v.Substring(6, 2), 16) / 255f;
                }
            }
            else if (match.Groups[2].Success)
            {
                var v = match.Groups[2].Value;
                // A single hex digit divided by 15 gives the same value as the doubled digit
                // divided by 255. For "#f80": r = 15/15 = 1, g = 8/15 ≈ 0.533 (the same as
                // 0x88/255), b = 0.
                wcolor.r = Convert.ToInt32(v.Substring(0, 1), 16) / 15f;
                wcolor.g = Convert.ToInt32(v.Substring(1, 1), 16) / 15f;
                wcolor.b = Convert.ToInt32(v.Substring(2, 1), 16) / 15f;
                if (v.Length == 4)
                {
                    wcolor.a = Convert.ToInt32(v.Substring(3, 1), 16) / 15f;
                }
            }

            // The hex and rgb alternatives are exclusive, so this block runs only when neither hex
            // group matched.
            if (match.Groups[3].Success)
            {
                if (match.Groups[4].Success)
                {
                    // A percent sign means 0..100, otherwise 0..255. InvariantCulture keeps '.' as
                    // the decimal separator whatever the system locale is.
                    wcolor.r = float.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) / 100f;
                } 
                else
                {
                    wcolor.r = float.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) / 255f;
                }

                if (match.Groups[6].Success)
                {
                    wcolor.g = float.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture) / 100f;
                }
                else
                {
                    wcolor.g = float.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture) / 255f;
                }

                if (match.Groups[8].Success)
                {
                    wcolor.b = float.Parse(match.Groups[7].Value, CultureInfo.InvariantCulture) / 100f;
                }
                else
                {
                    wcolor.b = float.Parse(match.Groups[7].Value, CultureInfo.InvariantCulture) / 255f;
                }

                // Alpha follows the CSS convention: a bare number is already 0..1, and a
                // percentage is divided by 100. So "rgba(255, 50%, 0, 0.5)" gives r = 1, g = 0.5,
                // b = 0, a = 0.5.
                if (match.Groups[9].Success)
                {
                    if (match.Groups[10].Success)
                    {
                        wcolor.a = float.Parse(match.Groups[9].Value, CultureInfo.InvariantCulture) / 100f;
                    }
                    else
                    {
                        wcolor.a = float.Parse(match.Groups[9].Value, CultureInfo.InvariantCulture);
                    }
                }
            }
            return new WebColor(wcolor);
        }
        else
        {
            // Names such as " Red " are trimmed and lower-cased here, so they still find "red" in
            // the table.
            val = val.ToLower().Trim();
            return WebColors.Get(val);
        }
    }

    public override string ToString()
    {
        // Uses the implicit bool conversion; an unmatched color returns null instead of text.
        if (this)
        {
            return ((Color)this).ToString();
        }
        return null;
    }

    /// <summary>
    /// Always writes four uppercase hex bytes including alpha: "coral" gives "#FF7F50FF" and "#f80"
    /// gives "#FF8800FF".
    /// </summary>
    public string ToStringX()
    {
        if (this)
        {
            var col = (Color32)this;
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", col.r, col.g, col.b, col.a);
        }
        return null;
    }

    // Override the Object.Equals(object o) method:
    public override bool Equals(object obj)
    {
        // Two values are equal only when both the match flag and the stored bytes agree. So any
        // two unmatched values are equal, but an unmatched value never equals a matched
        // "transparent", even though both hold Color.clear.
        if (obj == null)
        {
            return false;
        }
        if (obj is WebColor)
        {
            return this.match == ((WebColor)obj).match && this.color.Equals(((WebColor)obj).color);
        }
        return false;
    }

    public override int GetHashCode()
    {
        // Every unmatched value hashes to 0, and every unmatched value is also equal to every
        // other, so the hash stays consistent with Equals.
        if (!this)
        {
            return 0;
        }
        return this.color.GetHashCode();
    }

    public static implicit operator Color(WebColor wc)
    {
        return wc.color;
    }

    public static implicit operator Color32(WebColor wc)
    {
        return wc.color;
    }

    public static implicit operator WebColor(Color c)
    {
        return new WebColor(c);
    }

    public static implicit operator WebColor(Color32 c)
    {
        return new WebColor(c);
    }

    /// <summary>
    /// Enables if (wc) and if (!wc) tests on the parse result; the value read is the match flag,
    /// not the color.
    /// </summary>
    public static implicit operator bool(WebColor wc)
    {
        return wc.match;
    }

    /// <summary>
    /// Scales only r, g and b; alpha is kept. Converting back to Color32 rounds and clamps, so
    /// (200, 100, 50) * 0.5 gives (100, 50, 25). The result is always a matched color.
    /// </summary>
    public static WebColor operator *(WebColor wc, float bias)
    {
        var color = (Color)wc.color;
        color.r *= bias;
        color.g *= bias;
        color.b *= bias;
        return new WebColor(color);
    }

    /// <summary>
    /// Adds the same offset to r, g and b on the 0..1 scale, then clamps on storage. Gray (128) +
    /// 0.2 gives 0.502 + 0.2 ≈ 0.702, about 179; white + 0.1 stays 255.
    /// </summary>
    public static WebColor operator +(WebColor wc, float bias)
    {
        var color = (Color)wc.color;
        color.r += bias;
        color.g += bias;
        color.b += bias;
        return new WebColor(color);
    }
}
