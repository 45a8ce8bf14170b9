/*
 * Renders an XmlLayout gauge. Every frame, Update calls ReDraw, which first copies now and max
 * from an object bound with SetStatus through reflection. Then, only while redraw_flag is set,
 * ReDraw writes percentage left and width styles to the "bar-color" nodes and refreshes the
 * "bar-text" label. Any change through the setters or hook setters raises redraw_flag. An eased
 * value trails now, so after a drop an optional second bar shows the lost part shrinking, and
 * redrawing continues until it catches up.
 */
using UnityEngine;
using System.Reflection;

public class LayoutBar : MonoBehaviour
{
    private XmlLayout.DomText text;
    private XmlLayout.DomNode box;
    private XmlLayout.DomNode bar;
    private XmlLayout.DomNode bar2;

    private WebColor color = WebColor.UnMatch;
    public bool anime_flag = true;
    /// <summary>
    /// Arguments are {0} now, {1} max and {2} max minus now; e.g. now 1500, max 2000 gives
    /// "1,500/2,000". ReDraw replaces this with the label's own text on its first pass.
    /// </summary>
    public string text_format = "{0:#,0}/{1:#,0}";
    public float lerp_bias = 2.0f;

    private float _min;
    private float _max;
    private float _now;
    protected bool redraw_flag = true;

    public float max
    {
        get { return _max; }
        // Lowering max below now pulls now down through its setter; e.g. now 80 with max set to 50
        // leaves now at 50.
        set
        {
            if (_max != value)
                redraw_flag = true;
            _max = value;
            if (_max < _now)
                now = _max;
        }
    }
    public float now
    {
        get { return _now; }
        set
        {
            if (_max < value)
                value = _max;
            if (_now != value)
                redraw_flag = true;
            _now = value;
        }
    }
    public float min
    {
        get { return _min; }
        set
        {
            if (_min != value)
                redraw_flag = true;
            _min = value;
        }
    }

    public delegate string TextHook(float now, float max);
    TextHook texthook;

    /// <summary>
    /// Receives the fraction (now - min) / max and returns the fraction to draw; left and the
    /// trailing bar are unaffected.
    /// </summary>
    public delegate float PerHook(float per);
    PerHook perhook;

    public void SetTextHook(TextHook texthook_func)
    {
        texthook = texthook_func;
        redraw_flag = true;
    }

    public void SetPerHook(PerHook perhook_func)
    {
        perhook = perhook_func;
        redraw_flag = true;
    }

    void Start()
    {
    }

    private float anim_now;
    private float old_now;

    public void ReDraw()
    {
        SetFromStatus();
        if (redraw_flag)
        {
            // Nodes are looked up once, on the first redraw; at least one "bar-color" descendant
            // must exist or bars[0] throws.
            if (!box)
            {
                box = GetComponent<XmlLayout.DomNode>();
                text = (XmlLayout.DomText)box.GetElementByClassName("bar-text");
                if (text)
                {
                    text_format = text.text;
                }
                var bars = box.GetElementsByClassName("bar-color");
                bar = bars[0];
                if (1 < bars.Count)
                    bar2 = bars[1];
                bar.innerStyles.Add("width", "0%");
                if (bar2)
                    bar2.innerStyles.Add("width", "0%");
            }
            float left = .0f;
            float width = .0f;
            float width2 = .0f;
            // With animation off the eased value jumps to now, so the trailing width is 0 and this
            // pass clears redraw_flag.
            if (!anime_flag)
            {
                anim_now = now;
                old_now = now;
            }
            // With max 0 all fractions stay 0, avoiding division by zero. Example: min 0, max 200,
            // now 50, anim_now 120 gives left 0%, width 25%, trailing 35%.
            if (max != 0)
            {
                left = min / max;
                width = (now - min) / max;
                if (perhook != null)
                    width = perhook(width);
                // Positive only while anim_now is above now, i.e. after a decrease; a rise is
                // drawn as 0% below.
                width2 = (anim_now - now) / max;
            }
            if (text)
            {
                string txtstr = null;
                if (texthook != null)
                {
                    txtstr = texthook(now, max);
                }
                if (txtstr != null)
                {
                    text.text = txtstr;
                }
                else
                {
                    text.text = string.Format(text_format, now, max, (max - now));
                }
            }
            
            bar.innerStyles.Add("left", left * 100 + "%");
            bar.innerStyles.Add("width", width * 100 + "%");

            if (color)
            {
                bar.innerStyles.Add("texture-color", (XmlLayout.StyleValue)XmlLayout.StyleValueColor.Parse(color));
            }

            if (bar2)
            {
                if (width2 <= 0)
                    bar2.innerStyles.Add("width", "0%");
                else
                    bar2.innerStyles.Add("width", width2 * 100 + "%");
            }

            if (anim_now == now)
            {
                redraw_flag = false;
            }
            else
            {
                // Covers deltaTime * lerp_bias of the remaining gap per frame, e.g. 3.2% at 0.016
                // s and bias 2; within 0.5 it snaps to now so redrawing stops.
                anim_now = Mathf.Lerp(anim_now, now, VTime.deltaTime * lerp_bias);
                if (Mathf.Abs(anim_now - now) < 0.5f)
                {
                    anim_now = now;
                    old_now = now;
                }
            }
        }
    }

    // Update is called once per frame
    void Update()
    {
        ReDraw();
    }

    object status;
    string now_prop, max_prop;
    PropertyInfo now_ninfo = null, max_ninfo = null;
    /// <summary>
    /// Clearing the cached PropertyInfo forces a fresh lookup on the new object's type.
    /// </summary>
    public void SetStatus(object status, string now_prop, string max_prop)
    {
        this.status = status;
        this.now_prop = now_prop;
        this.max_prop = max_prop;
        this.now_ninfo = null;
        this.max_ninfo = null;
        ReDraw();
    }
    void SetFromStatus()
    {
        if (status != null)
        {
            if (max_prop != null)
            {
                if (max_ninfo == null)
                {
                    max_ninfo = status.GetType().GetProperty(max_prop);
                }
                if (max_ninfo != null)
                {
                    float newmax = _max;
                    try
                    {
                        // GetValue returns a boxed value; unboxing a boxed int as float throws
                        // InvalidCastException, so int properties are read by the second cast.
                        newmax = (float)max_ninfo.GetValue(status, null);
                    }
                    catch (System.InvalidCastException)
                    {
                        newmax = (int)max_ninfo.GetValue(status, null);
                    }
                    // Max is assigned before now so the new now is clamped against the updated
                    // max.
                    max = newmax;
                }
            }
            if (now_prop != null)
            {
                if (now_ninfo == null)
                {
                    now_ninfo = status.GetType().GetProperty(now_prop);
                }
                if (now_ninfo != null)
                {
                    float newnow = _now;
                    try
                    {
                        newnow = (float)now_ninfo.GetValue(status, null);
                    }
                    catch (System.InvalidCastException)
                    {
                        newnow = (int)now_ninfo.GetValue(status, null);
                    }
                    now = newnow;
                }
            }
        }
    }
}
