/*
 * Word-wraps rich text into a TextMesh to a fixed width and scrolls it inside a masked area,
 * driving a child ScrollBar. WrapText parses the text into a tree of tag and text nodes. NextRich
 * then walks that tree, measures each letter by rendering it through the same TextMesh, and
 * inserts a line break wherever a line would pass size.x. Update scrolls on a sine wave and passes
 * the offset and mask bounds to the shader through a property block.
 */
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class ScrollText : MonoBehaviour {
	
	/// <summary>
	/// Parse tree node: tag_type 0 is the root, 1 a tag whose text is the full opening tag and tag
	/// its name, and 2 a run of plain letters.
	/// </summary>
	class WNode {
		
		public byte tag_type;		// 0:[無し] 1:[解決すみ] 2:[未解決]
		public string tag;			// タグの実名
		public string text;			// テキスト
		public List<WNode> childs;
		public WNode parent;
		
		public WNode () { tag_type = 0; }
		public WNode (string text, string tag) { tag_type = 1;this.text = text; this.tag = tag; }
		public WNode (string text) { tag_type = 2; this.text = text; }
		
		public void AddChild (WNode child) {
			if (childs == null) childs = new List<WNode>();
			childs.Add (child);
			child.parent = this;
		}
		
	}
	
	public Vector2 size = Vector2.one;
	
	string _text = string.Empty;
	bool wrap_update_flag = true;
	public string text { get { return _text; } set { _text = value; wrap_update_flag = true; } }
	
	float height;
	
	void Start () {
		tm = GetComponent<TextMesh>();
		scrollbar = GetComponentInChildren<ScrollBar>();
	}
	
	TextMesh tm;
	
	void WrapText () {
		
		var time_a = Time.realtimeSinceStartup;
		
		renderer.material.shader = shader;
		
		var rich = new WNode();
		var seek = rich;
		
		
		// Each match is one of three kinds: group 1 is an opening tag with its name in group 2,
		// group 3 is a closing tag, and group 4 is any single character, newlines included.
		Regex regex = new Regex (@"(?:(<\s*([^/<>=\s]+)[^<>]*>)|(<\s*/[^>]+>)|([\s\S]))");
		MatchCollection ms = regex.Matches (_text);
		WNode add_node = null;
		foreach (Match m in ms) {
			
			// Only the first successful group counts; group 2 never comes first because group 1
			// succeeds before it.
			for (int i = 1; i < m.Groups.Count; i++) {
				
				Group group = m.Groups[i];
				
				if (group.Success) {
					
					switch (i) {
					case 1:
						add_node = new WNode (group.Value, m.Groups[i+1].Value);
						while (seek.tag_type == 2) seek = seek.parent;
						seek.AddChild (add_node);
						seek = add_node;
						break;
					case 3:
						// A closing tag ends the current text run and then the innermost tag,
						// without comparing names.
						if (seek.tag_type == 2) seek = seek.parent;
						seek = seek.parent;
						break;
					case 4:
						if (seek.tag_type != 2) {
							add_node = new WNode (string.Empty);
							seek.AddChild (add_node);
							seek = add_node;
						}
						seek.text += group.Value;
						break;
					}
					
					break;
					
				}
				
			}
			
			// A closing tag with no open tag walks past the root to null, and parsing stops there.
			if (seek == null) break;
			
		}
		
		seek = rich;
		
		renderer.enabled = false;
		
		StringBuilder r = new StringBuilder (_text.Length);
		NextRich (ref r, seek, null, 0);
		renderer.enabled = true;
		
		tm.text = r.ToString();
		
		// Full height of the wrapped text, which bounds the scrolling.
		height = RenderSize().y;
		
		var time_b = Time.realtimeSinceStartup;
		// Logs the wrap time in seconds.
		Debug.Log (time_b - time_a);
		
	}
	
	/// <summary>
	/// Depth-first over the tree, returning the running line width so a line continues across
	/// sibling nodes. open_tag carries the joined opening tags of every enclosing tag, so each
	/// letter is measured in its real style.
	/// </summary>
	float NextRich (ref StringBuilder rich, WNode seek, string open_tag, float sum_x) {
		
		if (open_tag == null) open_tag = string.Empty;
		
		if (seek.tag_type == 2) {

			StringBuilder close_tags = new StringBuilder();
			// Closing tags run from innermost outward, so the measured string is well formed.
			for (WNode node = seek.parent; node != null; node = node.parent) {
				if (node.tag_type == 1) close_tags.Append ("</"+node.tag+">");
			}
			
			string ctag = close_tags.ToString();
			
			tm.text = "-";
			float dash_x = RenderSize().x;
			
			StringBuilder alone = new StringBuilder();
			
			for (int i = 0; i < seek.text.Length; i++) {
				
				string letter = seek.text.Substring (i,1);
				
				if (letter == "\n") {
					
					rich.AppendLine();
					sum_x = 0;
					
				} else {
					
					
					alone.Length = 0;
					alone.Append (open_tag);
					alone.Append (letter);
					alone.Append (ctag);
					alone.Append ("-");
					tm.text = alone.ToString();
					// The letter's width is the width of open tags + letter + close tags + dash
					// minus a lone dash, so the dash's own width cancels out.
					float letter_x = RenderSize().x - dash_x;
					
					// Breaks the line before any letter that would overflow.
					if (size.x < sum_x + letter_x) {
						
						rich.AppendLine();
						sum_x = 0;
						
					}
					
					
					rich.Append (letter);
					sum_x += letter_x;
					
				}
				
			}
			
			return sum_x;
			
		} else if (seek.tag_type == 1) {
			
			rich.Append (seek.text);
			open_tag += seek.text;
			
		}
		
		if (seek.childs != null) {
			foreach (WNode node in seek.childs) {
				sum_x = NextRich (ref rich, node, open_tag, sum_x);
			}
		}
		
		if (seek.tag_type == 1) rich.Append ("</"+seek.tag+">");
		
		return sum_x;
		
	}
	
	/// <summary>
	/// Divides the TextMesh's world bounds by the object's scale and turns them back by its
	/// rotation, giving the text extent in its own units.
	/// </summary>
	Vector3 RenderSize () {

		Quaternion inverse = Quaternion.Euler (-transform.eulerAngles);
		var cbounds = tm.renderer.bounds.size;
		cbounds.x /= transform.lossyScale.x;
		cbounds.y /= transform.lossyScale.y;
		cbounds.z /= transform.lossyScale.z;
		return inverse * cbounds;
		
	}
	
	float scrollbar_width = 0.01f;
	
	float _top;
	public float top { get { return _top; } set { _top = value; } }
	
	bool redraw_flag = true;
	
	ScrollBar scrollbar;
	
	float timer;
	
	public Shader shader;
	
	void Update () {

		if (wrap_update_flag) WrapText();
		
		timer += Time.deltaTime;
		
		// Swings between 0 and height - size.y every 2π seconds; with height 3 and size.y 1, top
		// runs from 0 to 2.
		top = (Mathf.Sin (timer)/2f + 0.5f) * (height - size.y);
		
		// Clamps to the scrollable range; when the text fits, height - size.y is negative and top
		// ends at 0.
		if (height - size.y < _top) _top = height - size.y;
		if (_top < 0) _top = 0;
		
		if (redraw_flag) {
			
			MaterialPropertyBlock mpb = new MaterialPropertyBlock();
			// The shader gets the scroll offset and a mask running from 0 down to -size.y, which
			// is the visible window.
			mpb.AddFloat ("_Top", top);
			mpb.AddFloat ("_MaskTop", 0);
			mpb.AddFloat ("_MaskBottom", -size.y);
			renderer.SetPropertyBlock (mpb);
			
			if (scrollbar) {
				// Skipped when nothing can scroll, avoiding a zero or negative divisor. Example:
				// height 3, size.y 1 and top 1 give top_per 0.5 and height_per 1/3; text that fits
				// gives height_per 1 or more, which hides the bar.
				if (0f < height - size.y) scrollbar.top_per = _top / (height - size.y);
				scrollbar.height_per = size.y / height;
				// The bar is 1% of the text width and sits at the right edge.
				scrollbar.size = new Vector2 (size.x*scrollbar_width, size.y);
				scrollbar.transform.localPosition = Vector3.right * size.x;
			}
			
		}
		
	}
	
}
