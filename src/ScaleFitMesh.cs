/*
 * In Start, MeshHelper.Scale is called with the transform's scale, localScale is reset to one, and
 * the component then destroys itself. With children set, this runs for every MeshFilter below.
 * Each direct child of such a node also has its localScale and localPosition multiplied by the old
 * scale, so it keeps its apparent size and place.
 */
using UnityEngine;

public class ScaleFitMesh
	: MonoBehaviour
{
	public bool children = false;
	
	private void Start()
	{
		if (children) {
			// 子オブジェクトを反映
			MeshFilter[] meshs = GetComponentsInChildren<MeshFilter>();
			foreach (MeshFilter mesh in meshs) {
				MeshHelper helper = MeshHelper.Attach(mesh);

				// コライダーあったら、scaleして、それをlocalScaleに反映
				Vector3 vec = mesh.transform.localScale;
				helper.Scale(vec);
				mesh.transform.localScale = Vector3.one;

				// その子オブジェクトもscaleかける
				foreach (Transform t in mesh.transform) {
					if (mesh.transform != t) {
						Vector3 vec2 = t.localScale;
						vec2.x *= vec.x;
						vec2.y *= vec.y;
						vec2.z *= vec.z;
						t.localScale = vec2;
						Vector3 vec3 = t.localPosition;
						vec3.x *= vec.x;
						vec3.y *= vec.y;
						vec3.z *= vec.z;
						t.localPosition = vec3;
					}
				}
			}
		} else {
			MeshHelper helper = MeshHelper.Attach(this);

			// コライダーあったら、scaleして、それをlocalScaleに反映
			Vector3 vec = transform.localScale;
			helper.Scale(vec);
			transform.localScale = Vector3.one;
		}
		// Runs only once, because the component removes itself after Start.
		Destroy(this);
	}
}
