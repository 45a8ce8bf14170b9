/*
 * List of DomNode results with helpers to copy it, detach every item from its parent, and read or
 * write the text of the first DomText child under the items. It converts to false when null or
 * empty, and to its first element when used as a DomNode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
namespace XmlLayout {
public class NodeList : List<DomNode> {
	public NodeList() {}
	public void Add(DomNode node) {
		base.Add(node);
	}
	public void AddRange(IEnumerable<DomNode> list) {
		foreach(var i1 in list) Add(i1);
	}
	public NodeList Copy() {
		var ret = new NodeList();
		foreach(var i1 in this) ret.Add(i1);
		return ret;
	}
	public NodeList Remove() {
		foreach(var i1 in this) if( i1.parent != null ) i1.parent.RemoveChild(i1);
		return this;
	}

	// String
	public string FirstText { get {
		var text_node = FirstTextNode;
		if(text_node != null) return text_node.text;
		return null;
	}set {
		var text_node = FirstTextNode;
		if(text_node != null) text_node.text = value;
	}}

	public DomText FirstTextNode { get {
		foreach(var i1 in this) {
			// Only direct children are searched, in list order, so a text node deeper in the tree
			// is not found.
			if(i1.HasChildNodes) {
				foreach(var i2 in i1.childNodes) {
					if(i2 is DomText) return (DomText)i2;
				}
			}
		}
		return null;
	}}

	// implicit operator
	public static implicit operator bool(NodeList list) 
    { 
		if(list == null) return false;
		return 0 < list.Count; 
	}
	public static implicit operator DomNode(NodeList list) 
    { 
		if(!list) return null;
		return list[0];
	}
};
}
