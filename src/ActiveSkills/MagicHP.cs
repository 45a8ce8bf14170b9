/*
 * A hook call deals the parsed hp amount to every monster from GetMonsters(true) and plays a magic
 * sound for each hit; the party takes no damage.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace ActiveSkills {
	public class MagicHP : ASkillObj {
		public MagicHP () {
		}

		protected override IEnumerator run () {
			StartGuard ();
			StartCoroutine ("make");
			EndGuard ();

			yield break;
		}

		IEnumerator make () {
			StartGuard ();

			var pvals = ParseVals ("hp", string.Empty);
			if (pvals.ContainsKey (-1)) {
				var hp_valnum = pvals [-1];
				var monsters = GetMonsters (true);
				foreach (var monster in monsters) {
					float prop_bias = 1.0f;
					int damage = 0;
					if (hp_valnum.per) {
						// Example: 20 percent against a monster whose status hp is 500 deals 100.
						damage = Mathf.RoundToInt (monster.status.hp * hp_valnum.fval / 100);
					} else {
						damage = Mathf.RoundToInt (hp_valnum.fval);
					}
					monster.GetComponent <Monster> ().Damage (status, damage, prop_bias);

					var audio = Sounds.Play ("Sounds/attack_magic");
					audio.volume *= 2;
				}
			}

			EndGuard ();

			yield break;
		}

		protected override int HookCallback (string key, int num, Status.Property prop) {
			StartCoroutine ("run");
			return num;
		}
	}
}
