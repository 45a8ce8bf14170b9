/*
 * One lamp segment that picks its look by shifting the mesh UVs: rump_type sets the column and on
 * sets the row. Update redraws only when either value changes, and Make must run first to store
 * the helper and original UVs.
 */
using UnityEngine;
using System.Linq.Expressions;

public class Rump : MonoBehaviour {
	MeshHelper mh;
	Vector2[] init_uvs;
	public enum RumpType {
		Chucker,
		Character,
	};
	public RumpType rump_type = RumpType.Chucker;
	RumpType old_rump_type = RumpType.Chucker;
	public bool on = false;
	bool old_on = false;

	public void Make(float height){
		mh = GetComponent<MeshHelper>();
		mh.Scale(Vector3.one * height);
		init_uvs = mh.mesh.uv;
	}
	
	// Update is called once per frame
	void Update () {
		if(old_rump_type != rump_type || old_on != on){
			ReDraw ();
			old_rump_type = rump_type;
			old_on = on;
		}
	}

	public void ReDraw(){
		// Restores the original UVs first so shifts never add up.
		mh.mesh.uv = init_uvs;
		// For example, a lit Character lamp shifts by (1, 1).
		mh.MoveUV(new Vector2((int)rump_type, on ? 1 : 0));
	}
}
