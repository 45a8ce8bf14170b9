/*
 * A hook call starts run, which takes the blocks from GetBlocks(true) and starts a make coroutine
 * for each, 0.01 seconds apart; make doubles the block's scale and attaches an effect to it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace ActiveSkills {
	public class BigBlock : ASkillObj {
		int src_seek;
		public BigBlock () {
		}

		protected override IEnumerator run () {
			var blocks = GetBlocks (true);

			StartGuard ();
			foreach (var block in blocks) {
				StartCoroutine ("make", block);
				yield return new WaitForSeconds (0.01f);
			}
			EndGuard ();
		}

		IEnumerator make (PuzzleBlock block) {
			// Blocks destroyed or marked dead during the staggered loop are skipped.
			if (!block || block.die) yield break;

			StartGuard ();

			block.ChangeScale (2);

			var effect = LoadEffect ("ObsoleteEffects/HealOnCharacterBase");
			effect.parent = block.transform;
			effect.localPosition = Vector3.forward * -0.2f;
			effect.localEulerAngles = Vector3.one;

			EndGuard ();

			yield break;
		}

		protected override int HookCallback (string key, int num, Status.Property prop) {
			var blocks = GetBlocks (true);
			StartCoroutine ("run");

			return num;
		}
	}
}
