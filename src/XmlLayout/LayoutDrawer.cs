/*
 * Builds a DomDocument as a child of its GameObject and sends the document's five touch callbacks
 * to overridable methods. When a PanelAssistant is present, it sizes the layout from the collider,
 * adjusted to the screen aspect. Load sets size and zoom before parsing, then LateUpdate advances
 * a state counter and calls OnReady on the second LateUpdate after the load.
 */
using UnityEngine;
using XmlLayout;

public class LayoutDrawer : MonoBehaviour {

    public string path;

    public DomDocument doc { get; protected set; }

    int state;
    /// <summary>
    /// State 3 is set just before OnReady is called.
    /// </summary>
    public bool is_ready { get { return state == 3; }}

    public float width_in_xml = 512;
    
    protected Vector3 size = Vector3.zero;

    // Use this for initialization
    protected virtual void Start()
    {
        doc = DomDocument.Create();
        doc.transform.parent = transform;
        doc.OnTouch(OnTouch);
        doc.OnDown(OnDown);
        doc.OnUp(OnUp);
        doc.OnMove(OnMove);
        doc.OnLongDown(OnLongDown);
        var pa = GetComponent<PanelAssistant>();
        if(pa) {
            var rect = pa.ScreenSize();
            Vector2 lsize = pa.colliderSize;
            size = Vector3.zero;
            switch(pa.fit) {
            // Width fit keeps the collider width and derives the height from the screen aspect: a
            // 1920x1080 screen with width 16 gives 16 x 9.
            case PanelAssistant.Fit.WIDTH:  size = new Vector3(lsize.x, rect.height / rect.width * lsize.x, 0); break;
            case PanelAssistant.Fit.HEIGHT: size = new Vector3(rect.width / rect.height * lsize.y, lsize.y, 0); break;
            default:                        size = new Vector3(lsize.x, lsize.y, 0); break;
            }
            
            // With the centre at half the size and y negated, the collider extends in +x and -y
            // from the object's origin.
            pa.colliderCenter = (new Vector3(size.x, -size.y, size.z) / 2.0f);
            pa.colliderSize = size;
        }
        if(path != null) {
            Load(new File(path));
        }
    }

    public void Load(File file)
    {
        doc.SetSize(size);
        // With width_in_xml of 512 on a panel 10 units wide, zoom is 10/512, so 512 layout units
        // fill the width.
        doc.zoom = size.x / width_in_xml;
        
        state = 0;
        doc.Load(file);
        state = 1;
        OnLoad();
    }

    void LateUpdate()
    {
        if(state == 1) {		// レイアウト完了後
            state = 2;
        } else if(state == 2) {	// LateUpdate完了
            state = 3;
            OnReady();
        }
    }

    protected virtual void OnLoad() { }
    protected virtual void OnReady() { }

    protected virtual bool OnTouch(DomNode node, TouchSide.Event evt) { return false; }
    protected virtual bool OnDown(DomNode node, TouchSide.Event evt) { return false; }
    protected virtual bool OnUp(DomNode node, TouchSide.Event evt) { return false; }
    protected virtual bool OnMove(DomNode node, TouchSide.Event evt) { return false; }
    protected virtual bool OnLongDown(DomNode node, TouchSide.Event evt) { return false; }
};
