/*
 * A hook call lowers each monster's coin and attaches a web cocoon effect to it. A plus entry
 * subtracts from the current coin, either a percentage of enemy_coin or a flat amount. A fix entry
 * then overwrites coin with enemy_coin minus its own amount, so fix wins when both entries are
 * set.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace ActiveSkills {
	public class Slow : ASkillObj {
		public Slow () {
		}

		protected override IEnumerator run () {
			StartGuard ();
			StartCoroutine ("make");
			EndGuard ();

			yield break;
		}

		IEnumerator make () {
			StartGuard ();

			var monsters = GetMonsters (true);
			foreach (var monster in monsters) {
				var pvals = ParseVals ("plus", string.Empty);
				ValNum plus;
				if (pvals != null && pvals.TryGetValue (-1, out plus)) {
					int plus_coin = 0;
					if (plus.per) {
						plus_coin = Mathf.RoundToInt (monster.status.enemy_coin * plus.fval / 100);
					} else {
						plus_coin = Mathf.RoundToInt (plus.fval);
					}
					monster.status.coin -= plus_coin;
				}

				pvals = ParseVals ("fix", string.Empty);
				ValNum fix;
				if (pvals != null && pvals.TryGetValue (-1, out fix)) {
					if (fix.per) {
						// Example: enemy_coin 200 with a 25 percent fix sets coin to 150; a flat
						// fix of 30 sets it to 170.
						monster.status.coin = Mathf.RoundToInt (monster.status.enemy_coin - monster.status.enemy_coin * fix.fval / 100);
					} else {
						monster.status.coin = Mathf.RoundToInt (monster.status.enemy_coin - fix.fval);
					}
				}

				var effect = LoadEffect ("webCocoonBase");
				effect.parent = monster.transform;
				// The effect is raised to the monster sprite's height and placed slightly toward
				// the camera.
				effect.localPosition = Vector3.forward * -0.5f + Vector3.up * monster.GetComponentInChildren <MonsterCharacter>().size.y;
				effect.localEulerAngles = Vector3.one;
				AddSortingOrder (effect, monster.GetComponentInChildren <MonsterCharacter>().renderer.sortingOrder);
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
