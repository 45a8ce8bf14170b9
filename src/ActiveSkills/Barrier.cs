/*
 * Reduces damage whose property matches a parsed barrier entry, by a percentage or a flat amount,
 * never below zero; other hook keys return the value unchanged.
 */
using UnityEngine;

namespace ActiveSkills {
	public class Barrier : ASkillObj {
		public Barrier () {
		}

		protected override int HookCallback (string key, int num, Status.Property prop) {
			if (key == "damage") {
				var src = ParseVals ("barrier", "prop");
				foreach (var pair in src) {
					if ((byte)pair.Key == (byte)prop) {
						// Example: 200 damage with a 25 percent entry loses 50, leaving 150.
						if (pair.Value.per) {
							num -= Mathf.RoundToInt (num * pair.Value.fval / 100);
						} else {
							num -= Mathf.RoundToInt (pair.Value.fval);
						}
						if (num < 0) num = 0;
					}
				}

				return num;
			} else {
				return num;
			}
		}
	}
}
