/*
 * A hook call deals the parsed hp value as damage to every monster and to the party. The
 * percentage form is taken of each monster's status hp and, separately, of the party's hp. The
 * flat form uses one amount for both.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace ActiveSkills {
	public class DoubleEdged : ASkillObj {
		public DoubleEdged () {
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
			// With no entry under key -1, nothing happens.
			if (pvals.ContainsKey (-1)) {
				var hp_valnum = pvals [-1];
				var monsters = GetMonsters (true);
				foreach (var monster in monsters) {
					float prop_bias = 1.0f;
					int damage = 0;
					if (hp_valnum.per) {
						damage = Mathf.RoundToInt (monster.status.hp * hp_valnum.fval / 100);
					} else {
						damage = Mathf.RoundToInt (hp_valnum.fval);
					}
					monster.GetComponent <Monster> ().Damage (status, damage, prop_bias);
				}

				{ //パーティHP減算
					int damage = 0;
					if (hp_valnum.per) {
						damage = Mathf.RoundToInt (Data.party.hp * hp_valnum.fval / 100);
					} else {
						damage = Mathf.RoundToInt (hp_valnum.fval);
					}
					foreach (var character in Characters.Instance.characters) {
						if (character) {
							character.GetComponent <CharacterChucker> ().Damage (damage);
						}
					}
					// Every character chucker is shown the same damage, but only positive damage
					// is taken from party hp.
					if (0 < damage) Data.party.hp -= damage;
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
