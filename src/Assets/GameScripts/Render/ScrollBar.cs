/*
 * Shapes and places a scroll bar mesh from a top fraction, a visible fraction and a width/height
 * size; every setter marks it dirty and Update redraws it.
 */
using UnityEngine;

public partial class ScrollBar : MonoBehaviour {
	
	float _top_per;
	float _height_per = 1f;
	Vector2 _size = Vector2.one;
	
	public float top_per { get { return _top_per; } set { _top_per = value; redraw_flag = true; } }
	public float height_per { get { return _height_per; } set { _height_per = value; redraw_flag = true; } }
	public Vector2 size { get { return _size; } set { _size = value; redraw_flag = true; } }
	
	Vector3[] init_vertices;
	
	void Start () {
		
		MeshHelper mh = GetComponent<MeshHelper>();
		
		mh.MultiplyMesh (3, mesh_pos_func);
		
		// Kept as the unscaled shape; each ReDraw starts from a copy, so changes never pile up.
		init_vertices = mh.mesh.vertices;
		
	}
	
	bool redraw_flag = true;
	void ReDraw () {
		
		if (init_vertices == null) return;
		
		// When all content is visible, no bar is drawn.
		if (1f <= _height_per) {
			renderer.enabled = false;
			return;
		}
		
		renderer.enabled = true;
		
		// Example: size (0.01, 1), top_per 0.5 and height_per 0.5 give scroll_length 0.25 and
		// bar_height 0.48; vertices below half a width are pulled down by bar_height to stretch
		// the bar, then all vertices move down by scroll_length.
		float scroll_length = size.y * top_per * (1 - _height_per);
		float bar_height = size.y * _height_per - size.x*2f;
		
		if (bar_height < -size.x) bar_height = -size.x;
		
		MeshHelper bar_mesh = GetComponent<MeshHelper>();
		
		Vector3[] vertices = new Vector3[init_vertices.Length];
		System.Array.Copy (init_vertices, vertices, init_vertices.Length); 
		
		for (int i = 0; i < vertices.Length; i++) {
			
			Vector3 p = vertices[i];
			p *= size.x;
			
			if (p.y < -0.5f*size.x) p.y -= bar_height;
			
			p.y -= scroll_length;
			vertices[i] = p;
			
		}
		
		bar_mesh.mesh.vertices = vertices;
		
		redraw_flag = false;
		
	}
	void Update () {
		if (redraw_flag) ReDraw ();
	}

}
