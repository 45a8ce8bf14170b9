/*
 * A hook call starts run, which adds bomb blocks to the puzzle one every half second, each through
 * its own make coroutine.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace ActiveSkills {
	public class Bomb : ASkillObj {
		public Bomb () {
		}

		protected override IEnumerator run () {
			StartGuard ();
			// num here is the member from the base class, not HookCallback's parameter.
			for(int ii = 0; ii < num; ii++) {
				StartCoroutine ("make");
				yield return new WaitForSeconds (0.5f);
			}
			EndGuard ();
		}

		IEnumerator make () {
			StartGuard ();

			Puzzle.Instance.Add (PuzzleBlock.Property.Bomb);

			EndGuard ();

			yield break;
		}

		protected override int HookCallback (string key, int num, Status.Property prop) {
			StartCoroutine ("run");

			return num;
		}
	}
}
