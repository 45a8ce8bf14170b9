/*
 * Skill object with no behavior beyond its ASkillObj base class.
 */
using UnityEngine;

namespace ActiveSkills {
	public class Shuffle : ASkillObj {
		public Shuffle () {
		}
	}
}
