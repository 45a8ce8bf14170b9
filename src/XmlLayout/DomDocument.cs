/*
 * Root of a layout tree. It parses XML from a string or a File into an XmlDocument with external
 * resolution turned off, then hands it to SetNode. It records the source File so child nodes can
 * resolve relative paths through documentURI, and it owns the merged stylesheet, zoom and size
 * that descendants read. Touch handlers set through OnTouch and the others are stored one per
 * kind, and the matching Fire method calls them or returns false when none is set. ReDraw resets
 * the sorting counter, so reads of sortingOrder during one pass hand out 0, 1, 2 and so on.
 */
using System.Xml;
using UnityEngine;
namespace XmlLayout {
// ドキュメントレイアウト
public class DomDocument : DomNode {

    File _documentURI;
    /// <summary>
    /// Counter handed out by sortingOrder and reset to 0 at the start of each ReDraw.
    /// </summary>
    int _sortingOrder;

    public Css css;

    EventFunc on_touch;
    EventFunc on_down;
    EventFunc on_up;
    EventFunc on_move;
    EventFunc on_longdown;
    
    /// <summary>
    /// The default maps 512 layout units onto 10 world units, which matches the default width of 10
    /// in _size.
    /// </summary>
    public float _zoom = 10.0f/512.0f;
    Vector3 _size = new Vector3(10, 10, 0);

    public DomDocument()
    {
        css = new Css();
    }

    public override File documentURI { get {
        return _documentURI;
    }}
    public override DomDocument document { get {
        return this;
    }}
    public int sortingOrder { get {
        // Post-increment: each read returns the current value and then advances it, so successive
        // reads give 0, 1, 2, and so on.
        return _sortingOrder++;
    }}

    protected override void OnReDraw()
    {
        base.OnReDraw();
    }

    protected override void ReDraw()
    {
        // Numbering restarts from 0 before the base redraw runs on every pass.
        _sortingOrder = 0;
        base.ReDraw();
    }

    public static DomDocument Attach(Component comp)
    {
        var doc = comp.GetComponent<DomDocument>();
        // An existing document component is reused, so this path never adds a second one to the
        // GameObject.
        if(doc) return doc;
        return comp.gameObject.AddComponent<DomDocument>();
    }
    public static DomDocument Create()
    {
        var go = new GameObject();
        return go.AddComponent<DomDocument>();
    }

    // ファイルをXMLとして読込む
    public void Load(string buf)
    {
        // A string has no file location, so relative paths resolve against the resources root.
        _documentURI = new File("resources:/");
        var x = new XmlDocument();
        // A null resolver stops the parser from fetching external DTDs or entities.
        x.XmlResolver = null;
        x.LoadXml(buf);
        SetNode(x);
    }

    public void Load(File file)
    {
        _documentURI = file;
        var x = new XmlDocument();
        x.XmlResolver = null;
        x.LoadXml(file.text);
        SetNode(x);
    }

    public void AddCss(Css acss)
    {
        // Passing true includes inactive children, so hidden nodes also get the new sheet before
        // it is merged into the document's own css.
        var nodes = GetComponentsInChildren<DomNode>(true);
        foreach(var node in nodes) node.AttachCss(acss);
        css.Marge(acss);
    }

    // フォント文字列からフォントを取得する
    public Font GetFont(string font_family)
    {
        var font = css.GetFont(font_family);
        // If no family in the stylesheet matches, the engine's built-in Arial font is used
        // instead.
        if(font == null) font = (Font)Resources.GetBuiltinResource(typeof(Font), "Arial.ttf");
        return font;
    }

    // XML形式の文字列化
    public override string ToString()
    {
        return ToStringChildren();
    }

    // タッチイベント・コールバック設定
    public delegate bool EventFunc(DomNode node, TouchSide.Event evt);
    /// <summary>
    /// Each setter replaces the previous handler, and passing null turns that event off.
    /// </summary>
    public void OnTouch(EventFunc func) { on_touch = func; }
    public void OnDown(EventFunc func) { on_down = func; }
    public void OnUp(EventFunc func) { on_up = func; }
    public void OnMove(EventFunc func) { on_move = func; }
    public void OnLongDown(EventFunc func) { on_longdown = func; }

    public bool FireTouch(DomNode node, TouchSide.Event evt) { return on_touch != null ? on_touch(node, evt) : false; }
    public bool FireDown(DomNode node, TouchSide.Event evt) { return on_down != null ? on_down(node, evt) : false; }
    public bool FireUp(DomNode node, TouchSide.Event evt) { return on_up != null ? on_up(node, evt) : false; }
    public bool FireMove(DomNode node, TouchSide.Event evt) { return on_move != null ? on_move(node, evt) : false; }
    public bool FireLongDown(DomNode node, TouchSide.Event evt) { return on_longdown != null ? on_longdown(node, evt) : false; }

    void OnDestroy()
    {
        // Lets the engine release textures and other assets that nothing references any longer.
        Resources.UnloadUnusedAssets();
    }

    // レイアウトのリサイズ
    public override float zoom { get {
        return _zoom;
    } set {
        _zoom = value;
        // Setting 0 gives 1, and every other value, including a negative one, is kept as given.
        if(_zoom == 0.0f) _zoom = 1.0f; // ズーム値0指定は異常
    }}

    public void SetSize(Vector3 size)
    {
        _size = size;
    }

    public override Vector3 size { get { return _size; }}
    public override float width { get { return size.x; }}
    public override float height { get { return size.y; }}
    public override float length { get { return size.z; }}
};
}
