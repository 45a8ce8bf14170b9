/*
 * Skill object that adds nothing to its ASkillObj base class.
 */
using UnityEngine;

namespace ActiveSkills {
	public class CounterAttack : ASkillObj {
		public CounterAttack () {
		}
	}
}
