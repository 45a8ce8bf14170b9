/*
 * Queues an ItemResult carrying the skill's def value, and def_unit when set, on the character
 * whose status owns this skill.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace ActiveSkills {
	public class UpDeffence : ASkillObj {
		public UpDeffence () {
		}

		protected override IEnumerator run () {
			var vals = new ResourceHash ();
			vals ["def"] = skill.vals ["def"];
			if (! string.IsNullOrEmpty (skill.vals ["def_unit"])) {
				vals ["def_unit"] = skill.vals ["def_unit"];
			}
			var chains = new ResourceHash ();
			// Chain keys "-4" to "4" all map to "100"; there are nine entries because "0" is
			// written twice.
			for (int ii = 0; ii < 5; ii++) {
				chains [ii.ToString ()] = "100";
				chains [(-ii).ToString ()] = "100";
			}
			var result = new ItemResult (status, vals, chains, "Diffence UP {0:#,0}");
			int idx = Data.party.GetCharacterIndex (status);
			Characters.Instance.characters [idx].GetComponent <CharacterChucker> ().AddItemResult (result);

			yield break;
		}
	}
}
