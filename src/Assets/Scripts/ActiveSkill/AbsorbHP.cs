/*
 * Skill object that adds nothing to the ASkillObj base behaviour.
 */
using UnityEngine;

namespace ActiveSkills
{
	public class AbsorbHP : ASkillObj
	{
	}
}
