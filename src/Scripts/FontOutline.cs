/*
 * Draws an outline behind a TextMesh by keeping one child TextMesh for each chosen direction. Each
 * child holds a copy of the text, recoloured in the outline colour and shifted by width. The draw
 * coroutine calls ReDraw every frame while the component is enabled. ReDraw adds or removes
 * children when outline_position changes. It copies the parent's text settings to them only when
 * the text, colour, character size, sorting order or flags change, or after ForceRedraw. The
 * visibility callbacks turn the component and the children's renderers on and off.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// TextMeshを踏み台に、アウトラインフォントを実現
/// 
/// このコンポーネントのあるGameObjectに新しくTextMeshを作り装飾フォント文字を描画する
/// 一度作成したTextMeshは使いまわす。
/// </summary>
public class FontOutline : MonoBehaviour
{
	const float OFFSET_Z = 0.1f;
	
	[FlagsAttribute]
	public enum OutlinePosition : byte
	{
		None	 = 0,
		Right	 = 1 << 0,
		RightBottom = 1 << 1,
		Bottom	 = 1 << 2,
		LeftBottom  = 1 << 3,
		Left	 = 1 << 4,
		LeftTop	 = 1 << 5,
		Top		 = 1 << 6,
		RightTop	= 1 << 7,
		/// <summary>
		/// All4 sets only the four diagonal bits: 2, 8, 32 and 128.
		/// </summary>
		All4= RightBottom | LeftBottom | LeftTop | RightTop,
		All8= 0xFF
	}
	
	public Shader shader;
	public float offset_z = OFFSET_Z;
	public OutlinePosition outline_position = OutlinePosition.All4;
	public float width = 1.0f;
	public Color32 color = Color.black;
	
	public int additional_order;
	OutlinePosition old_outline_position;
	Dictionary<OutlinePosition, Transform> childs = new Dictionary<OutlinePosition,Transform>();
	
	Camera _cmr;
	public Camera cmr{
		get { return _cmr; }
		set { _cmr = value; }
	}
	
	bool drawed_flag;
	string old_text;
	string old_colored_text;
	Color32 old_color = Color.black;
	int old_order;
	float old_character_size;
	bool force_update;
	
	public static Regex color_reg = new Regex(@"(<\s*color\s*=\s*""?)([\s\S]*?)(""?\s*>)");
	
	void Start()
	{
		enabled = renderer.isVisible;
		if(cmr == null) cmr = Camera.main;
	}
	void Update()
	{
		// The coroutine sets drawed_flag every frame and Update clears it. If the loop stops
		// running, the flag stays false and the next Update starts the loop again.
		if(drawed_flag == false) {
			StartCoroutine("draw");
		} else {
			drawed_flag = false;
		}
	}
	IEnumerator draw()
	{
		while(true)
		{
			if(enabled)	ReDraw();
			drawed_flag = true;
			yield return 0;
		}
	}

	void ReDraw()
	{
		bool redraw = false;
		if(old_outline_position != outline_position)
		{
			// cheange Flags
			OutlinePosition t = OutlinePosition.Right;
			// Walks the eight single bits from Right (1) to RightTop (128). It makes a child for
			// each set bit that has none and destroys the child of each bit that is cleared.
			for(int i=0; i<8; ++i) {
				if((outline_position & t) > 0) {
					if(childs.ContainsKey(t) == false) {
						Transform tr = child_outline(t);
						childs.Add(t, tr);
					}
				} else {
					if(childs.ContainsKey(t)) {
						GameObject.Destroy(childs[t].gameObject);
						childs.Remove(t);
					}
				}
				t = (OutlinePosition)((byte)t << 1);
			}
			old_outline_position = outline_position;
			redraw = true;
		}
		
		Vector3 cmrToThisLocalOffsetZPos = Vector3.zero;
		if(_cmr && offset_z != 0) {
			// intensity offset_z
			cmrToThisLocalOffsetZPos = (Quaternion.LookRotation(cmr.transform.position - transform.position) * Vector3.forward);
			cmrToThisLocalOffsetZPos = -transform.InverseTransformDirection(cmrToThisLocalOffsetZPos);
			cmrToThisLocalOffsetZPos = cmrToThisLocalOffsetZPos.normalized;
			cmrToThisLocalOffsetZPos.z = 0;
			cmrToThisLocalOffsetZPos *= offset_z;
		}
		
		
		TextMesh mesh = GetComponent<TextMesh>();
		string text = null;
		// The text is recoloured only when the text, colour or character size changes; otherwise
		// the cached coloured string is reused.
		if(mesh.text != old_text || !color.Equals(old_color) || mesh.characterSize != old_character_size)
		{
			text = color_changer(mesh.text, color);
			old_colored_text = text;
			old_color = color;
			old_character_size = mesh.characterSize;
			redraw = true;
		} else {
			text = old_colored_text;
		}
		old_text = mesh.text;
		
		if(renderer.sortingOrder + additional_order != old_order) {
			old_order = renderer.sortingOrder + additional_order;
			redraw = true;
		}
		
		if(redraw || force_update)
		{
			foreach(OutlinePosition key in childs.Keys) {
				Transform tr = childs[key];
				TextMesh tm = tr.GetComponent<TextMesh>();
				tm.alignment = mesh.alignment;
				tm.anchor = mesh.anchor;
				tm.characterSize = mesh.characterSize;
				tm.font = mesh.font;
				tm.fontSize = mesh.fontSize;
				tm.fontStyle = mesh.fontStyle;
				tm.lineSpacing = mesh.lineSpacing;
				tm.offsetZ = mesh.offsetZ + offset_z;
				tm.tabSize = mesh.tabSize;
				tm.richText = true;
				tm.text = text;
				float w = width;
				// Each child moves by width along its direction, so the diagonal children end up
				// width times the square root of two away.
				switch(key)
				{
				case OutlinePosition.Right:
					tr.localPosition = Vector3.right * w;
					break;
				case OutlinePosition.RightBottom:
					tr.localPosition = (Vector3.right - Vector3.up) * w;
					break;
				case OutlinePosition.Bottom:
					tr.localPosition = -Vector3.up * w;
					break;
				case OutlinePosition.LeftBottom:
					tr.localPosition = (-Vector3.right - Vector3.up) * w;
					break;
				case OutlinePosition.Left:
					tr.localPosition = -Vector3.right * w;
					break;
				case OutlinePosition.LeftTop:
					tr.localPosition = (-Vector3.right + Vector3.up) * w;
					break;
				case OutlinePosition.Top:
					tr.localPosition = Vector3.up * w;
					break;
				case OutlinePosition.RightTop:
					tr.localPosition = (Vector3.right + Vector3.up) * w;
					break;
				}
				tr.localPosition += cmrToThisLocalOffsetZPos;
				// Children sort at the parent's order plus additional_order.
				tr.renderer.sortingOrder = renderer.sortingOrder + additional_order;
			}
		}
		
		force_update = false;
	}
	
	public void OnBecameVisible()
	{
		enabled = true;
		foreach(OutlinePosition key in childs.Keys) {
			Transform tr = childs[key];
			tr.renderer.enabled = enabled;
		}
	}
	
	private void OnBecameInvisible()
	{
		enabled = false;
		foreach(OutlinePosition key in childs.Keys) {
			Transform tr = childs[key];
			tr.renderer.enabled = enabled;
		}
	}
	
	Transform child_outline(OutlinePosition op)
	{
		GameObject go = new GameObject();
		TextMesh tm = go.AddComponent<TextMesh>();
		// The child shares the parent's material and starts with an identity local transform. Its
		// name carries the flag's byte value, e.g. FontOutline_2 for RightBottom.
		go.renderer.sharedMaterial = renderer.sharedMaterial;
		go.transform.parent = transform;
		go.transform.localScale = Vector3.one;
		go.transform.localEulerAngles = Vector3.zero;
		go.transform.localPosition = Vector3.zero;
		go.name = "FontOutline_" + (byte)op;
		return go.transform;
	}
	
	string color_changer(string text, Color32 color)
	{
		// Packs RGBA into eight hex digits, e.g. opaque black gives #000000ff. Every colour tag
		// value already in the text is replaced too, so "a<color=red>b</color>" becomes
		// <color=#000000ff>a<color=#000000ff>b</color></color>.
		string c = "#" + ((color.r << 24) | (color.g << 16) | (color.b << 8) | color.a).ToString("x8");
		return "<color=" + c + ">" + (color_reg.Replace(text, "${1}" + c + "${3}")) + "</color>";
	}
	
	public void ForceRedraw()
	{
		force_update = true;
	}
}
