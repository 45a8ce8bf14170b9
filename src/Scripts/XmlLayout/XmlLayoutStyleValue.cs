/*
 * Holds parsed values of layout style properties. StyleValue is a number with a unit (none, px, m
 * or percent) that resolves against an ancestor size and a zoom. Each subclass wraps one keyword
 * set, with a Parse that returns null for unknown words, a ToString that writes the keyword back,
 * and implicit conversions to and from string and to its enum. These conversions rely on
 * StyleValue's implicit bool, which is a null test, so a missing or unparsable value passes
 * through as null and becomes the enum's None. Two values are equal under == when they share a
 * runtime type and print the same text.
 */
namespace XmlLayout
{
    public class StyleValueExistence : StyleValue
    {
        public enum Existence { None, Exist, Nil }
        /// <summary>
        /// Defaults to Exist, so an instance made without Parse means the property is present.
        /// </summary>
        public Existence existance = Existence.Exist;

        /// <summary>
        /// Only the exact lowercase words exist and nil are accepted. Anything else, including
        /// other letter case, yields null.
        /// </summary>
        public static StyleValueExistence Parse(string val)
        {
            Existence exist = Existence.None;
            switch (val)
            {
                case "exist": exist = Existence.Exist; break;
                case "nil": exist = Existence.Nil; break;
            }
            if (exist != Existence.None)
            {
                return new StyleValueExistence() { existance = exist };
            }
            return null;
        }

        public override string ToString()
        {
            // None and Exist both print exist.
            switch (existance)
            {
                case Existence.Nil: return "nil";
            }
            return "exist";
        }
        /// <summary>
        /// A null instance converts to a null string rather than throwing.
        /// </summary>
        public static implicit operator string(StyleValueExistence sval)
        {
            return sval ? sval.ToString() : null;
        }
        public static implicit operator StyleValueExistence(string val)
        {
            return Parse(val);
        }

        public static implicit operator Existence(StyleValueExistence sval)
        {
            return sval ? sval.existance : Existence.None;
        }
    }
    public class StyleValuePosition : StyleValue
    {
        public enum Position { None, Relative, Absolute }
        public Position position = Position.Relative;

        /// <summary>
        /// Accepts only relative and absolute. ToString prints relative for anything but Absolute.
        /// </summary>
        public static StyleValuePosition Parse(string val)
        {
            Position pos = Position.None;
            switch (val)
            {
                case "relative": pos = Position.Relative; break;
                case "absolute": pos = Position.Absolute; break;
            }
            if (pos != Position.None)
            {
                return new StyleValuePosition() { position = pos };
            }
            return null;
        }

        public override string ToString()
        {
            switch (position)
            {
                case Position.Absolute: return "absolute";
            }
            return "relative";
        }
        public static implicit operator string(StyleValuePosition sval)
        {
            return sval ? sval.ToString() : null;
        }
        public static implicit operator StyleValuePosition(string val)
        {
            return Parse(val);
        }

        public static implicit operator Position(StyleValuePosition sval)
        {
            return sval ? sval.position : Position.None;
        }
    }

    public class StyleValueScroll : StyleValue
    {
        public enum Scroll { None, Fix, Reverse }
        /// <summary>
        /// Unlike the other keyword values, this field has no initialiser and starts at None.
        /// </summary>
        public Scroll scroll;

        public static StyleValueScroll Parse(string val)
        {
            Scroll scr = Scroll.None;
            switch (val)
            {
                case "fix": scr = Scroll.Fix; break;
                case "reverse": scr = Scroll.Reverse; break;
            }
            if (scr != Scroll.None)
            {
                return new StyleValueScroll() { scroll = scr };
            }
            return null;
        }

        /// <summary>
        /// None prints none, but Parse has no case for that word, so the text converts back into
        /// null rather than a None value.
        /// </summary>
        public override string ToString()
        {
            if (scroll == Scroll.Fix) return "fix";
            if (scroll == Scroll.Reverse) return "reverse";
            return "none";
        }
        public static implicit operator string(StyleValueScroll sval)
        {
            return sval ? sval.ToString() : null;
        }
        public static implicit operator StyleValueScroll(string val)
        {
            return Parse(val);
        }

        public static implicit operator Scroll(StyleValueScroll sval)
        {
            return sval ? sval.scroll : Scroll.None;
        }
    }

    public class StyleValueFontFamily : StyleValue
    {
        string font_name;

        /// <summary>
        /// Never returns null itself: any text is kept as the font name after passing through
        /// Styles.ToLowerValue.
        /// </summary>
        public static StyleValueFontFamily Parse(string val)
        {
            val = Styles.ToLowerValue(val);
            return new StyleValueFontFamily() { font_name = val };
        }

        public override string ToString()
        {
            return font_name;
        }
        public static implicit operator string(StyleValueFontFamily sval)
        {
            return sval ? sval.ToString() : null;
        }
        public static implicit operator StyleValueFontFamily(string val)
        {
            return Parse(val);
        }
    }

    public class StyleValueOutlineVector : StyleValue
    {
        public XmlLayout.Word.OutlinePosition position;

        public static StyleValueOutlineVector Parse(string val)
        {
            var pos = XmlLayout.Word.OutlinePosition.None;
            // ToLower makes matching ignore case, so Right-Top is accepted. val must not be null,
            // because ToLower on null throws.
            switch (val.ToLower())
            {
                case "right": pos = XmlLayout.Word.OutlinePosition.Right; break;
                case "right-bottom": pos = XmlLayout.Word.OutlinePosition.RightBottom; break;
                case "bottom": pos = XmlLayout.Word.OutlinePosition.Bottom; break;
                case "left-bottom": pos = XmlLayout.Word.OutlinePosition.LeftBottom; break;
                case "left": pos = XmlLayout.Word.OutlinePosition.Left; break;
                case "left-top": pos = XmlLayout.Word.OutlinePosition.LeftTop; break;
                case "top": pos = XmlLayout.Word.OutlinePosition.Top; break;
                case "right-top": pos = XmlLayout.Word.OutlinePosition.RightTop; break;
                case "all4": pos = XmlLayout.Word.OutlinePosition.All4; break;
                case "all8": pos = XmlLayout.Word.OutlinePosition.All8; break;
            }
            if (pos != XmlLayout.Word.OutlinePosition.None)
            {
                return new StyleValueOutlineVector() { position = pos };
            }
            return null;
        }

        public override string ToString()
        {
            switch (position)
            {
                case XmlLayout.Word.OutlinePosition.Right: return "right";
                case XmlLayout.Word.OutlinePosition.RightBottom: return "right-bottom";
                case XmlLayout.Word.OutlinePosition.Bottom: return "bottom";
                case XmlLayout.Word.OutlinePosition.LeftBottom: return "left-bottom";
                case XmlLayout.Word.OutlinePosition.Left: return "left";
                case XmlLayout.Word.OutlinePosition.LeftTop: return "left-top";
                case XmlLayout.Word.OutlinePosition.Top: return "top";
                case XmlLayout.Word.OutlinePosition.RightTop: return "right-top";
                case XmlLayout.Word.OutlinePosition.All4: return "all4";
                case XmlLayout.Word.OutlinePosition.All8: return "all8";
            }
            // None prints none, which Parse turns back into null.
            return "none";
        }
        public static implicit operator string(StyleValueOutlineVector sval)
        {
            return sval ? sval.ToString() : null;
        }
        public static implicit operator StyleValueOutlineVector(string val)
        {
            return Parse(val);
        }

        public static implicit operator XmlLayout.Word.OutlinePosition(StyleValueOutlineVector sval)
        {
            return sval ? sval.position : XmlLayout.Word.OutlinePosition.None;
        }
    }

    public class StyleValueCollider : StyleValue
    {
        public enum Collider { None, Mesh, Box }
        public Collider collider;

        public static StyleValueCollider Parse(string val)
        {
            Collider col = Collider.None;
            switch (val)
            {
                case "mesh": col = Collider.Mesh; break;
                case "box": col = Collider.Box; break;
            }
            if (col != Collider.None)
            {
                return new StyleValueCollider() { collider = col };
            }
            return null;
        }

        /// <summary>
        /// Wraps any enum value, None included, whereas the string Parse never makes a None
        /// instance.
        /// </summary>
        public static StyleValueCollider Parse(Collider val)
        {
            return new StyleValueCollider() { collider = val };
        }

        public override string ToString()
        {
            switch (collider)
            {
                case Collider.Mesh: return "mesh";
                case Collider.Box: return "box";
            }
            // None prints an empty string.
            return string.Empty;
        }
        public static implicit operator string(StyleValueCollider sval)
        {
            return sval ? sval.ToString() : null;
        }
        public static implicit operator StyleValueCollider(string val)
        {
            return Parse(val);
        }
        public static implicit operator StyleValueCollider(Collider val)
        {
            return Parse(val);
        }

        public static implicit operator Collider(StyleValueCollider sval)
        {
            return sval ? sval.collider : Collider.None;
        }
    }

    public class StyleValue
    {
        /// <summary>
        /// Unit None means a bare number, which Get treats the same as px.
        /// </summary>
        public enum Unit { None, Px, M, Per }
        public Unit unit;
        public float fval;

        /// <summary>
        /// Every unit that ParseUnit reports gives a StyleValuePer; for example, 50% gives fval 0.5
        /// with unit Per. Null comes back only when ParseUnit fails. Each subclass declares its own
        /// Parse, which hides this one.
        /// </summary>
        public static StyleValuePer Parse(string val)
        {
            float fv;
            StyleValue.Unit un;
            if (StyleValue.ParseUnit(val, out fv, out un))
            {
                switch (un)
                {
                    case StyleValue.Unit.None:
                    case StyleValue.Unit.Px:
                    case StyleValue.Unit.M:
                    case StyleValue.Unit.Per:
                        return new XmlLayout.StyleValuePer() { fval = fv, unit = un };
                }
            }
            return null;
        }

        /// <summary>
        /// Per scales the ancestor value, so fval 0.5 with ancestor 200 gives 100. Every other
        /// unit, px included, returns fval unchanged.
        /// </summary>
        public virtual float Get(float ancestor_val)
        {
            switch (unit)
            {
                case Unit.M: return fval;
                case Unit.Per: return fval * ancestor_val;
            }
            return fval;
        }
        /// <summary>
        /// Same as above, except that non-percent values are multiplied by zoom: 2m at zoom 1.5
        /// gives 3, while a percentage ignores zoom.
        /// </summary>
        public virtual float Get(float ancestor_val, float zoom)
        {
            switch (unit)
            {
                case Unit.M: return fval * zoom;
                case Unit.Per: return fval * ancestor_val;
            }
            return fval * zoom;
        }

        public static bool ParseUnit(string val, out float fval, out Unit unit)
        {
            fval = 0;
            unit = Unit.None;
            if (val == null) return false;

            bool fval_flag = false;
            bool unit_flag = false;
            var sb_fval = new System.Text.StringBuilder();
            var sb_unit = new System.Text.StringBuilder();
            // Single pass. Before a unit starts, digits, minus, dot and E go to the number and
            // other characters are skipped. The first m, p, x or % starts the unit; after that
            // only letters are kept and any later digits are dropped. 12px gives number 12 and
            // unit px.
            for (int i = 0; i < val.Length; i++)
            {
                char ch = val[i];
                if (unit_flag == false)
                {
                    switch (ch)
                    {
                        case '0': case '1': case '2': case '3': case '4':
                        case '5': case '6': case '7': case '8': case '9':
                        case '-': case '.':
                        case 'E':
                            sb_fval.Append(ch);
                            fval_flag = true;
                            break;
                        case 'm': case 'p': case 'x': case '%':
                            sb_unit.Append(ch);
                            unit_flag = true;
                            break;
                    }
                }
                else if (char.IsLetter(ch))
                {
                    sb_unit.Append(ch);
                }
            }
            // Returns false for null text, for text with no numeric character, or for numeric text
            // that starts with E.
            if (fval_flag && sb_fval[0] != 'E')
            {
                try
                {
                    // Numeric text that float.Parse rejects, such as 1-2, is logged and leaves
                    // fval at 0, yet the method still returns true.
                    fval = float.Parse(sb_fval.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    UnityEngine.Debug.Log(val + ", " + sb_fval);
                }
                if (unit_flag)
                {
                    // Unit text other than m, % or px, for example mm, leaves unit None but keeps
                    // the number. % also rescales 50 to 0.5.
                    switch (sb_unit.ToString())
                    {
                        case "m": unit = Unit.M; break;
                        case "%": unit = Unit.Per; fval *= 0.01f; break;
                        case "px": unit = Unit.Px; break;
                    }
                }
                return true;
            }
            return false;
        }

        public static string UnitString(Unit unit)
        {
            switch (unit)
            {
                case StyleValue.Unit.M: return "m";
                case StyleValue.Unit.Px: return "px";
                case StyleValue.Unit.Per: return "%";
            }
            return string.Empty;
        }

        public override string ToString()
        {
            // Percentages are stored as fractions, so 0.5 prints back as 50%.
            float val = fval;
            switch (unit)
            {
                case Unit.Per: val *= 100; break;
            }
            return val.ToString() + UnitString(unit);
        }

        /// <summary>
        /// Equals and GetHashCode keep reference identity. Two values that == calls equal are still
        /// different keys in hash collections.
        /// </summary>
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static implicit operator bool(StyleValue sval)
        {
            // The != here runs the overloaded operator, which reaches the object null checks in
            // ==.
            return sval != null;
        }
        public static implicit operator string(StyleValue sval)
        {
            return sval ? sval.ToString() : null;
        }
        /// <summary>
        /// Any string becomes a StyleValuePer or null through Parse.
        /// </summary>
        public static implicit operator StyleValue(string val)
        {
            return Parse(val);
        }

        /// <summary>
        /// The checks run in order, and the object casts keep this operator from calling itself.
        /// Only after them are runtime types and printed text compared. So 50% and 50.0% are equal,
        /// while a StyleValuePer and another subclass that print the same text are not.
        /// </summary>
        public static bool operator ==(StyleValue sval1, StyleValue sval2)
        {
            if (System.Object.ReferenceEquals(sval1, sval2))
                return true;

            if ((object)sval1 == null && (object)sval2 == null)
                return true;

            if ((object)sval1 == null || (object)sval2 == null)
                return false;

            if (sval1.GetType() != sval2.GetType()) return false;
            return sval1.ToString() == sval2.ToString();
        }
        public static bool operator !=(StyleValue sval1, StyleValue sval2)
        {
            return !(sval1 == sval2);
        }
    }
}
