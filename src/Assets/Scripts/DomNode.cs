/*
 * Turns XML into a tree of Unity GameObjects with one DomNode per element, where the transform
 * hierarchy is the document tree. Inline attributes and matched CSS drive each node's quad mesh
 * size, texture, color, position, collider, visibility and sorting order. Each frame Update runs
 * ReDraw, which acts only on the Redraw flags collected through SendRedraw, then clears them and
 * may push them down to children. Per-node computed values are memoized in a Cache object until
 * ReCache replaces it. Static layout depends on call order: a child is placed after its parent's
 * lastRendererdChild, which the parent resets in its own ReDraw and each laid-out child sets once
 * it has redrawn.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace XmlLayout
{
	/// <summary>
	/// Its DomNode children are the DomNode components found on its direct child transforms, in
	/// transform order; transforms without a DomNode are skipped by every child walk here.
	/// </summary>
	public class DomNode : MonoBehaviour
	{
		/// <summary>
		/// Bits naming the work ReDraw must do; SendRedraw ORs bits in and ReDraw clears them all
		/// when it finishes.
		/// </summary>
		[Flags]
		public enum Redraw : ushort
		{
			None		= 0,
			Cache		= (1 << 0),
			Draw		= (1 << 1),
			Color		= (1 << 2),
			Opacity		= (1 << 3),
			Order		= (1 << 4),
			Position	= (1 << 5),
			Collider	= (1 << 6),
			Layer		= (1 << 7),
			Visible		= (1 << 8),
			Size		= (1 << 9),
			/// <summary>
			/// 1023 is 2^10 - 1, so every bit from Cache (bit 0) to Size (bit 9) is set.
			/// </summary>
			All			= 1023,
			/// <summary>
			/// Aliases share the values above, so Layout is the same bit as Size and Arrange the
			/// same as Position; setting or testing one sets or tests the other.
			/// </summary>
			Reassign = Cache, Layout = Size, Arrange = Position, Resource = Draw, Visibility = Visible, AttachLayer = Layer, AttachCollider = Collider,
		};

		/// <summary>
		/// Each getter computes a value from its node on first use and returns the stored copy
		/// afterwards. Only existence, order, opacity, spaces and positions have Clear methods;
		/// everything else stays until ReCache swaps in a fresh Cache.
		/// </summary>
		public class Cache
		{
			DomNode node;
			
			// cached 
			bool size_cached;
			Vector3 _size = Vector3.zero;

			bool spacedSize_cached;
			Vector3 _spacedSize = Vector3.zero;

			bool spacedPos_cached;
			Vector3 _spacedPos = Vector3.zero;

			bool innserSizeAtLast_cached;
			Vector3 _innserSizeAtLast = Vector3.zero;

			DomNode _parent;
			
			bool existence_cached;
			bool _existence;
			
			bool absolute_cached;
			bool _absolute;
			
			bool visible_cached;
			bool _visible;
			
			bool order_cached;
			float _order;
			
			bool opacity_cached;
			float _opacity;
			
			bool layout_cached;
			StyleValueLayout.Layout _layout;
			
			// space
			bool[] space_cacheds = new bool[6];
			/// <summary>
			/// Slots 0..5 hold the space-top, right, bottom, left, far and near styles in that
			/// order; ClearSpace takes the same index.
			/// </summary>
			StyleValue[] _spaces = new StyleValue[6];
			
			// pos
			bool[] pos_cacheds = new bool[6];
			/// <summary>
			/// Slots 0..5 hold the top, right, bottom, left, far and near styles in that order;
			/// ClearPos takes the same index.
			/// </summary>
			StyleValue[] _poses = new StyleValue[6];
			
			// scroll
			bool scroll_cached;
			StyleValueScroll.Scroll _scroll;
			
			public Cache(DomNode node)
			{
				this.node = node;
			}
			public Vector3 size
			{
				get{
					if (size_cached) return _size;

					_size = node.size;
					
					size_cached = true;
					return _size;
				}
			}
			
			public Vector3 spacedSize
			{
				get{
					if (spacedSize_cached) return _spacedSize;
						
					_spacedSize = node.spacedSize;
					
					spacedSize_cached = true;
					return _spacedSize;
				}
			}
			
			public Vector3 spacedPos
			{
				get{
					if (spacedPos_cached) return _spacedPos;
						
					_spacedPos = node.spacedPos;
					
					spacedPos_cached = true;
					return _spacedPos;
				}
			}
			
			public Vector3 innserSizeAtLast
			{
				get{
					if (innserSizeAtLast_cached) return _innserSizeAtLast;
						
					_innserSizeAtLast = node.innserSizeAtLast;
					
					innserSizeAtLast_cached = true;
					return _innserSizeAtLast;
				}
			}
			
			public DomNode parent
			{
				get{
					// Null doubles as the not-yet-fetched marker, so a root node repeats the
					// lookup on every access, and Unity's == also treats a destroyed parent as
					// null and refetches.
					if (_parent == null) _parent = node.parent;
					return _parent;
				}
			}
			
			public bool existence
			{
				get{
					if (existence_cached) return _existence;

					_existence = node.existence;
					
					existence_cached = true;
					return _existence;
				}
			}
			
			public void ClearExistence()
			{
				existence_cached = false;
			}
			
			public bool absolute
			{
				get{
					if (absolute_cached) return _absolute;
						
					_absolute = node.absolute;
					
					absolute_cached = true;
					return _absolute;
				}
			}
			
			
			public bool visible
			{
				get{
					if (visible_cached) return _visible;
						
					_visible = node.visible;
					
					visible_cached = true;
					return _visible;
				}
			}
			
			
			public float order
			{
				get{
					if (order_cached) return _order;
					
					_order = node.order;
					// Adds the parent's cached order plus one, so depth raises the value: with no
					// additional-order anywhere, root is 0, child 0+0+1 = 1, grandchild 0+1+1 = 2.
					if (parent != null) _order += parent.cache.order + 1;
					
					order_cached = true;
					return _order;
				}
			}
			
			public void ClearOrder()
			{
				order_cached = false;
			}
			
			public float opacity
			{
				get{
					if (opacity_cached) return _opacity;

					_opacity = node.opacity;
					
					opacity_cached = true;
					return _opacity;
				}
			}
			
			public void ClearOpacity()
			{
				opacity_cached = false;
			}
			
			public StyleValueLayout.Layout layout
			{
				get{
					if (layout_cached) return _layout;
						
					_layout = node.layout;
					
					layout_cached = true;
					return _layout;
				}
			}
			
			public StyleValue space_top
			{
				get{
					if (space_cacheds[0]) return _spaces[0];
						
					_spaces[0] = node.GetStyle("space-top");
					
					space_cacheds[0] = true;
					return _spaces[0];
				}
			}
			
			public StyleValue space_right
			{
				get{
					if (space_cacheds[1]) return _spaces[1];
						
					_spaces[1] = node.GetStyle("space-right");
					
					space_cacheds[1] = true;
					return _spaces[1];
				}
			}
			
			public StyleValue space_bottom
			{
				get{
					if (space_cacheds[2]) return _spaces[2];
						
					_spaces[2] = node.GetStyle("space-bottom");
					
					space_cacheds[2] = true;
					return _spaces[2];
				}
			}
			
			public StyleValue space_left
			{
				get{
					if (space_cacheds[3]) return _spaces[3];
						
					_spaces[3] = node.GetStyle("space-left");
					
					space_cacheds[3] = true;
					return _spaces[3];
				}
			}
			
			public StyleValue space_far
			{
				get{
					if (space_cacheds[4]) return _spaces[4];
						
					_spaces[4] = node.GetStyle("space-far");
					
					space_cacheds[4] = true;
					return _spaces[4];
				}
			}
			
			public StyleValue space_near
			{
				get{
					if (space_cacheds[5]) return _spaces[5];
						
					_spaces[5] = node.GetStyle("space-near");
					
					space_cacheds[5] = true;
					return _spaces[5];
				}
			}
			
			/// <summary>
			/// round must be 0..5 in the slot order of _spaces; any other value throws
			/// IndexOutOfRangeException.
			/// </summary>
			public void ClearSpace(int round)
			{
				space_cacheds[round] = false;
			}
			
			public StyleValue top
			{
				get{
					if (pos_cacheds[0]) return _poses[0];
						
					_poses[0] = node.GetStyle("top");
					
					pos_cacheds[0] = true;
					return _poses[0];
				}
			}
			
			public StyleValue right
			{
				get{
					if (pos_cacheds[1]) return _poses[1];
						
					_poses[1] = node.GetStyle("right");
					
					pos_cacheds[1] = true;
					return _poses[1];
				}
			}
			
			public StyleValue bottom
			{
				get{
					if (pos_cacheds[2]) return _poses[2];
						
					_poses[2] = node.GetStyle("bottom");
					
					pos_cacheds[2] = true;
					return _poses[2];
				}
			}
			
			public StyleValue left
			{
				get{
					if (pos_cacheds[3]) return _poses[3];
						
					_poses[3] = node.GetStyle("left");
					
					pos_cacheds[3] = true;
					return _poses[3];
				}
			}
			
			public StyleValue far
			{
				get{
					if (pos_cacheds[4]) return _poses[4];
						
					_poses[4] = node.GetStyle("far");
					
					pos_cacheds[4] = true;
					return _poses[4];
				}
			}
			
			public StyleValue near
			{
				get{
					if (pos_cacheds[5]) return _poses[5];
						
					_poses[5] = node.GetStyle("near");
					
					pos_cacheds[5] = true;
					return _poses[5];
				}
			}
			
			/// <summary>
			/// round uses the same 0..5 slot order as _poses; outside that range the array access
			/// throws.
			/// </summary>
			public void ClearPos(int round)
			{
				pos_cacheds[round] = false;
			}
			
			public StyleValueScroll.Scroll scroll
			{
				get{
					if (scroll_cached) return _scroll;

					_scroll = node.scroll;
					
					scroll_cached = true;
					return _scroll;
				}
			}
		};
		
		public string tagName;
		public Attributes attributes;
		Styles ownerStyles;
		public Cache cache;

		public Vector3 scrollVec = Vector3.zero;
		Vector3 old_scroll = Vector3.zero;
		int old_order = int.MinValue;

		/// <summary>
		/// Null until SetNode or CopyProperty creates attributes.
		/// </summary>
		public Styles innerStyles
		{
			get{
				if (attributes == null)
					return null;
				return attributes.styles;
			}
		}
		
		public string[] classes
		{
			get{
				return attributes.classes;
			}
		}
		
		public string id
		{
			get{
				return attributes.id;
			}
		}
		
		/// <summary>
		/// Resolved through document, so it needs an ancestor, or an overriding subclass, that
		/// supplies a document.
		/// </summary>
		public virtual File documentURI
		{
			get{
				return document.documentURI;
			}
		}
		
		public DomNode parent
		{
			get{
				if (transform == null) return null;
				if (transform.parent == null) return null;
				return transform.parent.GetComponent<DomNode>();
			}
		}
		
		DomDocument _document;
		/// <summary>
		/// Borrowed lazily from the nearest ancestor and kept once found; while no ancestor has
		/// one, it stays null and the lookup is retried.
		/// </summary>
		public virtual DomDocument document
		{
			get{
				if (_document != null)
					return _document;
				if (cache.parent != null)
					_document = cache.parent.document;
				return _document;
			}
		}
		
		NodeList _childNodes;
		/// <summary>
		/// Built once and reused. AppendChild, RemoveChild, AppendClone, SetNode, CopyProperty and
		/// a child's OnDestroy set _childNodes to null so the next read rescans the transforms.
		/// </summary>
		public NodeList childNodes
		{
			get{
				if (_childNodes != null) return _childNodes;
				
				NodeList neoChaildNodes = new NodeList();
				int child_len = transform.childCount;
				for (int ii = 0; ii < child_len; ii++) {
					Transform child = transform.GetChild(ii);
					DomNode seek = child.GetComponent<DomNode>();
					if (seek != null) {
						neoChaildNodes.Add(seek);
					}
				}
				_childNodes = neoChaildNodes;
				return neoChaildNodes;
			}
		}
		
		/// <summary>
		/// Iterator over the live transform children; unlike childNodes it caches nothing, so it
		/// reflects reparenting made since the last childNodes rebuild.
		/// </summary>
		public IEnumerator childEnum
		{
			get{
				int child_len = transform.childCount;
				for (int ii = 0; ii < child_len; ii++) {
					Transform child = transform.GetChild(ii);
					DomNode seek = child.GetComponent<DomNode>();
					if (seek != null) {
						yield return seek;
					}
				}
			}
		}
		
		/// <summary>
		/// Linear scan of the parent's transforms that remembers the last DomNode seen before
		/// reaching this node; null for the first child or a root.
		/// </summary>
		public DomNode previousSibling
		{
			get{
				if (cache.parent != null) {
					DomNode lastChild = null;
					
					for (int ii = 0; ii < cache.parent.transform.childCount; ii++) {
						Transform child = cache.parent.transform.GetChild(ii);
						DomNode seek = child.GetComponent<DomNode>();
						if (seek != null) {
							if (seek == this)
								return lastChild;
							
							lastChild = seek;
						}
					}
				}
				return null;
			}
		}
		
		/// <summary>
		/// Scans the parent's transforms, flags when this node is passed and returns the next
		/// DomNode after it; null for the last child or a root.
		/// </summary>
		public DomNode nextSibling
		{
			get{
				if (cache.parent != null) {
					
					bool find = false;
					for (int ii = 0; ii < cache.parent.transform.childCount; ii++) {
						Transform child = cache.parent.transform.GetChild(ii);
						DomNode seek = child.GetComponent<DomNode>();
						if (seek != null) {
							if (find)
								return seek;
							
							if (seek == this)
								find = true;
						}
					}
				}
				return null;
			}
		}
		
		/// <summary>
		/// The getter yields only the children's markup, without this node's own tag.
		/// </summary>
		public string innerXml
		{
			get{
				return ToStringChildren();
			}
			// Destroying each child runs its OnDestroy, which clears this node's child list cache
			// before new children are created.
			set{
				foreach (DomNode remove_child in childNodes) {
					DestroyImmediate(remove_child.gameObject);
				}
				
				XmlDocument xml_doc = new XmlDocument();
				// With no resolver, DTDs and external entities referenced in the markup are not
				// fetched.
				xml_doc.XmlResolver = null;
				// Loaded as a whole XML document, so the value must have exactly one root element;
				// CreateChild then ignores declarations, comments and other non-element nodes.
				xml_doc.InnerXml = value;
				if (xml_doc.HasChildNodes) {
					foreach (XmlNode child in xml_doc.ChildNodes) {
						CreateChild(child);
					}
				}
			}
		}
		
		/// <summary>
		/// For a non-text node, the first "text" element found below it in pre-order, or null if
		/// that element is not a DomText.
		/// </summary>
		public DomText domText
		{
			get{
				if (this is DomText)
					return this as DomText;

				return GetElementByTagName("text") as DomText;
			}
		}
		
		/// <summary>
		/// Runs the depth-first collector with a limit of 1 and converts the resulting list to a
		/// single node.
		/// </summary>
		public DomNode GetElementByTagName(string tagname)
		{
			NodeList list = new NodeList();
			GetElementsByTagName(tagname, ref list, 1);
			return (DomNode)list;
		}
		
		public NodeList GetElementsByTagName(string tagname)
		{
			NodeList list = new NodeList();
			GetElementsByTagName(tagname, ref list, 0);
			return list;
		}
		
		/// <summary>
		/// Pre-order depth-first walk over descendants only, never this node. num 0 collects every
		/// match; otherwise the current level stops adding once the list holds num entries.
		/// </summary>
		protected void GetElementsByTagName(string tagname, ref NodeList list, int num)
		{
			NodeList child_nodes = childNodes;
			foreach (DomNode child in child_nodes) {
				if (child.tagName == tagname) {
					list.Add(child);
					
					if (num != 0 && list.Count == num)
						return;
				}
				// recursive call
				child.GetElementsByTagName(tagname, ref list, num);
			}
		}
		
		/// <summary>
		/// Pre-order: tests each child before descending into it, so an earlier branch wins over a
		/// later sibling with the same id.
		/// </summary>
		public DomNode GetElementById(string id)
		{
			NodeList child_nodes = childNodes;
			foreach (DomNode child in child_nodes) {
				if (child.id == id) {
					return child;
				}
				// recursive call
				DomNode ret = child.GetElementById(id);
				if (ret != null) return ret;
			}
			return null;
		}
		
		public DomNode GetElementByClassName(string classname)
		{
			NodeList list = new NodeList();
			GetElementsByClassName(classname, ref list, 1);
			return (DomNode)list;
		}
		
		public NodeList GetElementsByClassName(string classname)
		{
			NodeList list = new NodeList();
			GetElementsByClassName(classname, ref list, 0);
			return list;
		}
		
		protected void GetElementsByClassName(string classname, ref NodeList list, int num)
		{
			NodeList child_nodes = childNodes;
			foreach (DomNode child in child_nodes) {
				if (child.HasClass(classname)) {
					list.Add(child);
					
					if (num != 0 && list.Count == num)
						return;
				}
				// recursive call
				child.GetElementsByClassName(classname, ref list, num);
			}
		}

		// search chid
		public NodeList GetElementsBySelector(string selector_str)
		{
			// Parses the selector once and collects every descendant, not this node, that Match
			// scores at 0 or above, in pre-order.
			NodeList ret = new NodeList();
			GetElementsBySelector(new CssSelector(selector_str), ref ret);
			return ret;
		}

		/// <summary>
		/// Parsed stylesheets shared by all nodes, keyed by file; GetCacheCss fills it.
		/// </summary>
		static Dictionary< File, Css> cache_csses = new Dictionary< File, Css>();
		/// <summary>
		/// One lazily created material shared by every untextured node.
		/// </summary>
		static Material _defalut_material = null;
		/// <summary>
		/// Material per texture, held through WeakReference so a material nothing else references
		/// can be collected; GetMaterialFromTexture rebuilds it on demand.
		/// </summary>
		static Dictionary<Texture, WeakReference> cache_materials = new Dictionary<Texture, WeakReference>();
		
		/// <summary>
		/// Only the sign of Match matters here; the specificity value it returns is ignored.
		/// </summary>
		protected void GetElementsBySelector(CssSelector selector, ref NodeList list)
		{
			NodeList child_nodes = childNodes;
			foreach (DomNode child in child_nodes) {
				if (0 <= child.Match(selector)) {
					list.Add(child);
				}
				// recursive call
				child.GetElementsBySelector(selector, ref list);
			}
		}
		
		/// <summary>
		/// The old parent's child cache is dropped before reparenting so it stops listing the moved
		/// node; Redraw.All then forces a full relayout on the next Update.
		/// </summary>
		public DomNode AppendChild(DomNode child)
		{
			if (child.parent) child.parent._childNodes = null;
			child.transform.parent = transform;
			_childNodes = null;
			SendRedraw(Redraw.All);
			return child;
		}
		
		/// <summary>
		/// Instantiate copies the whole GameObject hierarchy. The clone is attached under this
		/// node's parent, as its last child and so this node's sibling, with rotation reset.
		/// CopyProperty then copies the DOM state into it and its children.
		/// </summary>
		public DomNode AppendClone()
		{
			GameObject clone = (GameObject)Instantiate(gameObject);
			clone.transform.parent = transform.parent;
			clone.transform.localEulerAngles = Vector3.zero;

			DomNode child = clone.GetComponent<DomNode>();
			child.CopyProperty(this);
			
			parent._childNodes = null;
			
			return child;
		}
		
		/// <summary>
		/// Asks the Css for the block lists hashed under this tag, id and classes. It keeps the
		/// styles of each block whose selector Match scores at 0 or above and adds them into
		/// ownerStyles.
		/// </summary>
		public virtual void AttachCss(Css css)
		{
			if (ownerStyles == null)
				ownerStyles = new Styles(this);
			
			List<List<Css.BlockOrder>> blocks = css.GetHashBlockList(tagName, id, classes);

			foreach (List<Css.BlockOrder> pl in blocks) {
				foreach (Css.BlockOrder p in pl) {
					int match = Match(p.selector);
					if (0 <= match) {
						foreach (KeyValuePair<string, StyleValue> n in p.styles) {
							ownerStyles.Add(n.Key, n.Value);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Pre-order: this node's CSS is attached before any descendant's.
		/// </summary>
		public void AttachCssInChildren(Css css)
		{
			AttachCss(css);
			foreach (DomNode child in childNodes) {
				child.AttachCssInChildren(css);
			}
		}
		
		/// <summary>
		/// Stops at the first child transform carrying a DomNode, without building the childNodes
		/// list.
		/// </summary>
		public bool HasChildNodes
		{
			get{
				int child_len = transform.childCount;
				for (int ii = 0; ii < child_len; ii++) {
					Transform child = transform.GetChild(ii);
					DomNode seek = child.GetComponent<DomNode>();
					if (seek != null) {
						return true;
					}
				}
				return false;
			}
		}
		
		/// <summary>
		/// Exact, case-sensitive comparison against each class; false when there are no classes.
		/// </summary>
		public bool HasClass(string class_val)
		{
			if (classes == null || classes.Length == 0) {
				return false;
			}
			int index = Array.IndexOf(classes, class_val);
			return 0 <= index;
		}
		
		/// <summary>
		/// Returns the transform sibling index, which counts children without a DomNode. With
		/// transforms [plain, A, B], B gives 2 though it is childNodes[1]. The result is -1 when
		/// the node is not a direct child.
		/// </summary>
		public int GetChildIndex(DomNode child)
		{
			if (child.transform && child.transform.parent != transform) {
				return -1;
			}
			for (int ii = 0; ii < transform.childCount; ii++) {
				Transform tr = transform.GetChild(ii);
				DomNode dom_node = tr.GetComponent<DomNode>();
				if (dom_node == child) {
					return ii;
				}
			}
			return -1;
		}

		/// <summary>
		/// Drops the parent's cached child list so the destroyed node stops appearing in it.
		/// </summary>
		void OnDestroy()
		{
			if (cache != null && cache.parent)
				cache.parent._childNodes = null;
		}
		
		/// <summary>
		/// Only direct children are removed; the object is destroyed at once rather than at the end
		/// of the frame, and the whole node is marked for redraw.
		/// </summary>
		public void RemoveChild(DomNode child)
		{
			if (0 <= GetChildIndex(child)) {
				SendRedraw(Redraw.All);
				_childNodes = null;
				DestroyImmediate(child.gameObject);
			}
		}
		
		public void Remove()
		{
			if (cache.parent != null) {
				cache.parent.RemoveChild(this);
			}
		}

		/// <summary>
		/// Arbitrary per-node values reached through the string indexer; created on the first
		/// non-null store.
		/// </summary>
		Dictionary<string, object> datas;
		public object this[string objkey]
		{
			get{
				if (datas == null)
					return null;
				object tmp;
				if (datas.TryGetValue(objkey, out tmp)) {
					return tmp;
				}
				return null;
			}
			set{
				// Storing null deletes the key, so ContainsKey never sees a key holding null.
				if (value == null) {
					if (datas != null)
						datas.Remove(objkey);
				} else {
					if (datas == null) 
						datas = new Dictionary<string, object>();
					datas[objkey] = value;
				}
			}
		}
		
		public bool ContainsKey(string objkey)
		{
			if (datas == null)
				return false;
			return datas.ContainsKey(objkey);
		}
		
		/// <summary>
		/// Returns the highest point among the selector's alternatives (orders) that match this
		/// node, or -1 when none match. AttachCss and GetElementsBySelector rely on that -1.
		/// </summary>
		public int Match(CssSelector selector)
		{
			int point = -1;
			
			foreach (CssSelector.OrderList slist in selector.orders) {
				
				NodeList objs = new NodeList();
				objs.Add(this);
				
				NodeList next_list = new NodeList();
				
				// Tests simple selectors from right to left. The candidate set starts with this
				// node alone and each joint replaces it with nodes further up the tree.
				for (int ii = slist.Count - 1; 0 <= ii; ii--) {
					CssSelector.Order selector_order = slist[ii];
					
					next_list.Clear();
					foreach (DomNode obj in objs) {
						
						switch (selector_order.search_type) {
						case CssSelector.Order.SearchType.Id:
							if (selector_order.place == obj.id) {
								// match
								next_list.Add(obj);
							}
							break;
						case CssSelector.Order.SearchType.Class:
							if (obj.HasClass(selector_order.place)) {
								// match
								next_list.Add(obj);
							}
							break;
						case CssSelector.Order.SearchType.TagName:
							if (selector_order.place == "*" ||
								selector_order.place == obj.tagName) {
								// match
								next_list.Add(obj);
							}
							break;
						}
					}
					
					// If no candidate passes this step, the chain fails and next_list stays empty,
					// so this alternative scores nothing.
					if (next_list.Count == 0) {
						// if no match 
						break;
					}// if (next_list.Count == 0)
					
					// Without a joint the candidate set is left unchanged, so the next step tests
					// the same nodes.
					if (selector_order.joint == null)
						continue;
					
					// joint search order
					switch (selector_order.joint) {
					// All ancestors of every matched node become candidates. Example: if this node
					// matches ".a" and the next step is "div", any div parent or grandparent
					// satisfies it.
					case " ":
						// Descendant selector
						objs.Clear();
						foreach (DomNode t in next_list) {
							// upper object search
							DomNode add_obj = t;
							while (true) {
								add_obj = add_obj.cache.parent;
								if (add_obj == null) {
									break;
								}
								objs.Add(add_obj);
							}
						}
						break;
					// Only the direct parents of the matched nodes become candidates.
					case ">":
						// Child selector
						objs.Clear();
						foreach (DomNode t in next_list) {
							if (t.cache.parent != null) {
								objs.Add(t.cache.parent);
							}
						}
						break;
					case "+":
						// Adjacent sibling selector
						objs.Clear();
						break;
					case "~":
						// General sibling selector
						objs.Clear();
						break;
					}// switch (selector_order.joint)
				}//for slist
				// match point
				if (0 < next_list.Count) {
					// Reached only when every step matched; keeps the largest point across
					// alternatives.
					int npoint = slist.point;
					if (point < npoint) point = npoint;
				}
			}
			
			return point;
		}
		
		/// <summary>
		/// Serializes the node and its subtree as XML. Attributes with null values are written as
		/// bare names, and nodes without children markup use the self-closing form.
		/// </summary>
		public override string ToString()
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder();

			builder.Append("<");
			builder.Append(tagName);
			
			if (attributes != null && 0 < attributes.Count) {
				foreach (string attr_key in attributes.Keys) {
					builder.Append(" ");
					string attr_val = attributes[attr_key];
					// SecurityElement.Escape replaces <, >, &, " and ' with XML entities so keys
					// and values cannot break the markup.
					builder.Append(System.Security.SecurityElement.Escape(attr_key));
					if (attr_val != null) {
						builder.Append("=\"");
						builder.Append(System.Security.SecurityElement.Escape(attr_val));
						builder.Append("\"");
					}
				}
			}
			string inner_xml = ToStringChildren();
			if (string.IsNullOrEmpty(inner_xml)) {
				builder.Append(" />");
				
			} else {
				builder.Append(">");
				builder.Append(inner_xml);
				builder.Append("</");
				builder.Append(tagName);
				builder.Append(">");
			}
			return builder.ToString();
		}
		
		/// <summary>
		/// Concatenates children's ToString in childNodes order; overridable so a subclass can emit
		/// other inner content.
		/// </summary>
		protected virtual string ToStringChildren()
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder();

			foreach (DomNode child in childNodes) {
				builder.Append(child.ToString());
			}
			return builder.ToString();
		}
		
		/// <summary>
		/// Size changes rebuild and rescale the quad mesh.
		/// </summary>
		protected virtual void OnSize()
		{
			CreateLayoutMesh();
		}
		
		protected virtual void OnReDraw()
		{
			ReTexture();
		}
		
		Renderer _rend;
		/// <summary>
		/// Fetches the Renderer lazily and refetches after it is destroyed, because Unity's bool
		/// conversion is false for destroyed objects.
		/// </summary>
		protected virtual Renderer rend
		{
			get{
				if (!_rend)
					_rend = renderer;
				return _rend;
			}
		}
		
		/// <summary>
		/// Follows the cached visible value, which inherits from ancestors.
		/// </summary>
		protected virtual void OnReVisible()
		{
			if (rend) rend.enabled = visible;
		}

		// build texture
		protected virtual void ReTexture()
		{
			// Nothing changes unless a texture style resolves to texture info. Then a MeshRenderer
			// with the default material is ensured and the UVs and material are set from that
			// info.
			StyleValueFile texture = GetStyle("texture") as StyleValueFile;
			if (texture) {
				File img_path = (File)texture;
				File.TextureInfo tinfo = img_path.texture;
				if (tinfo) {
					// build material holder
					CreateLayoutRenderer();
					SetTextureInfo(tinfo);
				}
			}
		}

		/// <summary>
		/// An existing collider is destroyed before the new one is added. Both kinds are convex or
		/// box triggers and get DomTouchSide attached; a missing or None style only removes an
		/// existing collider.
		/// </summary>
		protected virtual void ReCollider()
		{
			StyleValueCollider collider_t = GetStyle("collider") as StyleValueCollider;
			if (collider_t && (StyleValueCollider.Collider)collider_t != StyleValueCollider.Collider.None) {
				switch ((StyleValueCollider.Collider)collider_t) {
				case StyleValueCollider.Collider.Mesh:{
					// remove another collider
					if (collider != null)
						GameObject.Destroy(collider);
					
					// attach collider
					MeshCollider comp = gameObject.AddComponent<MeshCollider>();
					// Shares the node's quad mesh, so the collider has the same shape as what is
					// drawn.
					comp.sharedMesh = MeshHelper.Attach(this).mesh;
					comp.isTrigger = true;
					comp.convex = true;

					DomTouchSide.Attach(this);
					break;
				}
				case StyleValueCollider.Collider.Box:{
					// remove another collider
					if (collider != null)
						GameObject.Destroy(collider);
					
					// attach collider
					BoxCollider comp = gameObject.AddComponent<BoxCollider>();
					comp.isTrigger = true;
					Vector3 size = cache.size;
					// The quad spans x from 0 to width and y from 0 to -height, so the box is
					// centered at half size with y and z negated; size (4,2,1) gives center
					// (2,-1,-0.5).
					comp.size = size;
					// collider size is reflected from center
					comp.center = new Vector3(size.x, -size.y, -size.z)/2;

					DomTouchSide.Attach(this);
					break;
				}}
			} else if (collider) {
				GameObject.Destroy(collider);
			}
		}
		
		/// <summary>
		/// Absolute nodes are placed by top/right/bottom/left/far/near inside the parent. Static
		/// nodes follow the last laid-out sibling according to the parent's layout. Both then get
		/// the parent's scroll offset applied according to this node's scroll mode.
		/// </summary>
		protected virtual void OnRePosition()
		{
			// calc position
			Vector3 position = Vector3.zero;
			if (cache.parent != null) {
				bool absolute_t = cache.absolute;
				Vector3 parent_size = cache.parent.cache.size;
				Vector3 size = cache.size;
				StyleValue spaced = null;
				// Left wins over right, top over bottom and far over near; each value is resolved
				// against the parent's size on that axis and the zoom.
				if (absolute_t) {
					// set absolute
					float pos_x = 0;
					float pos_y = 0;
					float pos_z = 0;
					spaced = cache.left;
					if (spaced) {
						pos_x = spaced.Get(parent_size.x, zoom);
					} else {
						// right is measured from the parent's far edge: parent width 10, right 2
						// and width 3 give x = 10 - 2 - 3 = 5.
						spaced = cache.right;
						if (spaced)
							pos_x = parent_size.x - spaced.Get(parent_size.x, zoom) - size.x;
					}
					
					spaced = cache.top;
					if (spaced) {
						pos_y = spaced.Get(parent_size.y, zoom);
					} else {
						spaced = cache.bottom;
						if (spaced)
							pos_y = parent_size.y - spaced.Get(parent_size.y, zoom) - size.y;
					}
					
					spaced = cache.far;
					if (spaced) {
						pos_z = spaced.Get(parent_size.z, zoom);
					} else {
						spaced = cache.near;
						if (spaced)
							pos_z = parent_size.z - spaced.Get(parent_size.z, zoom) - size.z;
					}
					
					// Down and far are negative local axes, so y and z are flipped.
					position = new Vector3(pos_x, -pos_y, -pos_z);

				} else {
					// set static
					StyleValueLayout.Layout parent_layout = parentLayout;
					// Without a previous laid-out sibling, prev_size stays zero and layout starts
					// at the parent's origin.
					Vector3 prev_size = Vector3.zero;
					DomNode prev_node = cache.parent.lastRendererdChild;
					if (prev_node != null) {
						// layout position to layout
						prev_size = prev_node.cache.spacedSize;
						// Starts from where the previous sibling actually sits, so its position
						// must already be final for this frame.
						position = prev_node.transform.localPosition;
						if (cache.parent != null) {
							// Undoes the scroll shift applied at the end of this method, giving an
							// unscrolled position to lay out from.
							switch (cache.scroll) {
							case StyleValueScroll.Scroll.None:
								position -= cache.parent.scrollVec;
								break;
							case StyleValueScroll.Scroll.Reverse:
								position += cache.parent.scrollVec;
								break;
							case StyleValueScroll.Scroll.Fix:
								break;
							}
						}
						
						// Strips the previous sibling's leading spaces so position is its box
						// origin before its spaced size is added.
						spaced = prev_node.cache.space_left;
						if (spaced)
							position.x -= spaced.Get(parent_size.x, zoom);
						spaced = prev_node.cache.space_top;
						if (spaced)
							position.y += spaced.Get(parent_size.y, zoom);
						spaced = prev_node.cache.space_far;
						if (spaced)
							position.z += spaced.Get(parent_size.z, zoom);
					}
					
					// Horizontal keeps a single row and Vertical a single column, both zeroing the
					// other axes. Grid advances along x and wraps to a new row.
					switch (parent_layout) {
					case StyleValueLayout.Layout.Horizontal:
						position.x += prev_size.x;
						position.y = 0;
						position.z = 0;
						break;
						
					case StyleValueLayout.Layout.Vertical:
						position.x = 0;
						position.y -= prev_size.y;
						position.z = 0;
						break;
						
					// Example: parent width 10, previous sibling at x 0 with spaced width 6, this
					// width 5: x becomes 6, and 6+5 = 11 > 10, so x resets to 0 and y drops by the
					// previous spaced height.
					case StyleValueLayout.Layout.Grid:
						position.x += prev_size.x;
						if (parent_size.x < (position.x + size.x)) {
							position.x = 0;
							position.y -= prev_size.y;
						}
						position.z = 0;
						break;
					}
					
					// In static layout these act as relative offsets from the computed slot; left
					// and top push right and down, while right and bottom pull back.
					spaced = cache.left;
					if (spaced) {
						position.x += spaced.Get(parent_size.x, zoom);
					} else {
						spaced = cache.right;
						if (spaced)
							position.x -= spaced.Get(parent_size.x, zoom);
					}
					
					spaced = cache.top;
					if (spaced) {
						position.y -= spaced.Get(parent_size.y, zoom);
					} else {
						spaced = cache.bottom;
						if (spaced)
							position.y += spaced.Get(parent_size.y, zoom);
					}
					
					spaced = cache.far;
					if (spaced) {
						position.z -= spaced.Get(parent_size.z, zoom);
					} else {
						spaced = cache.near;
						if (spaced)
							position.z += spaced.Get(parent_size.z, zoom);
					}
					
					// add space
					spaced = cache.space_left;
					if (spaced)
						position.x += spaced.Get(parent_size.x, zoom);
					spaced = cache.space_top;
					if (spaced)
						position.y -= spaced.Get(parent_size.y, zoom);
					spaced = cache.space_far;
					if (spaced)
						position.z -= spaced.Get(parent_size.z, zoom);
				}
			}
			
			// None moves the node with the parent's scrollVec, Reverse moves it the other way and
			// Fix ignores scrolling.
			if (cache.parent != null) {
				switch (cache.scroll) {
				case StyleValueScroll.Scroll.None:
					position += cache.parent.scrollVec;
					break;
				case StyleValueScroll.Scroll.Reverse:
					position -= cache.parent.scrollVec;
					break;
				case StyleValueScroll.Scroll.Fix:
					break;
				}
			}
			
			transform.localPosition = position;
		}
		
		/// <summary>
		/// Writes one color into every vertex: texture-color, or white, with its alpha multiplied
		/// by the cached inherited opacity.
		/// </summary>
		protected virtual void ReColor()
		{
			float opacity = cache.opacity;
			StyleValueColor color = GetStyle("texture-color") as StyleValueColor;
			Color clr = Color.white;
			if (color) clr = (WebColor)color;
			// Example: a color with alpha 1 under a cumulative opacity of 0.5 ends with alpha 0.5.
			clr.a *= opacity;
			
			MeshHelper helper = MeshHelper.Attach(this);
			Mesh mesh = helper.mesh;
			if (mesh) {
				Color[] colors = mesh.colors;
				for (int i = 0; i < colors.Length; i++) {
					colors[i] = clr;
				}
				mesh.colors = colors;
			}
		}
		
		/// <summary>
		/// Reads the cached existence value, so a style change takes effect only after
		/// ClearExistence or a new Cache.
		/// </summary>
		protected virtual void ReExistence()
		{
			if (cache.existence) {
				if (!gameObject.activeSelf) 
					gameObject.SetActive(true);
			} else {
				if (gameObject.activeSelf) 
					gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Applies existence immediately, because Update, and so ReDraw, does not run on an
		/// inactive GameObject.
		/// </summary>
		public void SendRedraw(Redraw redraw)
		{
			this.redraw |= redraw;
			ReExistence();
		}
		
		/// <summary>
		/// Starts as All so each new node does a full redraw on its first Update.
		/// </summary>
		protected Redraw redraw = Redraw.All;
		/// <summary>
		/// Reset by this node's ReDraw; each existing, non-absolute child sets it when it finishes
		/// redrawing, and the next child positions itself after it.
		/// </summary>
		protected DomNode lastRendererdChild = null;
		
		/// <summary>
		/// Step order matters. The cache is rebuilt first so later steps read fresh values. The
		/// mesh is sized before texturing and coloring. Position comes after size because it reads
		/// cached sizes.
		/// </summary>
		protected virtual void ReDraw()
		{
			lastRendererdChild = null;
			
			// Cache replaces the whole Cache, dropping every memoized value including the parent
			// link.
			if ((redraw & Redraw.Cache) != 0) ReCache();
			
			// Opacity and order depend on the parent's cached values, so their own memo must be
			// dropped when those change.
			if ((redraw & Redraw.Opacity) != 0) cache.ClearOpacity();
			if ((redraw & Redraw.Order) != 0) cache.ClearOrder();
			
			if ((redraw & Redraw.Size) != 0) OnSize();
			if ((redraw & Redraw.Draw) != 0) OnReDraw();
			// The mesh colors are rewritten on Draw too, because texture work may follow a mesh
			// rebuild that reset them to white.
			if ((redraw & (Redraw.Color | Redraw.Draw | Redraw.Opacity)) != 0) ReColor();
			if ((redraw & Redraw.Position) != 0) OnRePosition();
			if ((redraw & Redraw.Collider) != 0) ReCollider();
			if ((redraw & Redraw.Visible) != 0) OnReVisible();
			if ((redraw & Redraw.Layer) != 0) {
				StyleValueLayer layer = GetStyle("layer") as StyleValueLayer;
				if (layer) {
					gameObject.layer = (int)layer;
				}
			}

			// The whole flag set is passed down, not only the triggering bit. A changed scrollVec
			// also adds Position so children move with it; Cache, Opacity and Order changes reach
			// every child.
			if (old_scroll != scrollVec) {
				redraw |= Redraw.Position;
				foreach (DomNode child in childNodes) {
					child.SendRedraw(redraw);
				}
				old_scroll = scrollVec;

			} else if ((redraw & Redraw.Cache) != 0) {
				foreach (DomNode child in childNodes) {
					child.SendRedraw(redraw);
				}

			} else if ((redraw & (Redraw.Opacity | Redraw.Order)) != 0) {
				foreach (DomNode child in childNodes) {
					child.SendRedraw(redraw);
				}
			}			
			// Cleared after propagation so children received the full set.
			redraw = Redraw.None;
			
			// new value
			if (rend && old_order != (int)cache.order)
				old_order = rend.sortingOrder = (int)cache.order;
			
			// Registers this node as the one its next sibling lays out after; absolute and
			// non-existent nodes take no part in the flow.
			if (cache.parent && cache.existence && !cache.absolute)
				cache.parent.lastRendererdChild = this;
		}
		
		/// <summary>
		/// Runs every frame, but ReDraw does little beyond the sorting and lastRendererdChild
		/// bookkeeping when no flags are set.
		/// </summary>
		protected void Update()
		{
			ReDraw();
		}
		
		/// <summary>
		/// Creates a bare GameObject holding a DomNode; CreateChild parents it and calls SetNode
		/// afterwards.
		/// </summary>
		public static DomNode Create()
		{
			GameObject go = new GameObject();
			return go.AddComponent<DomNode>();
		}
		
		/// <summary>
		/// Rebuilds this node from an XML element. Old children are destroyed, and tag, name and
		/// attributes are taken from the element. The document CSS is attached, then one child is
		/// created per XML child node. It needs a parent transform and a reachable document.
		/// </summary>
		public virtual void SetNode(XmlNode node)
		{
			foreach (DomNode remove_child in childNodes) {
				DestroyImmediate(remove_child.gameObject);
			}
			// Inherits the parent's layer; a node with no parent transform would throw here.
			gameObject.layer = transform.parent.gameObject.layer;
			
			// var clear
			ReCache();
			if (cache.parent) 
				cache.parent._childNodes = null;
			
			tagName = node.Name;
			name = node.Name;
			attributes = new Attributes(this);
			
			// set attribute
			XmlAttributeCollection attrs = node.Attributes;
			if (attrs != null) {
				foreach (XmlAttribute attr in attrs) {
					attributes[attr.Name] = attr.Value;
				}
			}
			
			// Runs before the children exist, so each child attaches CSS itself during its own
			// SetNode.
			AttachCss(document.css);
			if (node.HasChildNodes) {
				XmlNodeList child_nodes = node.ChildNodes;
				for (int ii = 0; ii < child_nodes.Count; ii++) {
					XmlNode child = child_nodes[ii];
					DomNode child_node = CreateChild(child);
				}
			}
		}

		/// <summary>
		/// Copies DOM state that Instantiate does not set up: document, tag, attributes, owner
		/// styles and data entries. It then recurses pairwise into children, so this node must have
		/// at least as many DOM children as the source, as a clone from AppendClone does.
		/// </summary>
		public virtual void CopyProperty(DomNode node)
		{
			// var clear
			ReCache();
			if (cache.parent) 
				cache.parent._childNodes = null;

			_document = node.document;
			tagName = node.tagName;
			attributes = new Attributes(this);
			attributes.Copy(node.attributes);

			if (ownerStyles == null)
				ownerStyles = new Styles(this);
			ownerStyles.Copy(node.ownerStyles);

			if (node.datas != null) {
				if (datas == null)
					datas = new Dictionary<string, object>();
				foreach (var ele in node.datas) {
					datas[ele.Key] = ele.Value;
				}
			}
			
			if (node.HasChildNodes) {
				NodeList this_childs = node.childNodes;
				NodeList dest_childs = childNodes;

				for (int ii = 0; ii < this_childs.Count; ii++) {
					DomNode this_child = this_childs[ii];

					// Children are paired by index, relying on the clone keeping the source's
					// child order.
					DomNode create = dest_childs[ii];
					create.CopyProperty(this_child);
				}
			}
		}
		
		/// <summary>
		/// Parses a stylesheet once per file and reuses it for later links to the same file.
		/// </summary>
		static Css GetCacheCss(File file)
		{
			Css css = null;
			if (cache_csses.TryGetValue(file, out css)) {
				return css;
			}

			css = new Css(file);
			// Files with a fragment are parsed every time and never stored.
			if (string.IsNullOrEmpty(file.fragment))
				cache_csses[file] = css;
			return css;
		}
		
		/// <summary>
		/// Maps an XML node to a new child. primitive, text and img get their own subclasses, and
		/// any other element a plain DomNode. style and link only add CSS to the document.
		/// Non-element nodes yield null.
		/// </summary>
		protected DomNode CreateChild(XmlNode child)
		{
			DomNode child_node = null;
			switch (child.NodeType) {
			case XmlNodeType.Element:{
				switch (child.Name) {
				case "primitive":
					child_node = DomPrimitive.Create();
					break;
				case "prefab":
					child_node = DomNode.Create();
					break;
				case "text":
					child_node = DomText.Create();
					break;
				case "img":
					child_node = DomImage.Create();
					break;
				// Inline CSS is parsed relative to this node's document URI so relative paths
				// inside it resolve against that URI.
				case "style":
					document.AddCss(new Css(documentURI, child.InnerText));
					break;
				case "link":
					XmlElement xml_elm = child as XmlElement;
					// rel is compared case-insensitively via ToLower; the link is used only with
					// both rel="stylesheet" and an href.
					if (xml_elm.HasAttribute("rel") && xml_elm.Attributes["rel"].Value.ToLower() == "stylesheet" &&
						xml_elm.HasAttribute("href")) {
						string css_path_c = xml_elm.GetAttribute("href");
						if (css_path_c != null) {
							File css_path = new File(documentURI, css_path_c);
							document.AddCss(GetCacheCss(css_path));
						}
					}
					break;
				default:
					child_node = DomNode.Create();
					break;
				}
				break;
			}}
			
			if (child_node != null) {
				child_node.transform.parent = transform;
				// Local rotation is reset so the child faces the same way as its parent.
				child_node.transform.localEulerAngles = Vector3.zero;
				child_node.SetNode(child);
			}
			
			return child_node;
		}

		/// <summary>
		/// Ensures a MeshRenderer and resets it to the shared untextured material; SetTextureInfo
		/// may replace that material afterwards.
		/// </summary>
		protected void CreateLayoutRenderer()
		{
			MeshRenderer ren = GetComponent<MeshRenderer>();
			if (!ren) ren = gameObject.AddComponent<MeshRenderer>();
			_rend = ren;
			rend.sharedMaterial = DefaultMaterial;
		}
		
		/// <summary>
		/// Builds a unit quad and scales it to the cached size with z kept at 1.
		/// </summary>
		protected void CreateLayoutMesh()
		{
			MeshFilter mfilter = GetComponent<MeshFilter>();
			if (!mfilter) mfilter = gameObject.AddComponent<MeshFilter>();
			// Reading MeshFilter.mesh gives this object its own mesh instance, so editing it
			// leaves other objects untouched.
			Mesh mesh = mfilter.mesh;
			
			// inparticle
			bool in_particle = mesh.vertexCount == 4;
			
			// make new vertices
			Vector3[] vertices = new Vector3[4];
			// Corners run from the origin right and down, to (1,-1), matching the downward layout
			// where children move toward negative y. A mesh that already has four vertices keeps
			// its triangles, normals, uv and colors.
			vertices[0] = new Vector3(0, 0, 0);//h,v,z
			vertices[1] = new Vector3(1, 0, 0);
			vertices[2] = new Vector3(1, -1, 0);
			vertices[3] = new Vector3(0, -1, 0);
			mesh.vertices = vertices;
			
			if (!in_particle) {
				// make new triangle
				int[] triangles = new int[6];
				triangles[0] = 0; triangles[1] = 1; triangles[2] = 3;
				triangles[3] = 1; triangles[4] = 2; triangles[5] = 3;
				mesh.triangles = triangles;
				
				// make new normal
				Vector3[] normals = new Vector3[4];
				normals[0] = normals[1] = normals[2] = normals[3] = -Vector3.forward;
				mesh.normals = normals;
				
				// make new texture
				Vector2[] uv = new Vector2[4];
				// The top-left vertex takes the texture's top-left, v=1, so images appear upright.
				uv[0] = new Vector2(0, 1);
				uv[1] = new Vector2(1, 1);
				uv[2] = new Vector2(1, 0);
				uv[3] = new Vector2(0, 0);
				
				// make new color
				Color[] colors = new Color[4] { Color.white, Color.white, Color.white, Color.white };
				mesh.colors = colors;

				// Marked dynamic because colors and uv are rewritten on later redraws.
				mesh.MarkDynamic();
			}

			mfilter.mesh = mesh;
			
			MeshHelper helper = MeshHelper.Attach(this);
			Vector3 size = cache.size;
			helper.Scale(new Vector3(size.x, size.y, 1));
		}

		/// <summary>
		/// Maps the texture-info rect onto the quad corners. For rect (0.5, 0, 0.5, 0.5), vertex 0
		/// gets (0.5, 0.5) and vertex 2 gets (1, 0).
		/// </summary>
		protected void SetTextureInfo(File.TextureInfo tinfo)
		{
			Rect rect = tinfo.rect;
			Vector2[] uv = new Vector2[4]; 
			uv[0] = new Vector2(rect.x, rect.y + rect.height);
			uv[1] = new Vector2(rect.x + rect.width, rect.y + rect.height);
			uv[2] = new Vector2(rect.x + rect.width, rect.y);
			uv[3] = new Vector2(rect.x, rect.y);

			MeshHelper helper = MeshHelper.Attach(this);
			helper.mesh.uv = uv;
			
			Material mtl = GetMaterialFromTexture((Texture)tinfo);
			rend.sharedMaterial = mtl;
		}
		
		/// <summary>
		/// Created on first use, or again once destroyed, from the same shader
		/// GetMaterialFromTexture uses.
		/// </summary>
		public static Material DefaultMaterial
		{
			get{
				if (!_defalut_material) {
					Shader shader = Resources.Load<Shader>("XmlLayout/Unlit-Transparent-Color");
					_defalut_material = new Material(shader);
				}
				return _defalut_material;
			}
		}

		/// <summary>
		/// Nodes sharing a texture share one material while it is alive; otherwise a new one is
		/// built and replaces the stale cache entry.
		/// </summary>
		public static Material GetMaterialFromTexture(Texture texture)
		{
			Material ret = null;
			WeakReference weak = null;
			if (cache_materials.TryGetValue(texture, out weak) && weak.IsAlive) {
				Material cached = (Material)weak.Target;
				if (cached) {
					ret = cached;
				}
			}
			if (ret) {
				return ret;
			}
			
			ret = new Material(Resources.Load<Shader>("XmlLayout/Unlit-Transparent-Color"));
			ret.mainTexture = texture;
			
			cache_materials[texture] = new WeakReference(ret);
			
			return ret;
		}

		/// <summary>
		/// Inline styles from attributes win over styles attached from CSS; returns null when
		/// neither set the key.
		/// </summary>
		public StyleValue GetStyle(string key)
		{
			StyleValue ret = null;
			ret = innerStyles[key];
			if (ret) {
				return ret;
			}
			if (ownerStyles != null) {
				ret = ownerStyles[key];
			}
			if (ret) {
				return ret;
			}
			return null;
		}
		
		/// <summary>
		/// Read and written through the document, so every node in one document shares the same
		/// zoom.
		/// </summary>
		public virtual float zoom
		{
			get{
				return document.zoom;
			}
			set{
				document.zoom = value;
			}
		}
		
		/// <summary>
		/// Replaces every memoized value at once; SetNode, CopyProperty and the Cache flag in
		/// ReDraw call it.
		/// </summary>
		protected void ReCache()
		{
			cache = new Cache(this);
		}
		
		/// <summary>
		/// Like previousSibling, but skips siblings that are absolute or not existing, giving the
		/// node that static flow would follow.
		/// </summary>
		public DomNode previousExistence
		{
			get{
				if (cache.parent != null) {
					DomNode lastChild = null;
					Transform parent_tr = cache.parent.transform;
					int chd_ln = parent_tr.childCount;
					for (int ii = 0; ii < chd_ln; ii++) {
						Transform child = parent_tr.GetChild(ii);
						DomNode seek = child.GetComponent<DomNode>();
						if (seek != null) {
							if (seek == this)
								return lastChild;
							
							if (seek.cache.existence && !seek.cache.absolute)
								lastChild = seek;
						}
					}
				}
				return null;
			}
		}
		
		/// <summary>
		/// additional-order is resolved against the parent's cached order, or 0 for a root; without
		/// the style the value is 0. Cache.order then adds the parent order plus one.
		/// </summary>
		public virtual float order
		{
			get{
				StyleValuePer added_order = GetStyle("additional-order") as StyleValuePer;
				if (added_order) {
					if (cache.parent != null) {
						return added_order.Get(cache.parent.cache.order);
					}
					return added_order.Get(0.0f);
				}
				return 0;
			}
		}
		
		/// <summary>
		/// An explicit width resolves against the parent's width, and Greedy takes the parent width
		/// whole. Without it the node fills the parent's width minus its own horizontal spaces.
		/// With no parent, the renderer bounds are used.
		/// </summary>
		public virtual float width
		{
			get{
				StyleValueSize width = GetStyle("width") as StyleValueSize;
				if (width) {
					switch (width.greed) {
					case StyleValueSize.Greed.None:
						return width.Get(cache.parent.cache.size.x, zoom);
					case StyleValueSize.Greed.Greedy:
						return cache.parent.cache.size.x;
					}
				}
				
				// Example: parent width 10 with space-left 1 and space-right 1 leaves 8.
				if (cache.parent != null) {
					float pwidth = cache.parent.cache.size.x;
					float st_width = pwidth;

					StyleValue spaced = cache.space_left;
					if (spaced)
						st_width -= spaced.Get(pwidth, zoom);

					spaced = cache.space_right;
					if (spaced)
						st_width -= spaced.Get(pwidth, zoom);

					{
						// text space is 100 % fit
						StyleValue pos_left = cache.left;
						StyleValue pos_right = cache.right;
						// left and right are both subtracted only when both are set, and they
						// resolve against the already reduced width, not the parent's.
						if (pos_left && pos_right) {
							float left = pos_left.Get(st_width, zoom);
							float right = pos_right.Get(st_width, zoom);
							st_width -= left + right;
						}
					}

					return st_width;
				}
				
				return bounds.size.x;
			}
		}
		
		/// <summary>
		/// Same rules as width on y, using height, space-top, space-bottom, top and bottom.
		/// </summary>
		public virtual float height
		{
			get{
				StyleValueSize height = GetStyle("height") as StyleValueSize;
				if (height) {
					switch (height.greed) {
					case StyleValueSize.Greed.None:
						return height.Get(cache.parent.cache.size.y, zoom);
					case StyleValueSize.Greed.Greedy:
						return cache.parent.cache.size.y;
					}
				}
				
				if (cache.parent != null) {
					float pheight = cache.parent.cache.size.y;
					float st_height = pheight;
					
					StyleValue spaced = cache.space_top;
					if (spaced)
						st_height -= spaced.Get(pheight, zoom);
					
					spaced = cache.space_bottom;
					if (spaced)
						st_height -= spaced.Get(pheight, zoom);
					
					{
						// text space is 100 % fit
						StyleValue pos_top = cache.top;
						StyleValue pos_bottom = cache.bottom;
						if (pos_top && pos_bottom) {
							float top = pos_top.Get(st_height, zoom);
							float bottom = pos_bottom.Get(st_height, zoom);
							st_height -= top + bottom;
						}
					}
					
					return st_height;
				}
				
				return bounds.size.y;
			}
		}
		
		/// <summary>
		/// Same rules as width on z, using length, space-far, space-near, far and near.
		/// </summary>
		public virtual float length
		{
			get{
				StyleValueSize length = GetStyle("length") as StyleValueSize;
				if (length) {
					switch (length.greed) {
					case StyleValueSize.Greed.None:
						return length.Get(cache.parent.cache.size.z, zoom);
					case StyleValueSize.Greed.Greedy:
						return cache.parent.cache.size.z;
					}
				}
				
				if (cache.parent != null) {
					float plength = cache.parent.cache.size.z;
					float st_length = plength;
					
					StyleValue spaced = cache.space_far;
					if (spaced)
						st_length -= spaced.Get(plength, zoom);
					
					spaced = cache.space_near;
					if (spaced)
						st_length -= spaced.Get(plength, zoom);
					
					{
						// text space is 100 % fit
						StyleValue pos_far = cache.far;
						StyleValue pos_near = cache.near;
						if (pos_far && pos_near) {
							float far = pos_far.Get(st_length, zoom);
							float near = pos_near.Get(st_length, zoom);
							st_length -= far + near;
						}
					}
					
					return st_length;
				}
				
				return bounds.size.z;
			}
		}
		
		/// <summary>
		/// Cache.size memoizes this, and most layout code reads that copy.
		/// </summary>
		public virtual Vector3 size
		{
			get{
				return new Vector3(width, height, length);
			}
		}
		
		/// <summary>
		/// Own size plus all six spaces resolved against the parent's size. Width 5 with space-left
		/// 1 and space-right 2 gives 8.
		/// </summary>
		public virtual Vector3 spacedSize
		{
			get {
				Vector3 parent_size = Vector3.zero;
				if (cache.parent)
					parent_size = cache.parent.cache.size;
				
				Vector3 hsize = cache.size;
				StyleValue space_l = cache.space_left;
				StyleValue space_r = cache.space_right;
				StyleValue space_t = cache.space_top;
				StyleValue space_b = cache.space_bottom;
				StyleValue space_f = cache.space_far;
				StyleValue space_n = cache.space_near;

				if (space_l) hsize.x += space_l.Get(parent_size.x, zoom);
				if (space_r) hsize.x += space_r.Get(parent_size.x, zoom);
				if (space_t) hsize.y += space_t.Get(parent_size.y, zoom);
				if (space_b) hsize.y += space_b.Get(parent_size.y, zoom);
				if (space_f) hsize.z += space_f.Get(parent_size.z, zoom);
				if (space_n) hsize.z += space_n.Get(parent_size.z, zoom);
				return hsize;
			}
		}
		
		/// <summary>
		/// The far corner reached by the last laid-out child: its box origin, with y and z flipped
		/// to positive, plus its spaced size and this node's scrollVec. A child at y -3 with
		/// space-top 1 and spaced height 2 gives 4.
		/// </summary>
		public virtual Vector3 innserSizeAtLast
		{
			get{
				if (!HasChildNodes) return Vector3.zero;
				
				DomNode child = lastRendererdChild;
				if (!child) return Vector3.zero;
				
				Vector3 parent_size = cache.size;
				Vector3 child_size = child.cache.spacedSize;
				Vector3 child_pos = child.transform.localPosition;
				
				// inverse marge
				StyleValue spaced = child.cache.space_left;
				if (spaced) child_pos.x -= spaced.Get(parent_size.x, zoom);
				spaced = child.cache.space_top;
				if (spaced) child_pos.y += spaced.Get(parent_size.y, zoom);
				spaced = child.cache.space_far;
				if (spaced) child_pos.z += spaced.Get(parent_size.z, zoom);
				
				return new Vector3(child_pos.x, -child_pos.y, -child_pos.z) + child_size + scrollVec;
			}
		}
		
		/// <summary>
		/// Offset from a node's box origin to where its content starts; x grows and y, z shrink
		/// because of the downward axes.
		/// </summary>
		public virtual Vector3 spacedPos
		{
			get{
				Vector3 ret = Vector3.zero;
				
				Vector3 parent_size = Vector3.zero;
				if (parent)
					parent_size = parent.cache.size;
			
				StyleValue spaced = cache.space_left;
				if (spaced)	ret.x += spaced.Get(parent_size.x, zoom);
				spaced = cache.space_top;
				if (spaced)	ret.y -= spaced.Get(parent_size.y, zoom);
				spaced = cache.space_far;
				if (spaced)	ret.z -= spaced.Get(parent_size.z, zoom);
				
				return ret;
			}
		}
		
		/// <summary>
		/// Roots behave as if inside a Grid.
		/// </summary>
		public StyleValueLayout.Layout parentLayout
		{
			get{
				if (cache.parent) {
					return cache.parent.cache.layout;
				}
				return StyleValueLayout.Layout.Grid;
			}
		}
		
		public StyleValueLayout.Layout layout
		{
			get{
				StyleValueLayout layout = GetStyle("layout") as StyleValueLayout;
				if (layout) {
					return (StyleValueLayout.Layout)layout;
				}
				return StyleValueLayout.Layout.Grid;
			}
		}
		
		/// <summary>
		/// Only the Nil value hides a node; any other value or no style keeps it.
		/// </summary>
		public bool existence
		{
			get{
				StyleValueExistence existence = GetStyle("existence") as StyleValueExistence;
				if (existence && (StyleValueExistence.Existence)existence == StyleValueExistence.Existence.Nil) {
					return false;
				}
				return true;
			}
		}
		
		/// <summary>
		/// True only for the Absolute position value; every other value uses static flow.
		/// </summary>
		public bool absolute
		{
			get{
				StyleValuePosition position = GetStyle("position") as StyleValuePosition;
				if (position && (StyleValuePosition.Position)position == StyleValuePosition.Position.Absolute) {
					return true;
				}
				return false;
			}
		}
		
		public StyleValueScroll.Scroll scroll
		{
			get{
				StyleValueScroll scroll = GetStyle("scroll") as StyleValueScroll;
				if (scroll) {
					return (StyleValueScroll.Scroll)scroll;
				}
				return StyleValueScroll.Scroll.None;
			}
		}
		
		/// <summary>
		/// Inherited up the ancestor chain; a root without font-family asks the document for
		/// "arial".
		/// </summary>
		public Font font
		{
			get{
				StyleValueFontFamily fontfamily = GetStyle("font-family") as StyleValueFontFamily;
				if (!fontfamily) {
					if (cache.parent != null) {
						return cache.parent.font;
					}
					return document.GetFont("arial");
				}
				return document.GetFont((string)fontfamily);
			}
		}
		
		/// <summary>
		/// Inherited from ancestors; a root without the style falls back to white.
		/// </summary>
		public WebColor characterColor
		{
			get{
				StyleValueColor character_color = GetStyle("character-color") as StyleValueColor;
				if (!character_color) {
					if (cache.parent != null) {
						return cache.parent.characterColor;
					}
					return WebColor.Parse("white");
				}
				return (WebColor)character_color;
			}
		}
		
		/// <summary>
		/// Inherited from ancestors with default 1.0, but resolved against the height of the node
		/// that declares it.
		/// </summary>
		public float characterHeight
		{
			get{
				StyleValue character_size = GetStyle("character-height");
				if (!character_size) {
					if (cache.parent != null) {
						return cache.parent.characterHeight;
					}
					return 1.0f;
				}
				return character_size.Get(cache.size.y, zoom);
			}
		}
		
		/// <summary>
		/// Inherited like characterHeight, with default 0.
		/// </summary>
		public float characterLineSpacing
		{
			get{
				StyleValue character_size = GetStyle("character-line-spacing");
				if (!character_size) {
					if (cache.parent != null) {
						return cache.parent.characterLineSpacing;
					}
					return 0.0f;
				}
				return character_size.Get(cache.size.y, zoom);
			}
		}
		
		/// <summary>
		/// Inherited from ancestors with default 16; the style's float is rounded to the nearest
		/// integer.
		/// </summary>
		public int fontSize
		{
			get{
				StyleValueM font_size = GetStyle("font-size") as StyleValueM;
				if (!font_size) {
					if (cache.parent != null) {
						return cache.parent.fontSize;
					}
					return 16;
				}
				return Mathf.RoundToInt(font_size.fval);
			}
		}
		
		/// <summary>
		/// Without a style, the parent's cached visibility is inherited; otherwise only Hidden
		/// hides.
		/// </summary>
		public bool visible
		{
			get{
				StyleValueVisibility visibility_t = GetStyle("visibility") as StyleValueVisibility;
				if (!visibility_t) {
					if (cache.parent != null) {
						return cache.parent.cache.visible;
					}
					return true;
				}
				return (visibility_t.visibility != StyleValueVisibility.Visibility.Hidden);
			}
		}
		
		/// <summary>
		/// Multiplies down the chain: a parent at 0.5 and its own 0.4 give 0.2, and that product is
		/// what the parent's children then inherit.
		/// </summary>
		public float opacity
		{
			get{
				StyleValuePer opacity_t = GetStyle("opacity") as StyleValuePer;
				float val = 1;
				if (opacity_t) {
					val = opacity_t.fval;
				}
				if (cache.parent != null) {
					return cache.parent.cache.opacity * val;
				}
				return val;
			}
		}
		
		/// <summary>
		/// Zero-sized bounds when no renderer is attached, so width, height and length fall to 0
		/// for a root without one.
		/// </summary>
		public Bounds bounds
		{
			get{
				if (renderer != null) {
					return renderer.bounds;
				}
				return new Bounds(Vector3.zero, Vector3.zero);
			}
		}
	}
}
