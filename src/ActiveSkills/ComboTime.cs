/*
 * Skill object with no behavior of its own beyond ASkillObj.
 */
using UnityEngine;

namespace ActiveSkills {
	public class ComboTime : ASkillObj {
		public ComboTime () {
		}
	}
}
