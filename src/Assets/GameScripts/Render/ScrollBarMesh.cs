/*
 * Sizes and offsets one of three stacked scroll bar quads by index and picks its texture band.
 */
using UnityEngine;

public partial class ScrollBar {
	// 上端・中央・下端の3枚を縦に並べる。下端より下の頂点はReDrawで伸ばされる
	void mesh_pos_func(int idx, ref Vector3 rotate, ref Vector3 pos, ref Vector3 scale, ref Vector2[] uvs) {
		float[] tops = { 0f, -0.5f, -0.75f };
		float[] heights = { 0.5f, 0.25f, 0.5f };
		scale.y *= heights[idx];
		pos += Vector3.up * (tops[idx] - heights[idx] * 0.5f);
		for (int i = 0; i < uvs.Length; ++i) {
			// Index 0 samples v 0.5 to 1, index 1 only the row v 0.5, and index 2 v 0 to 0.5.
			uvs[i].y = (idx == 0 ? 0.5f : 0f) + uvs[i].y * (idx == 1 ? 0f : 0.5f) + (idx == 1 ? 0.5f : 0f);
		}
	}
}
