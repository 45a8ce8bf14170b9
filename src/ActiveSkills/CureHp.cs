/*
 * A hook call waits one second, then queues an ItemResult carrying the skill's hp value, and
 * hp_unit when set, on the character whose status owns this skill.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace ActiveSkills {
	public class CureHp : ASkillObj {
		public CureHp () {
		}

		protected override IEnumerator run () {
			yield return new WaitForSeconds (1.0f);

			var vals = new ResourceHash ();
			vals ["hp"] = skill.vals ["hp"];
			if (! string.IsNullOrEmpty (skill.vals ["hp_unit"])) {
				vals ["hp_unit"] = skill.vals ["hp_unit"];
			}
			var chains = new ResourceHash ();
			// Chain keys "-4" to "4" each map to "100"; "0" is written twice, so there are nine
			// entries.
			for (int ii = 0; ii < 5; ii++) {
				chains [ii.ToString ()] = "100";
				chains [(-ii).ToString ()] = "100";
			}
			var result = new ItemResult (status, vals, chains, "Cure HP {0:#,0}");
			int idx = Data.party.GetCharacterIndex (status);
			Characters.Instance.characters [idx].GetComponent <CharacterChucker> ().AddItemResult (result);

			yield break;
		}

		protected override int HookCallback (string key, int num, Status.Property prop) {
			StartCoroutine ("run");
			return num;
		}
	}
}
