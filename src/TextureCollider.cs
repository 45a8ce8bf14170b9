/*
 * Builds a polygon from a texture's alpha channel for use as collider points. MakeVectors finds
 * the first opaque pixel in scan order and traces the outer boundary with an 8-neighbour walk
 * until it returns there. It then drops collinear points, optionally keeps only the max_num most
 * significant corners, and maps pixels to 0–1 space relative to center.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class TextureCollider
{
	public TextureCollider()
	{
	}

	/// <summary>
	/// Textureから、コライダーを作る
	/// </summary>
	/// <returns>コライダー</returns>
	/// <param name="tex">テクスチャ</param>
	/// <param name="rect">テクスチャの範囲</param>
	/// <param name="center">原点からの位置。0.0～1.0</param>
	/// <param name="max_num">点の最大数。0以下なら無制限</param>
	/// <remarks>
	/// そこそこ重い処理なので
	/// 実行時にやるのはおすすめしない。
	/// </remarks>
	public static Vector2[] MakeVectors(Texture2D tex, Rect rect, Vector2 center, int max_num)
	{
		// 当たり判定の縁に使う点
		List<Vector2> pos2s = new List<Vector2>();

		int ins_x = (int)rect.x;
		int ins_y = (int)rect.y;
		int ins_width = (int)rect.width;
		int ins_height = (int)rect.height;
		// rect's y counts from the top and GetPixels counts from the bottom, hence the flipped y.
		// Row 0 of colors is the lowest row of the region, and the scan below starts there.
		Color[] colors = tex.GetPixels(ins_x, tex.height - ins_y - ins_height, ins_width, ins_height);

		// 外周の点
		// colors[y * ins_width + x].a が　0.5より大きいなら true, そうでないないならfalseが使われる

		// 数えたら true
		bool[,] exists = new bool[ins_width, ins_height];

		// 一番上で一番左の、透明でない点を探す
		bool is_found = false;
		int top_x = 0;
		int top_y = 0;
		for (int y = 0; y < ins_height; ++y) {
			for (int x = 0; x < ins_width; ++x) {
				exists[x, y] = true;	// とにかく数えておけ
				bool f = 0.5f < colors[y * ins_width + x].a;

				// top_x, top_yを見つけた
				if (f) {
					top_x = x;
					top_y = y;
					is_found = true;
					break;
				}
			}
			if (is_found) {
				// 見つけた
				break;
			}
		}
		// If no pixel is opaque, the walk starts at (0,0), finds no neighbour and stops, and the
		// result is an empty array.
		int pos_x = top_x;
		int pos_y = top_y;
		pos2s.Add(new Vector2(pos_x, pos_y));

		// 周囲8近傍
		int[][] poses = new int[][] {
			new int[] {   0,  -1 },	// 上
			new int[] {   1,  -1 },	// 右上
			new int[] {   1,   0 },	// 右
			new int[] {   1,   1 },	// 右下
			new int[] {   0,   1 },	// 下
			new int[] {  -1,   1 },	// 左下
			new int[] {  -1,   0 },	// 左
			new int[] {  -1,  -1 },	// 左上
		};
		int base_pos = 0;

		// 時計回りに外周開始
		for(;;) {
			// ここからベース位置の分をずらすって事をしないと
			// 向きでずれる。ベース位置から6をたした値でずらせば
			// たぶんOK
			for (int i = 0; i < poses.Length; ++i) {
				// The search begins at base_pos, which is the last move plus 6, i.e. two steps
				// back around the ring. Example: after a move right (index 2), base_pos is 8, so
				// the next search starts at index 0.
				int l_i = (i + base_pos) % poses.Length;
				int l_pos_x = pos_x + poses[l_i][0];
				int l_pos_y = pos_y + poses[l_i][1];
				// 範囲外は検査せず
				if (l_pos_x < 0 || ins_width <= l_pos_x || l_pos_y < 0 || ins_height <= l_pos_y) {
					continue;
				}
				bool f = 0.5f < colors[l_pos_y * ins_width + l_pos_x].a;

				// 非透明ピクセルを見つけた
				if (f) {
					pos_x = l_pos_x;
					pos_y = l_pos_y;
					pos2s.Add(new Vector2(pos_x, pos_y));
					base_pos = l_i + 6;
					break;
				}
			}

			// 1周したら終了。
			if (pos_x == top_x && pos_y == top_y) {
				// The walk ends only back at the start pixel, so the start is added again as the
				// last point. That duplicate is removed after simplification.
				break;
			}
		}

		// 無駄な頂点を削除
		BarbarVectors(pos2s);
		// 最後の連続した頂点を削除
		pos2s.RemoveAt(pos2s.Count - 1);

		// Each point scores mag/aver1 + ang/aver2. mag is the sum of its two squared edge lengths
		// in region-normalised units, and ang is its turn angle. Example: with averages 0.02 and
		// 30, a point with mag 0.04 and angle 90 scores 2+3 = 5. The max_num highest-scoring
		// points are kept.
		if (0 < max_num && max_num < pos2s.Count) {
			float[] n1s = new float[pos2s.Count];
			float[] n2s = new float[pos2s.Count];
			float aver1 = 0, aver2 = 0;
			for (int i = 0; i < pos2s.Count; ++i) {
				Vector2 posn0 = pos2s[(i + 1) % pos2s.Count] - pos2s[i];
				Vector2 posn1 = pos2s[i] - pos2s[(i - 1 + pos2s.Count) % pos2s.Count];
				// ほんで、正規化して
				posn0 = new Vector2(posn0.x / ins_width, posn0.y / ins_height);
				posn1 = new Vector2(posn1.x / ins_width, posn1.y / ins_height);
				// 長さ二乗と角度ということにして
				float mag = posn0.sqrMagnitude + posn1.sqrMagnitude;
				float ang = Vector2.Angle(posn0, posn1);
				n1s[i] = mag;
				n2s[i] = ang;
				aver1 += mag;
				aver2 += ang;
			}
			// 平均
			aver1 /= pos2s.Count;
			aver2 /= pos2s.Count;

			float[] rsn = new float[pos2s.Count];
			float tot = 0;
			// 距離と角度それぞれを平均で割って足す
			for (int i = 0; i < pos2s.Count; ++i) {
				float rs = n1s[i] / aver1 + n2s[i] / aver2;
				rsn[i] = rs;
				tot += rs;
			}
			
			// 値と索引のセットが入った
			SortedDictionary<float,List<int>> bin = new SortedDictionary<float, List<int>>();
			for (int i = 0; i < pos2s.Count; ++i) {
				float f = rsn[i];
				// Points with equal scores share one list, so a tie keeps all of its indices.
				if (!bin.ContainsKey(f)) {
					bin.Add(f, new List<int>());
				}
				bin[f].Add(i);
			}
			// 値の索引を持つDictionary
			SortedDictionary<int,bool> sk = new SortedDictionary<int, bool>();
			float[] bin_keys = new float[bin.Keys.Count];
			bin.Keys.CopyTo(bin_keys, 0);
			// 降順にする
			Array.Reverse(bin_keys);
			// 値が大きい順に格納していく
			foreach (float key in bin_keys) {
				foreach (int ind in bin[key]) {
					// sk keeps its keys sorted, so the kept points come back in outline order.
					sk.Add(ind, true);
					// このままだと、max_num以上に格納される
					if (max_num <= sk.Count) {
						break;
					}
				}
				// だから、ここでも制限
				if (max_num <= sk.Count) {
					break;
				}
			}
			// 上のやつで得た索引のリスト
			List<Vector2> tmp_poses = new List<Vector2>();
			foreach (int key in sk.Keys) {
				tmp_poses.Add(pos2s[key]);
			}
			pos2s = tmp_poses;
			// Removing points can create new collinear runs, so simplification runs again.
			BarbarVectors(pos2s);
		}

		Vector2 [] vectors = new Vector2[pos2s.Count];
		int n = 0;
		foreach (Vector2 p2 in pos2s) {
			// The 0.5 moves to pixel centres. Example: x 9 in a 20-wide region gives 9.5/20 =
			// 0.475, and with center.x 0.5 this becomes −0.025.
			vectors[n++] = new Vector2((p2.x + 0.5f) / ins_width, (p2.y + 0.5f) / ins_height) - center;
		}
		return vectors;
	}

	// 移動方向が変わらない頂点を削除
	private static void BarbarVectors(List<Vector2> poses)
	{
		// When two consecutive edges point the same way, the middle point is removed and i steps
		// back to recheck its new neighbours. Example: (0,0),(1,0),(2,0) loses (1,0). The first
		// and last points are never removed.
		for (int i = 2; i < poses.Count; ++i) {
			// 差分
			Vector2 s1 = poses[i] - poses[i - 1];
			Vector2 s0 = poses[i - 1] - poses[i - 2];
			if (s1.normalized == s0.normalized) {
				poses.RemoveAt(i - 1);
				i--;
			}
		}
	}
}
