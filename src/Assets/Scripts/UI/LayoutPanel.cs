/*
 * Base behaviour for XmlLayout panels. It registers URI schemes that turn numeric paths into
 * texture atlas rectangles. Each loaded document is prepared with scene-specific anchoring, a
 * sliding title, a loading indicator and the footer note; once ready, the indicator is removed and
 * the screen is logged to Google Analytics. Update steps animations on real time, then UpdateLiner
 * virtualizes each list registered through Liner: only rows near the window are cloned from a
 * template, and drags routed through OnMove to ScrollLine change an offset that the next Update
 * clamps. Touch handlers light pressed buttons and navigate through PanelChoice.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

public class LayoutPanel : LayoutDrawer
{
    public XmlLayout.DomNode before_node;
    public delegate void AppendLineCallback(XmlLayout.DomNode node, int idx);
    protected XmlLayout.AnimDelegates anims = new XmlLayout.AnimDelegates();

    private List<ScrollList> scroll_lists = new List<ScrollList>();
    /// <summary>
    /// State of one virtualized list. scroll is the offset along the list axis in layout units and
    /// show_margin the extra rows kept on each side of the window. makeds holds every clone made so
    /// far by item index, and shows the subset currently displayed.
    /// </summary>
    public class ScrollList
    {
        public XmlLayout.DomNode box ;
        public XmlLayout.DomNode line;
        public XmlLayout.DomNode scrollbar;
        public IList list;
        public float scroll;
        public bool scroll_edge;
        public XmlLayout.StyleValueLayout.Layout layout;
        public float show_margin;

        public Vector3 box_size = Vector3.zero;
        public Vector3 line_size = Vector3.zero;
        public bool inited;
        public Dictionary<int, XmlLayout.DomNode> makeds = new Dictionary<int, XmlLayout.DomNode>();
        public Dictionary<int, XmlLayout.DomNode> shows = new Dictionary<int, XmlLayout.DomNode>();
    }

    Transform tload;
    protected bool anim_realtime = true;
    float old_anim_time;
    public virtual int animate_type { get { return 1; } }
    public static class AnimateType { public const int None = 0; }

    /// <summary>
    /// The handlers defined below parse the URI path as a number, return a texture and write the
    /// rectangle to sample into fragment.
    /// </summary>
    static LayoutPanel()
    {
        XmlLayout.File.AddScheme("charactericon", Character.Icon);
        XmlLayout.File.AddScheme("character", MonsterCharacter.Texture);
        XmlLayout.File.AddScheme("propicon", PropIcon);
        XmlLayout.File.AddScheme("propbigicon", PropBigIcon);
        XmlLayout.File.AddScheme("propfront", PropFront);
        XmlLayout.File.AddScheme("propback", PropBack);
        XmlLayout.File.AddScheme("serverdata", ServerData.TermFile);
        XmlLayout.File.AddScheme("statusease", StatusEase);
        XmlLayout.File.AddScheme("rareicon", RareIcon);
    }

    public virtual bool back_reload { get { return true; } }

    public static Texture2D PropTexture { get { return ResourceTexture.Load("UIs/imgs", "Props"); } }
    public static Texture2D uiTexture { get { return ResourceTexture.Load("UIs/imgs", "parts"); } }
    public bool can_back
    {
        get
        {
            var back = doc.GetElementById("back-button");
            // Appending an empty string turns a null style string into "" before comparing, so a
            // back button without an existence style counts as present.
            if (back && (string)back.GetStyle("existence") + "" != "nil")
            {
                return true;
            }
            return false;
        }
    }

    protected override void Start()
    {
        base.Start();
    }

    protected override void OnLoad()
    {
        base.OnLoad();

        // Outside the "periphery" scene the center node is anchored to the bottom; in "title" it
        // is also anchored to the top.
        if (Application.loadedLevelName != "periphery")
        {
            var center = doc.GetElementById("center");
            if (center)
            {
                center.innerStyles.Add("bottom", "0");
            }
        }

        if (Application.loadedLevelName == "title")
        {
            var center = doc.GetElementById("center");
            if (center)
            {
                center.innerStyles.Add("top", "0");
            }
        }

        var title = doc.GetElementById("title-box");
        if (title)
        {
            var left = title.GetStyle("left");

            // The title box is animated from 450 units left of its styled position back to it,
            // easing out.
            anims.Add(new XmlLayout.AnimDelegate(left.fval - 450, left.fval, 0.0f, 0.5f, iTween.EaseType.easeOutCirc))
                .SetFunc((fval) =>
                {
                    title.innerStyles.Add("left", fval + "");
                    return true;
                });
        }
        if (collider)
        {
            ShowLoading();
        }
        // A footer note node with text replaces the footer's note, a missing node clears it, and a
        // node without text leaves it unchanged.
        if (LayoutFooter.Instance)
        {
            var note = doc.GetElementByClassName("footer-note");
            if (note)
            {
                if (note.domText)
                {
                    LayoutFooter.Instance.NoteText(note.domText.text);
                }
            }
            else
            {
                LayoutFooter.Instance.NoteText(string.Empty);
            }
        }
    }
    protected void ShowLoading()
    {
        if (!tload)
        {
            var obj = (GameObject)Resources.Load("PanelEffects/LoadingCircle");
            tload = ((GameObject)Instantiate(obj)).transform;
            tload.parent = transform;
        }
    }
    protected void DestroyLoading()
    {
        if (tload)
        {
            StartCoroutine("destroy_loading");
        }
    }

    protected override void OnReady()
    {
        base.OnReady();
        foreach (var node in doc.GetElementsByClassName("list-over"))
        {
            var ts = node.GetComponent<XmlLayout.DomTouchSide>();
            if (ts)
            {
                ts.wall = true;
            }
        }

        DestroyLoading();
        var pa = GetComponent<PanelAssistant>();
        if (pa)
        {
            pa.once = true;
        }
        StartCoroutine("ga_log");
    }
    /// <summary>
    /// Waiting two frames lets subclasses that fill the title after base.OnReady, as LayoutMessage
    /// does, finish first.
    /// </summary>
    IEnumerator ga_log()
    {
        yield return 0;
        yield return 0;
        var title = doc.GetElementById("title-text");
        if (title)
        {
            string sub_title_str = string.Empty;
            var sub_title = doc.GetElementById("title-sub");
            if (sub_title && sub_title.domText)
            {
                sub_title_str = sub_title.domText.text + " ";
            }
            var ga_log = new GoogleAnalytics.GAScreen();
            // The logged title is the optional sub-title plus the title; the path is the scene
            // name plus the panel URI's path part, skipped silently if the URI cannot be parsed.
            ga_log.title = sub_title_str + title.domText.text;
            if (!String.IsNullOrEmpty(path))
            {
                try
                {
                    var uri = new Uri(path);
                    ga_log.path = Application.loadedLevelName + uri.AbsolutePath;
                }
                catch
                {
                }
            }
            GoogleAnalytics.Instance.Add(ga_log);
        }
    }

    /// <summary>
    /// Destroy takes effect after the frame, so the loop yields and repeats until a pass finds no
    /// LoadingAnim children.
    /// </summary>
    IEnumerator destroy_loading()
    {
        while (true)
        {
            var loadings = GetComponentsInChildren<LoadingAnim>();
            foreach (var loading in loadings)
            {
                Destroy(loading.gameObject);
            }
            yield return 0;
            if (loadings.Length == 0)
                break;
        }
    }

    /// <summary>
    /// Slides the PanelAssistant collider center from 6 units right of the panel center back to it
    /// with easeOutCubic. timer grows 3 per second, so this takes about a third of a second, and a
    /// PanelAssistant must be present.
    /// </summary>
    protected IEnumerator start_slide()
    {
        var pa = GetComponent<PanelAssistant>();
        Vector3 last_col_center = new Vector3(size.x, -size.y, size.z) / 2.0f;
        Vector3 first_col_center = last_col_center + Vector3.right * 6.0f;
        pa.colliderCenter = first_col_center;

        float timer = 0;
        for (timer = 0; timer <= 1.0f; )
        {
            yield return 0;
            float x = iTween.GetEasingFunction(iTween.EaseType.easeOutCubic)
                .Invoke(first_col_center.x, last_col_center.x, timer);
            var pos = new Vector3(x, last_col_center.y, last_col_center.z);
            pa.colliderCenter = pos;
            timer += VTime.deltaTime * 3;
        }
    }

    public void Reload()
    {
        if (path != null)
            Load(new XmlLayout.File(path));
    }

    /// <summary>
    /// Icons sit in one row of 43-pixel cells at y 1552, e.g. path "2" gives left 86. A non-numeric
    /// path makes Int32.Parse throw.
    /// </summary>
    public static object PropIcon(Uri uri, ref string fragment)
    {
        var prop = Int32.Parse(uri.AbsolutePath);
        var texture = uiTexture;
        fragment = "left:" + 43 * prop + ";top:1552px;width:43px;height:43px";
        return texture;
    }
    public static object PropBigIcon(Uri uri, ref string fragment)
    {
        var prop = Int32.Parse(uri.AbsolutePath);
        Texture2D texture = PropTexture;
        // Indices below the table length are remapped and larger ones used as-is. Cells are 128
        // wide, 8 per row, with a 512 row stride, e.g. 5 maps to 10, giving left 256, top 512.
        var map = new[] { 1, 3, 2, 4, 0, 10, 9, 8, 11, 12 };
        if (prop < map.Length)
            prop = map[prop];

        fragment =
          "left:" + 128 * (prop % 8) + ";" + "top:" + 512 * (prop / 8) + "px;" +
          "width:128px;height:128px";
        return texture;
    }
    public static object RareIcon(Uri uri, ref string fragment)
    {
        var rare = Int32.Parse(uri.AbsolutePath);
        var texture = uiTexture;
        // Rows are 42 pixels high from y 912, highest rarity first: Status.RARE_NUM gives top 912,
        // one less gives 954.
        fragment = "left:1384;" + "top:" + (912 + (Status.RARE_NUM - rare) * 42) + "px;" +
                   "width:96px;height:42px";
        return texture;
    }
    public static object PropFront(Uri uri, ref string fragment)
    {
        var prop = Int32.Parse(uri.AbsolutePath);
        var texture = uiTexture;
        // The constants pin the row, so only prop moves the cell along a 148-pixel stride, e.g.
        // prop 1 gives left 151, top 1622.
        const bool is_accepted = false;
        const int grow_stair = 0;
        fragment =
            "left:" + (prop * 148 + 3) + ";" +
            "top:" + (1614 + grow_stair * 154 + (is_accepted ? 4 : 8)) + ";" +
            "width:145px;" +
            "height:145px";
        return texture;
    }
    public static object PropBack(Uri uri, ref string fragment)
    {
        var texture = uiTexture;
        // One fixed cell: left 447, top 1776.
        const int prop = 3;
        const int grow_stair = 1;
        fragment =
            "left:" + (prop * 148 + 3) + ";" +
            "top:" + (1614 + grow_stair * 154 + 8) + ";" +
            "width:145px;" +
            "height:145px";
        return texture;
    }
    public static object StatusEase(Uri uri, ref string fragment)
    {
        int ease = Int32.Parse(uri.AbsolutePath);
        // ease indexes the table, so values outside 0 to 12 throw. The mapped index picks a cell
        // on a 10-column grid at 30 by 27 pixel pitch, e.g. ease 4 maps to 11, giving left 1087,
        // top 1103.
        var map = new[] { 0, 1, 2, 3, 11, 4, 5, 6, 12, 7, 8, 9, 13 };
        var texture = uiTexture;
        fragment =
            "left:" + (1057 + 30 * (map[ease] % 10)) + ";" +
            "top:" + (1076 + 27 * (map[ease] / 10)) + "px;" +
            "width:25px;height:23px";
        return texture;
    }


    /// <summary>
    /// Registers a list for UpdateLiner, capturing the box's cached size and layout once. The line
    /// node becomes a template set to existence nil, and its spaced size is the row pitch. Without
    /// a matching line the list is returned but not registered; without a box, null is returned.
    /// </summary>
    public virtual ScrollList Liner(string box_selector, string line_selector, IList list)
    {
        var box = (XmlLayout.DomNode)doc.GetElementsBySelector(box_selector);
        if (box)
        {
            var slist = new ScrollList();
            slist.box = box;
            slist.box_size = slist.box.cache.size;
            slist.layout = slist.box.cache.layout;
            slist.scrollbar = box.GetElementByTagName("scrollbar");
            slist.line = (XmlLayout.DomNode)box.GetElementsBySelector(line_selector);
            if (slist.line)
            {
                slist.line_size = slist.line.cache.spacedSize;
                slist.line.innerStyles.Add("existence", "nil");
                slist.list = list;
                scroll_lists.Add(slist);
            }
            return slist;
        }
        return null;
    }
    protected void UpdateLiner()
    {
        foreach (var slist in scroll_lists)
        {
            var cols = 1;
            var count = 0;
            var begin = 0;
            var show = 0;
            // Recomputed on every pass; set when scroll had to be clamped at either end.
            slist.scroll_edge = false;

            Vector3 dir = Vector3.up;
            switch (slist.layout)
            {
                case XmlLayout.StyleValueLayout.Layout.Horizontal:
                    dir = Vector3.right;
                    // The upper bound is applied before 0, so a list shorter than the box ends at
                    // scroll 0. Both clamps set scroll_edge.
                    if (slist.scroll >= slist.line_size.x * slist.list.Count - slist.box_size.x)
                    {
                        slist.scroll = slist.line_size.x * slist.list.Count - slist.box_size.x;
                        slist.scroll_edge = true;
                    }
                    if (slist.scroll <= 0)
                    {
                        slist.scroll = 0;
                        slist.scroll_edge = true;
                    }
                    begin = (int)(slist.scroll / slist.line_size.x - slist.show_margin);
                    count = Mathf.CeilToInt(slist.box_size.x / slist.line_size.x + slist.show_margin * 2);
                    break;
                case XmlLayout.StyleValueLayout.Layout.Vertical:
                    if (slist.scroll >= slist.line_size.y * slist.list.Count - slist.box_size.y)
                    {
                        slist.scroll = slist.line_size.y * slist.list.Count - slist.box_size.y;
                        slist.scroll_edge = true;
                    }
                    if (slist.scroll <= 0)
                    {
                        slist.scroll = 0;
                        slist.scroll_edge = true;
                    }
                    // Example: row height 100, box 450, scroll 250, margin 0 gives begin 2 and
                    // count 5, so items 2 to 7 are kept, capped at the last item.
                    begin = (int)(slist.scroll / slist.line_size.y - slist.show_margin);
                    count = Mathf.CeilToInt(slist.box_size.y / slist.line_size.y + slist.show_margin * 2);
                    break;
                case XmlLayout.StyleValueLayout.Layout.None:
                case XmlLayout.StyleValueLayout.Layout.Grid:
                    // Columns are the whole lines that fit across the box, and scrollend is the
                    // height of all rows, rounded up: a 500-wide box with 160-wide lines gives 3
                    // columns, and 10 items need 4 rows.
                    cols = (int)(slist.box_size.x / slist.line_size.x);
                    var scrollend =
                        (slist.list.Count + cols - 1) / cols * slist.line_size.y;
                    var scrollbox = slist.box_size.y;
                    if (scrollend - scrollbox <= slist.scroll)
                    {
                        slist.scroll = scrollend - scrollbox;
                        slist.scroll_edge = true;
                    }
                    if (slist.scroll <= 0)
                    {
                        slist.scroll = 0;
                        slist.scroll_edge = true;
                    }
                    if (slist.scrollbar)
                    {
                        // Thumb height is the visible fraction and top the scrolled fraction:
                        // scrollend 1000, box 400, scroll 300 gives 40% and 30%. When everything
                        // fits, top stays 1 and the bar is hidden.
                        var height = 0.0f;
                        if (scrollend != 0)
                            height = scrollbox / scrollend;
                        var top = 1.0f;
                        if (0 < scrollend - scrollbox)
                            top = slist.scroll / scrollend;

                        if (1 <= top)
                        {
                            slist.scrollbar.innerStyles.Add
                                ("visibility", "hidden");
                        }
                        else
                        {
                            slist.scrollbar.innerStyles.Add
                                ("visibility", "visible");
                        }
                        slist.scrollbar.innerStyles.Add
                            ("height", height * 100 + "%");
                        slist.scrollbar.innerStyles.Add
                            ("top", top * 100 + "%");
                    }

                    // Row values are multiplied by cols so begin and count address items; the int
                    // cast truncates before the multiply.
                    begin = (int)(slist.scroll / slist.line_size.y - slist.show_margin) * cols;
                    count = Mathf.CeilToInt(slist.box_size.y / slist.line_size.y + slist.show_margin * 2) * cols;
                    break;
            }
            if (begin < 0)
                begin = 0;
            // Adding cols - 1 reaches the end of the last partial row. show is an inclusive index
            // capped at the last item, so an empty list gives -1 and no iteration.
            show = begin + count + cols - 1;
            if (slist.list.Count - 1 < show)
                show = slist.list.Count - 1;

            var vec = dir * slist.scroll;

            var anim_count = 0;
            for (var i = begin; i <= show; i++)
            {
                if (!slist.makeds.ContainsKey(i))
                {
                    // After the first pass at most one new clone is made per frame; missing rows
                    // are built on later frames.
                    if (1 <= anim_count && slist.inited)
                        continue;

                    var node = slist.line.AppendClone();
                    node.innerStyles.Add("existence", "exist");
                    node.innerStyles.Add("visibility", "visible");
                    node.innerStyles.Add("position", "absolute");

                    // Position comes from column i % cols and row i / cols times the line pitch,
                    // shifted by the clone's spaced position and divided by doc.zoom.
                    var line_pos = new Vector3(
                                       slist.line_size.x * (i % cols),
                                       slist.line_size.y * (i / cols), 0);
                    Vector3 align = node.cache.spacedPos;
                    line_pos.x += align.x;
                    line_pos.y -= align.y;
                    line_pos.z -= align.z;
                    line_pos /= doc.zoom;

                    node.innerStyles.Add("left", line_pos.x + "");
                    node.innerStyles.Add("top", line_pos.y + "");

                    slist.makeds.Add(i, node);
                    slist.shows.Add(i, node);
                    SetLine(node, i, slist.list[i]);

                    var goname = node.gameObject;
                    goname.name += i;

                    // Only on the first pass, "vline" rows slide in from 200 units right and fade
                    // in, staggered by 0.05 per row.
                    if (!slist.inited && node.HasClass("vline"))
                    {
                        XmlLayout.DomNode snode = node;
                        var pos = snode.GetStyle("left");
                        anims.Add(new XmlLayout.AnimDelegate(pos.fval + 200.0f, pos.fval,
                                                 anim_count * 0.05f, 0.3f, iTween.EaseType.easeOutBack)
                                      ).SetFunc((fval) =>
                                        {
                                            snode.innerStyles.Add("left", fval + "");
                                            return true;
                                        });
                        anims.Add(new XmlLayout.AnimDelegate(0, 1,
                                                 anim_count * 0.05f, 0.3f, iTween.EaseType.linear)
                                      ).SetFunc((fval) =>
                                        {
                                            snode.innerStyles.Add("opacity", fval + "");
                                            return true;
                                        });
                    }
                    anim_count++;
                }
                else if (!slist.shows.ContainsKey(i))
                {
                    // A clone made earlier is shown again by clearing its existence style rather
                    // than being cloned anew.
                    slist.makeds[i].innerStyles.Add("existence", (XmlLayout.StyleValue)null);
                    slist.shows.Add(i, slist.makeds[i]);
                }
            }
            slist.box.scrollVec = vec;
            slist.inited = true;

            // Keys outside the inclusive range [begin, show] are gathered first, since removing
            // from shows while enumerating it would throw. Their clones are set to existence nil
            // and stay in makeds.
            var keyv = new List<int>();
            foreach (var kv in slist.shows)
            {
                if (kv.Key < begin)
                    keyv.Add(kv.Key);
                else if (show < kv.Key)
                    keyv.Add(kv.Key);
                else
                {
                }
            }
            foreach (var key in keyv)
            {
                slist.makeds[key].innerStyles.Add("existence", "nil");
                slist.shows.Remove(key);
            }
        }
    }
    /// <summary>
    /// Override to fill a freshly cloned row from its list item; called once per clone.
    /// </summary>
    protected virtual void SetLine(XmlLayout.DomNode node, int idx, object obj)
    {
    }

    /// <summary>
    /// Adds the drag's y component to the matching list's scroll for every layout, horizontal
    /// included; the next UpdateLiner clamps it. Returns false when that list was at an edge on the
    /// last pass or the node is no registered box.
    /// </summary>
    protected virtual bool ScrollLine(XmlLayout.DomNode node, Vector3 vec)
    {
        foreach (var slist in scroll_lists)
        {
            if (slist.box == node)
            {
                slist.scroll += vec.y;
                return !slist.scroll_edge;
            }
        }
        return false;
    }

    protected virtual void Update()
    {
        if (!doc)
            return;
        doc.transform.localEulerAngles = Vector3.zero;

        var dt = Time.deltaTime;

        // Real-time deltas keep animations running regardless of Time.timeScale; the first frame
        // has no previous time and uses Time.deltaTime.
        if (anim_realtime)
        {
            float now_anim_time = Time.realtimeSinceStartup;
            if (old_anim_time != 0)
                dt = now_anim_time - old_anim_time;
            old_anim_time = now_anim_time;
        }

        anims.Step(dt);

        UpdateLiner();
    }

    protected override bool OnDown(XmlLayout.DomNode node, TouchSide.Event evt)
    {
        var hook = base.OnDown(node, evt);
        // Button presses play the click sound, light the node and are reported as handled whatever
        // the base returned.
        if (node.HasClass("button"))
        {
            Sounds.Play("Sounds/ui_click", null);
            SetFocus(node);
            return true;
        }
        return hook;
    }

    protected override bool OnUp(XmlLayout.DomNode node, TouchSide.Event evt)
    {
        var hook = base.OnDown(node, evt);
        ResetFocus();
        return hook;
    }

    XmlLayout.DomNode forcused_node;
    public void SetFocus(XmlLayout.DomNode node)
    {
        SetLight(node, 1.5f);
        forcused_node = node;
    }

    public void ResetFocus()
    {
        if (forcused_node)
        {
            SetLight(forcused_node, 1.0f);
            forcused_node = null;
        }
    }


    /// <summary>
    /// A light of exactly 1.0 removes the property block from every child renderer; any other value
    /// sets _Light only on enabled renderers whose shared material has that property.
    /// </summary>
    public static void SetLight(Component node, float light)
    {
        if (light == 1.0f)
        {
            var renderers = node.GetComponentsInChildren<Renderer>();
            foreach (var renderer in renderers)
            {
                if (renderer)
                {
                    renderer.SetPropertyBlock(null);
                }
            }
        }
        else
        {
            var mpb = new MaterialPropertyBlock();
            mpb.AddFloat("_Light", light);
            var renderers = node.GetComponentsInChildren<Renderer>();
            foreach (var renderer in renderers)
            {
                if (renderer && renderer.enabled)
                {
                    if (renderer.sharedMaterial
                        && renderer.sharedMaterial.HasProperty("_Light"))
                    {
                        renderer.SetPropertyBlock(mpb);
                    }
                }
            }
        }
    }


    protected override bool OnMove(XmlLayout.DomNode node, TouchSide.Event evt)
    {
        // Dragging a list clears the pressed highlight before scrolling.
        if (node.id == "list" || node.HasClass("scroll-panel"))
        {
            ResetFocus();
            return ScrollLine(node, evt.frameVector);
        }
        else
        {
            return false;
        }
    }

    protected override bool OnTouch(XmlLayout.DomNode node, TouchSide.Event evt)
    {
        if (node.id == "back-button")
        {
            PanelChoice.Instance.Back();
            return true;
        }
        // An href opens a panel that receives this node as before_node; the footer changes the
        // root panel, any other panel the current one. Returns false if the panel cannot be
        // created.
        string href = node.attributes["href"];
        if (!String.IsNullOrEmpty(href))
        {
            var panel = PanelChoice.Instance.Create(href);
            if (panel)
            {
                panel.before_node = node;
                if (this is LayoutFooter)
                    PanelChoice.Instance.ChangeRoot(panel);
                else
                    PanelChoice.Instance.ChangeCurrent(panel);
                return true;
            }
        }
        return false;
    }
    public virtual void OnDelete()
    {
    }
}
