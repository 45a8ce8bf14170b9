/*
 * A hook call turns the parsed block/prop entries into per-property quotas and recolors blocks one
 * by one. run fills srcs with a count for each property, then starts make on each block from
 * GetBlocks(false), 0.01 seconds apart. make gives the block the first property that still has
 * quota left, starting from a rotating offset. Once every quota reaches zero, the remaining blocks
 * are left unchanged.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace ActiveSkills {
	public class PropBlock : ASkillObj {
		int src_seek;
		Dictionary <int, int> srcs = new Dictionary <int, int> ();

		public PropBlock () {
		}

		protected override IEnumerator run () {
			var blocks = GetBlocks (false);
			var pvals = ParseVals ("block", "prop");
			foreach (var kvp in pvals) {
				if (kvp.Value.per) {
					// Example: 25 percent with 40 blocks gives a quota of 10.
					srcs [kvp.Key] = Mathf.RoundToInt (kvp.Value.fval / 100 * blocks.Count);
				} else {
					srcs [kvp.Key] = Mathf.RoundToInt (kvp.Value.fval);
				}
			}

			StartGuard ();
			foreach (var block in blocks) {
				StartCoroutine ("make", block);
				yield return new WaitForSeconds (0.01f);
			}
			EndGuard ();
		}

		IEnumerator make (PuzzleBlock block) {
			if (!block || block.die) yield break;

			StartGuard ();

			var keys = new int [srcs.Keys.Count];
			int cnt = 0;
			foreach (int key in srcs.Keys) {
				keys [cnt++] = key;
			}
			for (int ii = 0; ii < keys.Length; ii++) {
				// src_seek advances once per block, so consecutive blocks try the properties from
				// different starting points, spreading them round-robin.
				int idx = (src_seek + ii) % keys.Length;
				var key = keys [idx];
				if (0 < srcs [key]) {
					srcs [key]--;
					block.prop = (PuzzleBlock.Property)(byte)key;

					var effect = LoadEffect ("ObsoleteEffects/HealOnCharacterBase");
					effect.parent = block.transform;
					effect.localPosition = Vector3.forward * -0.2f;
					effect.localEulerAngles = Vector3.one;

					break;
				}
			}
			src_seek++;

			EndGuard ();

			yield break;
		}

		protected override int HookCallback (string key, int num, Status.Property prop) {
			StartCoroutine ("run");
			return num;
		}
	}
}
