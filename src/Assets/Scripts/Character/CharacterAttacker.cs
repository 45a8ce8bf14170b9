/*
 * Flies an attack object from where it spawns to the middle of its target in 0.15 seconds. It
 * tints every child renderer with the attacker's property colour. If the target still exists on
 * arrival, it applies damage, plays a hit sound and spawns that property's hit effect near the
 * target. The object then destroys itself.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class CharacterAttacker : MonoBehaviour
{
	public StatusOwner target;
	public Status attacker;
	public int damage;
	public float prop_bias = 1;

	// Use this for initialization
	IEnumerator Start () {
		// 前面に出て欲しい。
		foreach(Renderer rend in GetComponentsInChildren<Renderer>()) {
			rend.sortingOrder = 2;
		}
		
		float timer = 0;
		Vector3 spos = transform.position;
		// The end point is fixed at start: the target's position raised by half its
		// MonsterCharacter height.
		Vector3 target_size = target.GetComponentInChildren<MonsterCharacter>().size;
		Vector3 epos = target.transform.position + Vector3.up * target_size.y/2;
		float anim_time = 0.15f;
		MaterialPropertyBlock mpb = new MaterialPropertyBlock();
		// A MaterialPropertyBlock sets the tint per renderer without creating material copies.
		mpb.AddColor("_TintColor",Status.PropertyColor(attacker.prop));
		foreach (Renderer rend in GetComponentsInChildren<Renderer>()) {
			rend.SetPropertyBlock(mpb);
		}
		while (true) {
			timer += Time.deltaTime;
			// Clamping makes the last frame land exactly on epos and lets the equality test below
			// end the loop.
			if (anim_time < timer) {
				timer = anim_time;
			}
			Vector3 pos = transform.position;
			// x moves linearly, y eases out, and z overshoots with easeOutBack to 0.1 in front of
			// the target.
			pos.x = ((epos.x - spos.x) * timer / anim_time) + spos.x;
			pos.y = iTween.GetEasingFunction(iTween.EaseType.easeOutSine)(spos.y,epos.y,timer/anim_time);
			pos.z = iTween.GetEasingFunction(iTween.EaseType.easeOutBack)(spos.z,epos.z-0.1f,timer/anim_time);
			transform.position = pos;
			yield return 0;
			// 飛んでる途中にもしかしたらダメージで吹っ飛ぶかも知れないし…
			if (anim_time == timer) break;
		}
		// enemy がもう消滅してるかもしれんし、
		if (target) {
			Monster enemy = target.GetComponent<Monster>();
			enemy.Damage(attacker, damage,prop_bias);
			// 属性エフェクト出したい。
			string[] effects = new string[]{
			 "fireExplosionBase"
			,"iceExplosionBase"
			,"groundImpact"
			,"holyExplosionBase"
			,"deathExplosionBase"
			};
			AudioSource asc= Sounds.Play("Sounds/attack_normal3");
			asc.volume *= 3f;
			// Indexed by the numeric value of attacker.prop, so the array order follows the
			// Property enum order.
			GameObject tmp = (GameObject)Resources.Load("AttackEffects/"+effects[(int)attacker.prop]);
			GameObject effect = Instantiate(tmp) as GameObject;
			// 敵よりカメラ側に出す。
			// 敵のサイズによっても微妙に違うのだがそれじゃ敵の上の方に出てしまう
			effect.transform.position = target.transform.position + Vector3.up * target.GetComponent<Monster>().getLocalBounds().size.y/2 - Vector3.forward * 0.1f;
			effect.transform.position += (
				Vector3.right * Random.Range(-target_size.x/4,target_size.x/4)
			+	Vector3.up * Random.Range(-target_size.y/4,target_size.y/4)
			);
			effect.transform.localEulerAngles = Vector3.zero;
			effect.transform.localScale = Vector3.one;
			// 対象の前に出たい。
			foreach(Renderer rend in effect.GetComponentsInChildren<Renderer>()) {
				// One sorting step above the target's first child renderer and on its layer, so
				// the effect draws in front of it.
				rend.sortingOrder = target.GetComponentInChildren<Renderer>().sortingOrder+1;
				rend.gameObject.layer = target.gameObject.layer;
			}
		}
		Destroy(gameObject);
	}
}
