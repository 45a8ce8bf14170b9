/*
 * Renders a text string as one dynamic mesh of glyph quads cut from a Unity font atlas. Outlines
 * are drawn as shifted copies of each glyph. LateUpdate compares every public setting with its
 * old_ copy and passes a bit mask to Redraw. Depending on the bits, Redraw reparses the text, lays
 * out the glyphs again, recolors the existing mesh only, or just swaps the material. Parse turns
 * the string, with optional nested rich-text tags, into CharInfo records holding per-character
 * style, and Redraw then fills in their atlas rectangles, lines and quad indices. A font-texture
 * rebuild callback forces a new layout, because a rebuilt atlas makes the stored UVs invalid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using xl = XmlLayout;

public class Word : MonoBehaviour {
	public float height = 1;
	public TextAnchor anchor = TextAnchor.LowerLeft;
	public string text;
	public Color color = Color.white;
	public int fontSize;
	public bool richText = true;
	public float width;
	public float lineSpace;
	public TextAlignment alignment;
	public Font font;
	public FontStyle fontStyle;
	public float outlineWidth;
	public Color outlineColor = Color.white;
	[Flags()]
	public enum OutlinePosition : byte {
		None       = 0x0,
		Top        = 0x1,
		RightTop   = 1<<1,
		Right      = 1<<2,
		RightBottom= 1<<3,
		Bottom     = 1<<4,
		LeftBottom = 1<<5,
		Left       = 1<<6,
		LeftTop    = 1<<7,
		/// <summary>
		/// All4 sets only the four diagonal bits; All8 sets every bit, so its value is 0xff.
		/// </summary>
		All4 = RightTop + RightBottom + LeftBottom + LeftTop,
		All8 = Top + Right + Bottom + Left + RightTop + RightBottom + LeftBottom + LeftTop,
	}
	public OutlinePosition outlinePosition = OutlinePosition.All4;
	public bool front;

	private MeshFilter mf;
	private MeshRenderer mr;
	private List<CharInfo> cinfos;

	/// <summary>
	/// Per-character style and layout state. The style fields are inherited from the enclosing tag
	/// through CopyProperty. Redraw fills vert, uvs, width and line_index in font-scaled units, and
	/// poly_idx holds the quad's index within one drawing pass, or -1 when the character produced
	/// no quad, such as a newline.
	/// </summary>
	private class CharInfo {
		public char chr;
		public WebColor color = WebColor.UnMatch;
		public xl.StyleValuePer height;
		public xl.StyleValuePer size;
		public bool bold, italic;
		public WebColor outlineColor = WebColor.UnMatch;
		public xl.StyleValuePer outlineHeight;
		/// <summary>
		/// 0xff makes Redraw use the component's outlinePosition field instead.
		/// </summary>
		public byte outlinePosition = 0xff;
		public Rect vert;
		public Vector2[] uvs;
		public int line_index;
		public float width;
		public int poly_idx = -1;
		/// <summary>
		/// Copies only the style fields and clones the StyleValuePer values, so edits to a child
		/// style do not reach its parent. chr and the layout fields start fresh.
		/// </summary>
		public CharInfo CopyProperty() {
			CharInfo cp = new CharInfo();
			cp.color = color;
			cp.outlineColor = outlineColor;
			if (height) cp.height = height.Copy();
			if (size) cp.size = size.Copy();
			cp.bold = bold;
			cp.italic = italic;
			if (outlineHeight) cp.outlineHeight = outlineHeight.Copy();
			cp.outlinePosition = outlinePosition;
			return cp;
		}
	};
	/// <summary>
	/// Two triangles per quad over vertices ordered bottom-left, bottom-right, top-right, top-left:
	/// (0,3,1) and (1,3,2). Both are clockwise seen from the front, which Unity treats as
	/// front-facing.
	/// </summary>
	private static int[] stris = new int[] {0, 3, 1, 1, 3, 2};
	/// <summary>
	/// Offset direction pairs (x, y) indexed by pass. Pass 0 is the unshifted glyph, and pass j
	/// uses the direction of outlines[j-1]; for example, pass 2 is RightTop at (1, 1).
	/// </summary>
	private static int[] outline_vecs = new int[] {
		0, 0,
		0, 1,
		1, 1,
		1, 0, 
		1, -1,
		0, -1,
		-1, -1,
		-1, 0,
		-1, 1,
	};
	private static OutlinePosition[] outlines = new OutlinePosition[] {
		OutlinePosition.Top,
		OutlinePosition.RightTop,
		OutlinePosition.Right,
		OutlinePosition.RightBottom,
		OutlinePosition.Bottom,
		OutlinePosition.LeftBottom,
		OutlinePosition.Left,
		OutlinePosition.LeftTop,
	};

	/// <summary>
	/// Snapshot of the settings used by the last successful Redraw; CheckRedraw compares against
	/// these.
	/// </summary>
	private string old_text;
	private int old_fontSize;
	private float old_width, old_lineSpace;
	private float old_height = 1;
	private TextAlignment old_alignment;
	private TextAnchor old_anchor = TextAnchor.LowerLeft;
	private Font old_font;
	private FontStyle old_fontStyle;
	private Color old_color = Color.white;
	private float old_outlineWidth;
	private Color old_outlineColor = Color.white;
	private OutlinePosition old_outlinePosition;
	private bool old_richText;
	private bool old_front;
	/// <summary>
	/// Set by the font texture callback and cleared by Redraw, so OnBecameVisible can catch up on
	/// an atlas rebuild that happened while the word was hidden.
	/// </summary>
	private bool rebuild;
	public int rcnt = 0;
	private bool visible = true;
	/// <summary>
	/// requesting is true only around RequestCharactersInTexture. If the rebuild callback fires
	/// inside that call, it sets force_requesting_stop, and Redraw abandons a layout whose earlier
	/// UVs are now stale.
	/// </summary>
	private bool requesting, force_requesting_stop;
	private Font drawed_font;

	/// <summary>
	/// Materials are grouped by shader resource name, then by font name plus hash code. Weak
	/// references let unused materials be collected, and a dead or destroyed entry is replaced on
	/// the next lookup.
	/// </summary>
	private static Dictionary<string, Dictionary<string, WeakReference>> cache_materials
		= new Dictionary<string, Dictionary<string, WeakReference>>();
	private static Material GetMaterial(Font font, bool front)
	{
		string key = "Word";
		if (front) key = key + "-Front";
		Dictionary<string, WeakReference> dic;
		if (!cache_materials.TryGetValue(key, out dic)) {
			dic = new Dictionary<string, WeakReference>();
			cache_materials.Add(key, dic);
		}
		WeakReference wref = null;
		string font_key = font.name + font.GetHashCode();
		if (dic.TryGetValue(font_key, out wref) && wref.IsAlive && (Material)wref.Target) {
			return (Material)wref.Target;
		}
		// The shader resource has the same name as the group key, Word or Word-Front. The material
		// samples the font's atlas texture.
		Shader shader = (Shader)Resources.Load(key, typeof(Shader));
		Material mat = new Material(shader);
		mat.mainTexture = font.material.mainTexture;
		dic[font_key] = new WeakReference(mat);
		return mat;
	}

	void Awake () {
		mf = GetComponent<MeshFilter>();
		if (!mf) mf = gameObject.AddComponent<MeshFilter>();
		mr = GetComponent<MeshRenderer>();
		if (!mr) mr = gameObject.AddComponent<MeshRenderer>();
	}
	void LateUpdate() {
		CheckRedraw(0);
	}
	/// <summary>
	/// redraw bits: 1 reparse and relayout, 2 relayout only, 4 recolor glyphs, 8 recolor outlines,
	/// 16 material only. The else-if chain reports only the first changed setting per call, yet
	/// every snapshot is stored after a successful Redraw; a 1 or 2 rebuild recomputes colors and
	/// material too. Callers pass a nonzero value to force work. When Redraw returns false the
	/// snapshots are left alone, so the change is seen again next frame.
	/// </summary>
	public void CheckRedraw(byte redraw) {
		if (text != old_text) {
			redraw |= 1;
		} else if (richText != old_richText) {
			redraw |= 1;
		} else if (fontSize != old_fontSize) {
			redraw |= 2;
		} else if (height != old_height) {
			redraw |= 2;
		} else if (width != old_width) {
			redraw |= 2;
		} else if (lineSpace != old_lineSpace) {
			redraw |= 2;
		} else if (alignment != old_alignment) {
			redraw |= 2;
		} else if (anchor != old_anchor) {
			redraw |= 2;
		} else if (font != old_font) {
			redraw |= 2;
		} else if (fontStyle != old_fontStyle) {
			redraw |= 2;
		} else if (color != old_color) {
			redraw |= 4;
		} else if (outlineWidth != old_outlineWidth) {
			redraw |= 2;
		} else if (outlineColor != old_outlineColor) {
			redraw |= 8;
		} else if (outlinePosition != old_outlinePosition) {
			redraw |= 2;
		} else if (front != old_front) {
			redraw |= 16;
		}
		if (redraw != 0 && Redraw(redraw)) {
			old_text = text;
			old_fontSize = fontSize;
			old_height = height;
			old_lineSpace = lineSpace;
			old_width = width;
			old_alignment = alignment;
			old_anchor = anchor;
			old_font = font;
			old_fontStyle = fontStyle;
			old_color = color;
			old_outlineWidth = outlineWidth;
			old_outlineColor = outlineColor;
			old_outlinePosition = outlinePosition;
			old_richText = richText;
			old_front = front;
		}
	}
	/// <summary>
	/// A null font falls back to the built-in Arial resource.
	/// </summary>
	private Font GetFont() {
		if (!font) return (Font)Resources.GetBuiltinResource(typeof(Font), "Arial.ttf");
		return font;
	}
	/// <summary>
	/// Unsubscribes from the last font Redraw attached to, so that font stops calling back into
	/// this component.
	/// </summary>
	void OnDestroy() {
		Font f = drawed_font;
		if (f != null) f.textureRebuildCallback -= texture_rebuild_callback;
	}
	void OnBecameVisible() {
		visible = true;
		if (rebuild) {
			CheckRedraw(2);
		}
	}
	void OnBecameInvisible() {
		visible = false;
	}
	/// <summary>
	/// Returns the visible characters left after rich-text parsing, with every line break sequence
	/// turned into '\n'.
	/// </summary>
	public static string StripTags(string text) {
		var cinfos = Parse(text, true);
		StringBuilder sb = new StringBuilder();
		foreach (CharInfo ci in cinfos) {
			sb.Append(ci.chr);
		}
		return sb.ToString();
	}
	/// <summary>
	/// The font atlas was rebuilt, so stored UVs are invalid. Inside a character request, the
	/// running Redraw is told to stop; otherwise a visible word lays out again now, and a hidden
	/// one waits for OnBecameVisible.
	/// </summary>
	private void texture_rebuild_callback() {
		if (requesting) {
			force_requesting_stop = true;
		} else if (visible) {
			CheckRedraw(2);
		}
		rebuild = true;
	}
	/// <summary>
	/// Returns false without updating anything when there is no MeshFilter or the atlas was rebuilt
	/// mid-layout. Returns true once the mesh and material are set.
	/// </summary>
	private bool Redraw(int redraw) {
		if (!mf) return false;
		Font f = GetFont();
		// Moving the subscription from the previous font to the current one keeps a single
		// callback registration per component.
		if (drawed_font != null) {
			drawed_font.textureRebuildCallback -= texture_rebuild_callback;
		}
		drawed_font = f;
		CharacterInfo info;
		float descent = 0;
		int _fontSize = fontSize;
		if ((redraw & (1+2)) != 0) {
			f.RequestCharactersInTexture(" ", fontSize);
			f.GetCharacterInfo(' ', out info, fontSize);
			// The space glyph's vert.y is used as an offset and subtracted from every glyph's y
			// below.
			descent = info.vert.y;

			// fontSize 0 means the font's default size. Its pixel size is estimated from the '|'
			// glyph's height at that size divided by its height at 16, then times 16; for example,
			// 20 / 16 * 16 = 20.
			if (_fontSize == 0) {
				f.RequestCharactersInTexture("|", fontSize);
				f.RequestCharactersInTexture("|", 16);
				f.GetCharacterInfo('|', out info, fontSize);
				float h1 = info.vert.height;
				f.GetCharacterInfo('|', out info, 16);
				float h2 = info.vert.height;
				_fontSize = Mathf.RoundToInt(h1 / h2 * 16);
			}
		}
		f.textureRebuildCallback += texture_rebuild_callback;
		// Reparsing happens only for a text or richText change, or when no CharInfo list exists
		// yet; style-only changes reuse the list.
		if ((redraw & (1)) == 1 || cinfos == null) {
			cinfos = Parse(text, richText);
		}
		// Full layout: measure the glyphs and break lines, then place each glyph and emit one quad
		// per glyph per outline pass.
		if ((redraw & (1+2)) != 0 || mf.mesh == null) {
			int pidx = 0;
			int line = 0;
			var widss = new List<float>();
			var heightss = new List<float>();
			int poly_idx = 0;
			foreach (CharInfo ci in cinfos) {
				poly_idx ++;
				FontStyle fs = fontStyle;
				if (ci.bold && ci.italic) fs = FontStyle.BoldAndItalic;
				else if (ci.bold) fs = FontStyle.Bold;
				else if (ci.italic) fs = FontStyle.Italic;

				int fsize = _fontSize;
				// A size tag is resolved against the component size and rounded to the nearest
				// whole pixel size.
				if (ci.size) fsize = (int)(ci.size.Get(fsize) + 0.5f);

				float cheight = height;
				if (ci.height) cheight = ci.height.Get(cheight);
				
				// Scale from font pixels to local units, so a glyph requested at fsize pixels is
				// drawn cheight units tall. For example, height 1 at size 32 gives 0.03125 per
				// pixel.
				float cf = cheight / fsize;

				if (pidx == 0) {
					widss.Add(0);
					heightss.Add(0);
				}
				// A newline closes the current line, counting its own height so that empty lines
				// still take space, and then opens a new line.
				if (ci.chr == '\n') {
					if (heightss[line] < cheight + lineSpace) {
						heightss[line] = cheight + lineSpace;
					}
					ci.line_index = line;
					pidx = 0;
					line++;
					widss.Add(0);
					heightss.Add(0);
				} else {
					// The request can rebuild the atlas and run texture_rebuild_callback. In that
					// case the layout restarts through CheckRedraw(2) and this call returns false.
					requesting = true;
					force_requesting_stop = false;
					f.RequestCharactersInTexture(new string(ci.chr, 1), fsize, fs);
					requesting = false;
					if (force_requesting_stop) {
						force_requesting_stop = false;
						CheckRedraw(2);
						return false;
					}
					f.GetCharacterInfo(ci.chr, out info, fsize, fs);
					Rect rect = new Rect(info.vert.x * cf, info.vert.y * cf - descent * cf, info.vert.width * cf, info.vert.height * cf);
					ci.vert = rect;
					Rect uvRect = info.uv;
					Vector2[] uvs = new Vector2[4];
					// For flipped glyphs the UV corners are paired with the four vertices in a
					// different order.
					if (info.flipped) {
						uvs[0] = new Vector2(uvRect.xMax, uvRect.y);
						uvs[1] = new Vector2(uvRect.xMax, uvRect.yMax);
						uvs[2] = new Vector2(uvRect.x, uvRect.yMax);
						uvs[3] = new Vector2(uvRect.x, uvRect.y);
					} else {
						uvs[0] = new Vector2(uvRect.x, uvRect.yMax);
						uvs[1] = new Vector2(uvRect.xMax, uvRect.yMax);
						uvs[2] = new Vector2(uvRect.xMax, uvRect.y);
						uvs[3] = new Vector2(uvRect.x, uvRect.y);
					}
					ci.uvs = uvs;
					float wid = info.width * cf;
					ci.width = wid;
					// Wraps before this glyph when width is positive, the line already holds a
					// glyph, and the glyph would overflow the line. A glyph wider than width still
					// lands alone on its own line. After a wrap pidx is 0, so the loop ends.
					while (true) {
						if (0 < pidx && 0 < width && width < widss[line] + wid) {
							pidx = 0;
							line++;
							widss.Add(0);
							heightss.Add(0);
						} else break;
					}
					widss[line] += wid;
					// A line's height is the largest cheight + lineSpace among its characters.
					if (heightss[line] < cheight + lineSpace) {
						heightss[line] = cheight + lineSpace;
					}
					pidx++;
					ci.line_index = line;
				}
			}
			// Line heights are summed as a negative number because lines stack downward.
			float allHeight = 0;
			foreach (float hs in heightss) {
				allHeight -= hs;
			}
			float maxWidth = 0;
			foreach (float ws in widss) {
				if (maxWidth < ws) maxWidth = ws;
			}

			float _startX = 0;
			switch (alignment) {
			case TextAlignment.Center:
				_startX = 0.5f;
				break;
			case TextAlignment.Right:
				_startX = 1;
				break;
			}
			float _anchorX = 0;
			switch (anchor) {
			case TextAnchor.UpperRight:
			case TextAnchor.MiddleRight:
			case TextAnchor.LowerRight:
				_anchorX = 1;
				break;
			case TextAnchor.UpperCenter:
			case TextAnchor.MiddleCenter:
			case TextAnchor.LowerCenter:
				_anchorX = 0.5f;
				break;
			}
			// startY is the downward offset of the first line. Upper anchors use height. Lower
			// anchors add the negative total height to that, which moves the block up so its last
			// line ends near y = 0.
			float startY = 0;
			switch (anchor) {
			case TextAnchor.LowerLeft:
			case TextAnchor.LowerCenter:
			case TextAnchor.LowerRight:
				startY = allHeight + height;
				break;
			case TextAnchor.MiddleLeft:
			case TextAnchor.MiddleCenter:
			case TextAnchor.MiddleRight:
				startY = (allHeight + height * 1.5f) / 2f;
				break;
			case TextAnchor.UpperLeft:
			case TextAnchor.UpperCenter:
			case TextAnchor.UpperRight:
				startY = height;
				break;
			}

			// Counts passes from the component-wide outline settings: 1 plus one for each enabled
			// direction. The count only sets list capacities, because per-character tags can
			// change which passes emit quads.
			int loop_num = 1;
			for (int i = 8; 1 <= i; i--) {
				if (outlineWidth != 0 && (outlinePosition & outlines[i-1]) == outlines[i-1]) {
					loop_num ++;
				}
			}
			var point_num = poly_idx * 4 * loop_num;
			var poly_num = poly_idx * 6 * loop_num;
			List<Vector3> verts = new List<Vector3>(point_num);
			List<Vector2> mesh_uvs = new List<Vector2>(point_num);
			List<Color> colors = new List<Color>(point_num);
			List<int> tris = new List<int>(poly_num);
			if (widss.Count != 0) {
				// Passes run from 8 down to 0, so every outline quad is appended before the
				// unshifted glyph quads of pass 0. The recolor branch below depends on this exact
				// order.
				for (int j = 8; j >= 0; j--) {
					Color col;
					float startX = (maxWidth - widss[0]) * _startX - maxWidth * _anchorX;
					float posY = startY;
					int linepn = 0;
					int pn = 0;
					foreach (CharInfo ci in cinfos) {
						// A new line restarts x at that line's aligned start and moves down by the
						// new line's height.
						if (linepn != ci.line_index) {
							linepn = ci.line_index;
							startX = (maxWidth - widss[linepn]) * _startX - maxWidth * _anchorX;
							posY += heightss[linepn];
						}
						Rect rect = ci.vert;
						rect.x += startX;
						rect.y -= posY;
						startX += ci.width;
						// poly_idx is reset on every pass. After pass 0 it holds each glyph's quad
						// index within one pass, or -1 for characters without UVs, such as
						// newlines.
						ci.poly_idx = -1;
						if (ci.uvs == null) {
							continue;
						}
						ci.poly_idx = pn++;

						OutlinePosition pos = outlinePosition;
						if (ci.outlinePosition != 0xff) {
							pos = (OutlinePosition)ci.outlinePosition;
						}
						float ow = outlineWidth;
						if (ci.outlineHeight) {
							ow = ci.outlineHeight.Get(ow);
						}
						// An outline pass skips a glyph whose resolved outline width is 0 or whose
						// direction bit is off. Pass 0 emits every glyph that has UVs.
						if (j != 0 && (ow == 0 || (pos & outlines[j-1]) != outlines[j-1])) continue;
						float ox = outline_vecs[j*2+0] * ow;
						float oy = outline_vecs[j*2+1] * ow;
						if (j == 0) {
							col = color;
							// A tag color replaces the component color but is still multiplied by
							// the component's alpha.
							if (ci.color) {
								col = ci.color;
								col.a *= color.a;
							}
						} else {
							col = outlineColor;
							if (ci.outlineColor) {
								col = ci.outlineColor;
								col.a *= outlineColor.a;
							}
						}
						rect.x += ox;
						rect.y += oy;
						// Triangle indices are offset by the vertex count before this glyph's four
						// vertices are added.
						for (int k = 0; k < 6; k++) {
							tris.Add(stris[k]+verts.Count);
						}
						verts.Add(new Vector3(rect.x, rect.y, 0));
						verts.Add(new Vector3(rect.x+rect.width, rect.y, 0));
						verts.Add(new Vector3(rect.x+rect.width, rect.y+rect.height, 0));
						verts.Add(new Vector3(rect.x, rect.y+rect.height, 0));
						for (int k = 0; k < 4; k++) {
							mesh_uvs.Add(ci.uvs[k]);
							colors.Add(col);
						}
					}
				}
			}
			// With no quads the mesh is released, and the material is cleared below.
			if (verts.Count == 0) {
				if (mf.mesh != null) mf.mesh.Clear();
				mf.mesh = null;
			} else {
				// An existing mesh is cleared and refilled in place; a new mesh is marked dynamic
				// for frequent updates.
				Mesh mesh = mf.mesh;
				if (mesh == null) {
					mesh = new Mesh();
					mesh.MarkDynamic();
				} else {
					mesh.Clear();
				}
				mesh.vertices = verts.ToArray();
				mesh.uv = mesh_uvs.ToArray();
				mesh.colors = colors.ToArray();
				mesh.triangles = tris.ToArray();
				mesh.RecalculateNormals();
				mesh.RecalculateBounds();
				mf.mesh = mesh;
			}
		} else if ((redraw & (4+8)) != 0) {
			Mesh mesh = mf.mesh;
			var colors = mesh.colors;
			int max_poly_idx = -1;
			// Checks whether any glyph has a quad; if none does, there is nothing to recolor.
			for (int j = cinfos.Count-1; 0 <= j; j--) {
				if (cinfos[j].poly_idx != -1) {
					max_poly_idx = cinfos[j].poly_idx;
					break;
				}
			}
			if (max_poly_idx != -1) {
				int cidx = 0;
				for (int i = 8; 0 <= i; i--) {
					foreach (CharInfo ci in cinfos) {
						if (ci.poly_idx == -1) continue;
						OutlinePosition pos = outlinePosition;
						if (ci.outlinePosition != 0xff) pos = (OutlinePosition)ci.outlinePosition;
						float ow = outlineWidth;
						if (ci.outlineHeight) ow = ci.outlineHeight.Get(ow);
						if (i != 0 && (ow == 0 || (pos & outlines[i-1]) != outlines[i-1])) continue;
						Color col;
						if (i == 0) {
							col = color;
							if (ci.color) {
								col = ci.color;
								col.a = color.a;
							}
						} else {
							col = outlineColor;
							if (ci.outlineColor) {
								col = ci.outlineColor;
								col.a = outlineColor.a;
							}
						}
						for (int j = 0; j < 4; j++) {
							colors[cidx++] = col;
						}
					}
				}
				mesh.colors = colors;
			}
		}
		// A change of front (bit 16) reaches only this step, which picks the Word or Word-Front
		// material.
		if (mf.mesh.vertexCount == 0) {
			mr.sharedMaterial = null;
		} else {
			mr.sharedMaterial = GetMaterial(f, front);
		}
		rebuild = false;
		// rcnt counts completed redraws.
		rcnt ++;
		return true;
	}
	/// <summary>
	/// Builds one CharInfo per visible character using a stack of styles. The bottom entry is the
	/// default style, each opening tag pushes a changed copy of the top entry, and each text
	/// character copies the top entry.
	/// </summary>
	private static List<CharInfo> Parse(string str, bool richText) {
		var cinfos = new List<CharInfo>();
		if (str == null) return cinfos;
		var st = new Stack<CharInfo>();
		st.Push(new CharInfo());
		if (richText) {
			// The alternatives are tried in order, so a known tag wins over the single-character
			// fallback t. Anything else, including an unknown opening tag, is emitted one
			// character at a time. Any line break sequence becomes one '\n'.
			string rep = @"(?:" + @"<\s*color\s*=\s*(?<color>[\w#]+)\s*>" + "|"
				+ @"<\s*outlinecolor\s*=\s*(?<outlinecolor>[\w#]+)\s*>" + "|"
				+ @"<\s*outlinewidth\s*=\s*(?<outlinewidth>\d*\.?\d+)(?<outlinewidthunit>[%]?)\s*>" + "|"
				+ @"<\s*size\s*=\s*(?<size>\d*\.?\d+)(?<sizeunit>[%]?)\s*>" + "|"
				+ @"<\s*height\s*=\s*(?<height>\d*\.?\d+)(?<heightunit>[%]?)\s*>" + "|"
				+ @"<\s*outline\s*=\s*(?<outline>[\w]+)\s*>" + "|"
				+ @"<\s*(?<tag>[bi])\s*>" + "|"
				+ @"<\s*/\s*(?<close>[\w]+)\s*>" + "|"
				+ @"(?<crlf>(?:\r\n|\r|\n))" + "|"
				+ @"(?<t>[\s\S])" + ")";
			foreach (Match m in Regex.Matches(str, rep)) {
				if (m.Groups["t"].Success) {
					CharInfo ci = st.Peek().CopyProperty();
					ci.chr = m.Groups["t"].Value[0];
					cinfos.Add(ci);
				} else if (m.Groups["crlf"].Success) {
					CharInfo ci = st.Peek().CopyProperty();
					ci.chr = '\n';
					cinfos.Add(ci);
				} else if (m.Groups["tag"].Success) {
					switch (m.Groups["tag"].Value) {
					case "b":
						st.Push(st.Peek().CopyProperty());
						st.Peek().bold = true;
						break;
					case "i":
						st.Push(st.Peek().CopyProperty());
						st.Peek().italic = true;
						break;
					}
				} else if (m.Groups["color"].Success) {
					st.Push(st.Peek().CopyProperty());
					WebColor cc = WebColor.Parse(m.Groups["color"].Value);
					st.Peek().color = cc;
				} else if (m.Groups["outlinecolor"].Success) {
					st.Push(st.Peek().CopyProperty());
					WebColor cc = WebColor.Parse(m.Groups["outlinecolor"].Value);
					st.Peek().outlineColor = cc;
				} else if (m.Groups["outlinewidth"].Success) {
					st.Push(st.Peek().CopyProperty());
					xl.StyleValuePer sv = new xl.StyleValuePer();
					float fval = float.Parse(m.Groups["outlinewidth"].Value, CultureInfo.InvariantCulture);
					sv.fval = fval;
					// A % suffix stores a fraction with unit Per; for example, 150% becomes 1.5.
					// Redraw later resolves it against the base value.
					if (m.Groups["outlinewidthunit"].Value == "%") {
						sv.fval /= 100;
						sv.unit = xl.StyleValue.Unit.Per;
					}
					st.Peek().outlineHeight = sv;
				} else if (m.Groups["outline"].Success) {
					st.Push(st.Peek().CopyProperty());
					OutlinePosition outline_pos;
					// The name is matched case-insensitively against OutlinePosition names such as
					// all4. An unknown name still pushes an unchanged copy, so its closing tag
					// stays balanced.
					if (Enum.TryParse(m.Groups["outline"].Value, true, out outline_pos)) st.Peek().outlinePosition = (byte)outline_pos;
				} else if (m.Groups["size"].Success) {
					st.Push(st.Peek().CopyProperty());
					xl.StyleValuePer sv = new xl.StyleValuePer();
					float fval = float.Parse(m.Groups["size"].Value, CultureInfo.InvariantCulture);
					sv.fval = fval;
					if (m.Groups["sizeunit"].Value == "%") {
						sv.fval /= 100;
						sv.unit = xl.StyleValue.Unit.Per;
					}
					st.Peek().size = sv;
				} else if (m.Groups["height"].Success) {
					st.Push(st.Peek().CopyProperty());
					xl.StyleValuePer sv = new xl.StyleValuePer();
					float fval = float.Parse(m.Groups["height"].Value, CultureInfo.InvariantCulture);
					sv.fval = fval;
					if (m.Groups["heightunit"].Value == "%") {
						sv.fval /= 100;
						sv.unit = xl.StyleValue.Unit.Per;
					}
					st.Peek().height = sv;
				} else if (m.Groups["close"].Success) {
					switch (m.Groups["close"].Value) {
					case "b":
					case "i":
					case "color":
					case "outlinewidth":
					case "outline":
					case "outlinecolor":
					case "size":
					case "height":
						if (1 < st.Count) st.Pop();
						break;
					default:
						string str_close = m.Groups["close"].Value;
						for (int i = 0; i < str_close.Length; i++) {
							char c = str_close[i];
							CharInfo ci = st.Peek().CopyProperty();
							ci.chr = c;
							cinfos.Add(ci);
						}
						break;
					}
				}
			}
		} else {
			// Plain mode only normalizes line breaks: \r becomes '\n', and a '\n' right after it
			// is dropped, so \r\n gives one break.
			bool check = false;
			foreach (char chr in str) {
				if (check && chr == '\n') {
					continue;
				}
				char _chr = chr;
				if (_chr == '\r') {
					_chr = '\n';
					check = true;
				} else {
					check = false;
				}
				CharInfo ci = st.Peek().CopyProperty();
				ci.chr = _chr;
				cinfos.Add(ci);
			}
		}

		return cinfos;
	}
}
namespace XmlLayout { public class Word : global::Word {} }
