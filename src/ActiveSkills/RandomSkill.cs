using UnityEngine;

namespace ActiveSkills {
	/// <summary>
	/// Picks a random next skill number from 1 to Skill.Length inclusive.
	/// </summary>
	public class RandomSkill : ASkillObj {
		public RandomSkill () {
		}

		public override int next_skill_no {
			get {
				return Random.Range (0, Skill.Length) + 1;
			}
		}
	}
}
