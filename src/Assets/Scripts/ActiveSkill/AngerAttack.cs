/*
 * Multiplies attack bias by max HP over HP: max 100, HP 25 gives 4.
 */
using UnityEngine;

namespace ActiveSkills
{
	public class AngerAttack : Attack
	{
		override protected float other_bias
		{
			get{ return (float)Data.party.max_hp/(float)Data.party.hp; }
		}
	}
}
