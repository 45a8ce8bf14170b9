/*
 * Gives one object its own tiling and offset by rewriting the mesh UVs instead of changing the
 * shared material. init runs once, saving the original UVs and taking the material's current scale
 * and offset as starting values. The setters call ChangeUV only when the value actually changes.
 * MeshFilter.mesh gives a per-object mesh copy, so other objects are unaffected.
 */
using UnityEngine;

public class Texture2UV
	: MonoBehaviour
{
	private Vector2[] uvs;
	private Mesh mesh;

	private Vector2 _offset = Vector2.zero;
	private Vector2 _tiling = Vector2.one;

	public Vector2 tiling
	{
		get {
			init();
			return _tiling;
		}
		set {
			init();
			Vector2 old = _tiling;
			_tiling = value;
			if (_tiling != old) {
				ChangeUV(_tiling, _offset);
			}
		}
	}

	public Vector2 offset
	{
		get {
			init();
			return _offset;
		}
		set {
			init();
			Vector2 old = _offset;
			_offset = value;
			if (_offset != old) {
				ChangeUV(_tiling, _offset);
			}
		}
	}

	void Start()
	{
		// It has no per-frame work and is driven only through its properties.
		enabled = false;
	}
	
	void init()
	{
		if (mesh == null) {
			MeshFilter mf = GetComponent<MeshFilter>();
			if (mf) {
				mesh = mf.mesh;
				if (mesh) {
					uvs = mesh.uv;
				}
			}
			_tiling = renderer.sharedMaterial.mainTextureScale;
			_offset = renderer.sharedMaterial.mainTextureOffset;
		}
	}

	private void ChangeUV(Vector2 tiling, Vector2 offset)
	{
		int num = uvs.Length;
		Vector2[] newUVs = new Vector2[num];
		for (int i = 0; i < num; ++i) {
			// Applies the requested tiling and offset to the original UV, then undoes the shared
			// material's own transform. Example: uv 0.5, tiling 2, offset 0.1, with material scale
			// 1 and offset 0, gives (1+0.1)/1 = 1.1.
			newUVs[i].x = (uvs[i].x * tiling.x + (offset.x - renderer.sharedMaterial.mainTextureOffset.x)) / renderer.sharedMaterial.mainTextureScale.x;
			newUVs[i].y = (uvs[i].y * tiling.y + (offset.y - renderer.sharedMaterial.mainTextureOffset.y)) / renderer.sharedMaterial.mainTextureScale.y;
		}
		mesh.uv = newUVs;
	}
}
