/*
 * Can never be the last skill itself; its next skill is ActiveSkillPanel.last_skill_no.
 */
using UnityEngine;

namespace ActiveSkills {
	public class LastSkill : ASkillObj {
		public LastSkill () {
		}

		public override bool is_canlast {
			get {
				return false;
			}
		}

		public override int next_skill_no {
			get {
				return ActiveSkillPanel.last_skill_no;
			}
		}
	}
}
