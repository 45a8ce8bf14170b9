/*
 * A hook call makes each character from GetCharacters(true) attack every monster from
 * GetMonsters(true). Each hit's damage comes from Monster.CalcDamage, using the character's attack
 * and the skill's bias. The hit is then applied to the monster, with a magic effect and sound for
 * each one.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace ActiveSkills {
	public class Magic : ASkillObj {
		int block_combo_code;
		public Magic () {
		}

		protected override IEnumerator run () {
			block_combo_code = Puzzle.Instance.next_removes_seek;

			var characters = GetCharacters (true);

			StartGuard ();
			foreach (var character in characters) {
				StartCoroutine ("make", character);
			}
			EndGuard ();

			yield break;
		}

		IEnumerator make (StatusOwner character) {
			StartGuard ();

			float bias = skill.vals.Float ("bias");
			// A zero bias is treated as 1.0.
			if (bias == 0) {
				bias = 1.0f;
			}

			var monsters = GetMonsters (true);
			foreach (var monster in monsters) {
				int atk = character.status.atk;
				int party_idx = Data.party.GetCharacterIndex (character.status);
				// Party members use their value from Data.party.atks instead of the raw status
				// atk; others keep status.atk.
				if (0 <= party_idx) {
					atk = Data.party.atks [party_idx];
				}
				float prop_bias = 0;
				int damage = monster.GetComponent <Monster> ().CalcDamage (character.status, atk, bias, out prop_bias);
				monster.GetComponent <Monster> ().Damage (character.status, damage, prop_bias);

				// The effect is chosen from this skill owner's property, not from the attacking
				// character's.
				var effect = LoadMagic (status.prop.ToString () + "0");
				effect.parent = monster.transform;
				effect.localPosition = Vector3.forward * -0.5f;
				effect.localEulerAngles = Vector3.one;
				AddSortingOrder (effect, monster.GetComponentInChildren <MonsterCharacter>().renderer.sortingOrder);

				var audio = Sounds.Play ("Sounds/attack_magic");
				audio.volume *= 2;
			}
			EndGuard ();

			yield break;
		}

		protected override int HookCallback (string key, int num, Status.Property prop) {
			StartCoroutine ("run");
			return num;
		}
	}
}
