/*
 * Passes touch events from the TouchSide base to the owning document. Start registers five
 * handlers, and each forwards the event with the DomNode on the same GameObject to the matching
 * Fire method, returning false when there is no node or document.
 */
using UnityEngine;
namespace XmlLayout {
public class DomTouchSide : TouchSide {
    
    public static DomTouchSide Attach(Component cpn)
    {
        var tsc = cpn.GetComponent<DomTouchSide>();
        if(!tsc) tsc = cpn.gameObject.AddComponent<DomTouchSide>();
        return tsc;
    }

    DomNode node { 
        // Looked up on every access, so a node added after Start is still found.
        get { return GetComponent<DomNode>(); }
    }

    // Use for this
    void Start()
    {
        OnTouch(on_touch);
        OnDown(on_down);
        OnUp(on_up);
        OnMove(on_move);
        OnLongDown(on_longdown);
    }

    bool on_touch(Event evt)
    {
        if(node && node.document) return node.document.FireTouch(node, evt);
        return false;
    }
    bool on_down(Event evt)
    {
        if(node && node.document) return node.document.FireDown(node, evt);
        return false;
    }
    bool on_up(Event evt)
    {
        if(node && node.document) return node.document.FireUp(node, evt);
        return false;
    }
    bool on_move(Event evt)
    {
        if(node && node.document) return node.document.FireMove(node, evt);
        return false;
    }
    bool on_longdown(Event evt)
    {
        if(node && node.document) return node.document.FireLongDown(node, evt);
        return false;
    }
};
}
