/*
 * Attack skill: each run gives every target character one block through CharacterChucker.AddBlock,
 * weighted by the "bias" value (0 read as 1) times other_bias. A hook firing starts a fresh run.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace ActiveSkills
{
	public class Attack : ASkillObj
	{
		virtual protected float other_bias
		{
			get{ return 1.0f; }
		}
		
		int block_combo_code;
		
		override protected IEnumerator run()
		{
			// Read once per run so all blocks of that run share one combo code.
			block_combo_code = Puzzle.Instance.next_removes_seek;
			
			List<StatusOwner> characters = GetCharacters(true);
			
			// The guard keeps can_destroy false while the per-character work starts.
			StartGuard();
			foreach( StatusOwner character in characters )
			{
				StartCoroutine("make",character);
			}
			EndGuard();
			
			yield break;
		}
		
		IEnumerator make(StatusOwner character)
		{
			StartGuard();
			float bias = skill.vals.Float("bias");
			if( 0 == bias ) bias = 1.0f;
			bias *= other_bias;
			character.GetComponent<CharacterChucker>().AddBlock( block_combo_code, 0, 1, bias);
			EndGuard();
			yield break;
		}
		
		override protected int HookCallback(string key, int num, Status.Property prop)
		{
			StartCoroutine("run");

			return num;
		}
	}
}
