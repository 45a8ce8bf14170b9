/*
 * Applies configured stat changes to the current characters and monsters through a status hook,
 * and shows a floating telop listing the changes over each of them. run records every affected
 * Status, registers HookStatusCallback, then fills changes from the parsed keys and builds the
 * message. From then on the callback adjusts any stat value read for a recorded Status. A lefthp
 * entry makes every change except maxhp wait until party HP is at or below a threshold.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace ActiveSkills {
	public class ChangeStatus : ASkillObj {
		/// <summary>
		/// Used as a set of affected statuses; Dictionary.Add throws if the same Status is added
		/// twice.
		/// </summary>
		Dictionary <Status, bool> statuses = new Dictionary <Status, bool> ();
		/// <summary>
		/// Parsed change per key, filled only for keys with a nonzero value under entry -1.
		/// </summary>
		Dictionary <string, ValNum> changes = new Dictionary <string, ValNum> ();

		public ChangeStatus () {
		}

		/// <summary>
		/// lefthp is a condition rather than a stat change, so it produces no message line.
		/// </summary>
		static string[] keys = new string[] {
			"atk",
			"def",
			"maxhp",
			"maxsp",
			"luk",
			"enemyexp",
			"cost",
			"sper",
			"lefthp",
		};

		protected override IEnumerator run () {
			var characters = new List <StatusOwner> ();
			foreach (var character in GetCharacters (false)) {
				characters.Add (character);
				statuses.Add (character.status, true);
			}

			var monsters = new List <StatusOwner> ();
			foreach (var monster in GetMonsters (false)) {
				monsters.Add (monster);
				statuses.Add (monster.status, true);
			}

			AddStatusHook (new Status.HookStatus (HookStatusCallback));

			string message = string.Empty;
			foreach (var key in keys) {
				var pvals = ParseVals (key, string.Empty);
				ValNum valnum;
				if (pvals != null && pvals.TryGetValue (-1, out valnum)) {
					// A zero change is skipped entirely, so it adds neither a hook effect nor a
					// message line.
					if (valnum.fval == 0) continue;

					changes [key] = valnum;

					switch (key) {
					case "lefthp": continue;
					case "atk": message += "攻撃力"; break;
					case "def": message += "防御力"; break;
					case "maxhp": message += "最大HP"; break;
					case "maxsp": message += "最大SP"; break;
					case "luk": message += "運"; break;
					case "enemyexp": message += "獲得経験値"; break;
					case "cost": message += "コスト"; break;
					case "sper": message += "タマゴ確率"; break;
					}
					if (0 < valnum.fval) {
						message += " UP!";
					} else {
						message += " Down!";
					}
					message += "\n";
				}
			}

			foreach (var character in characters) {
				var telop = LoadResource ("AskillTelop");
				telop.GetComponent <Word> ().text = message;
				telop.parent = character.transform;
				telop.localPosition = Vector3.up * 0.5f;

				AddSortingOrder (telop, character.GetComponentInChildren <Renderer> ().sortingOrder + 1);

				iTween.MoveBy (telop.gameObject, iTween.Hash ("y", 1.5f, "time", 1, "easetype", iTween.EaseType.easeInOutBack));

				Object.Destroy (telop.gameObject, 1.5f);
			}
			foreach (var monster in monsters) {
				var telop = LoadResource ("AskillTelop");
				telop.GetComponent <Word> ().text = message;
				telop.parent = monster.transform;
				// Monster telops start above the sprite's height and fall with a bounce, while
				// character telops rise.
				telop.localPosition = Vector3.up * (monster.GetComponentInChildren <MonsterCharacter> ().size.y  + 1);

				AddSortingOrder (telop, monster.GetComponentInChildren <Renderer> ().sortingOrder + 1);

				iTween.MoveBy (telop.gameObject, iTween.Hash ("y", -1.5f, "time", 1, "easetype", iTween.EaseType.easeOutBounce));

				Object.Destroy (telop.gameObject, 1.5f);
			}

			yield break;
		}

		protected int HookStatusCallback (Status cstatus, string param, int val) {
			if (statuses.ContainsKey (cstatus)) {
				ValNum barrier_valnum;
				// (最大HPはしきい値の計算に使うので、しきい値を見ない)
				if (param != "maxhp" && changes.TryGetValue ("lefthp", out barrier_valnum)) {
					if (Data.party == null) return val;

					float left_hp = 0;
					if (barrier_valnum.per) {
						// Example: lefthp of 30 percent with max_hp 1000 gives a threshold of 300;
						// while party hp is above 300 the value comes back unchanged.
						left_hp = Mathf.RoundToInt (Data.party.max_hp * barrier_valnum.fval / 100);
					} else {
						left_hp = Mathf.RoundToInt (barrier_valnum.fval);
					}

					if (left_hp < Data.party.hp) return val;
				}

				ValNum valnum;
				if (changes.TryGetValue (param, out valnum)) {
					if (valnum.per) {
						// Example: atk 200 with a 10 percent change becomes 220; a flat change
						// adds the rounded fval instead.
						val = Mathf.RoundToInt (val + val * valnum.fval / 100);
					} else {
						val += Mathf.RoundToInt (valnum.fval);
					}
				}
			}

			return val;
		}
	}
}
