/*
 * Skill object that adds no behavior beyond its ASkillObj base.
 */
using UnityEngine;

namespace ActiveSkills {
	public class CharacterProp : ASkillObj {
		public CharacterProp () {
		}
	}
}
