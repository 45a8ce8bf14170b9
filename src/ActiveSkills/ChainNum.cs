/*
 * When run, lowers the puzzle's combo_start_num by the skill's chainnum value, and adds the same
 * amount back when the object is destroyed.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace ActiveSkills {
	public class ChainNum : ASkillObj {
		int rental_num;
		public ChainNum () {
		}

		protected override IEnumerator run () {
			StartGuard ();

			rental_num = skill.vals.Int ("chainnum");
			if (Puzzle.Instance) {
				Puzzle.Instance.combo_start_num -= rental_num;
			}

			EndGuard ();

			yield break;
		}

		/// <summary>
		/// Restores only what run subtracted; rental_num stays zero if run never ran.
		/// </summary>
		protected override void OnDestroy () {
			if (Puzzle.Instance) {
				Puzzle.Instance.combo_start_num += rental_num;
			}

			base.OnDestroy ();
		}
	}
}
