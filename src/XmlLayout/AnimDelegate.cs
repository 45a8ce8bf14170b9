/*
 * Time-based tweens driven by a host loop. An AnimDelegate eases a float from first_fval to
 * last_fval over duration seconds after a delay, using an iTween easing function, and passes each
 * value to a callback. AnimDelegates holds a list of them. On each Step it evaluates every entry,
 * drops those that finished or whose callback returned false, and advances the rest by the elapsed
 * time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace XmlLayout
{
	public class AnimDelegates : List<AnimDelegate> {
		public AnimDelegates() : base() {}
		/// <summary>
		/// Each entry is evaluated at its current timer before time is added, so the first call
		/// sees t = 0 and the finishing step still delivers the final value. The i-- after RemoveAt
		/// keeps the next entry from being skipped.
		/// </summary>
		public void Step(float add_time) {
			for (int i = 0; i < Count; i++) {
				AnimDelegate ad = this[i];
				bool ret = ad.Step();
				if (!ret || ad.is_end) {
					RemoveAt(i);
					i--;
				} else {
					ad.AddTime(add_time);
				}
			}
		}
		/// <summary>
		/// Returns its argument, so a tween can be added and configured in one expression.
		/// </summary>
		public AnimDelegate Add(AnimDelegate anim) {
			base.Add(anim);
			return anim;
		}
	}
	public class AnimDelegate {

		public delegate bool AnimFunc(object key, float fval);
		public delegate bool AnimFuncNode(DomNode key, float fval);
		public delegate bool AnimFuncVal(float fval);

		private object anim_func_obj;
		private AnimFunc anim_func;

		private float first_fval;
		private float last_fval;

		private float timer;

		private float delay;
		private float duration;
		private iTween.EaseType ease_type = iTween.EaseType.linear;

		public AnimDelegate(float first_fval, float last_fval, float duration, string easeing) {
			// Enum.Parse here is case-sensitive and throws for a name that is not in
			// iTween.EaseType.
			var ease_type = (iTween.EaseType)Enum.Parse(typeof(iTween.EaseType), easeing);
			Init(first_fval, last_fval, 0, duration, ease_type, null);
		}
		public AnimDelegate(float first_fval, float last_fval, float delay, float duration, string easeing) {
			var ease_type = (iTween.EaseType)Enum.Parse(typeof(iTween.EaseType), easeing);
			Init(first_fval, last_fval, delay, duration, ease_type, null);
		}
		public AnimDelegate(float first_fval, float last_fval, float duration, iTween.EaseType ease_type) {
			Init(first_fval, last_fval, 0, duration, ease_type, null);
		}
		public AnimDelegate(float first_fval, float last_fval, float delay, float duration, iTween.EaseType ease_type = iTween.EaseType.linear) {
			Init(first_fval, last_fval, delay, duration, ease_type, null);
		}
		public AnimDelegate(float first_fval, float last_fval, float duration, iTween.EaseType ease_type, AnimFuncVal func) {
			Init(first_fval, last_fval, 0, duration, ease_type, func);
		}
		public AnimDelegate(float first_fval, float last_fval, float delay, float duration, iTween.EaseType ease_type, AnimFuncVal func) {
			Init(first_fval, last_fval, delay, duration, ease_type, func);
		}

		/// <summary>
		/// True once timer reaches delay + duration.
		/// </summary>
		public bool is_end {
			get {
				return delay + duration <= timer;
			}
		}

		private void Init(float first_fval, float last_fval, float delay, float duration, iTween.EaseType ease_type, AnimFuncVal func) {
			this.first_fval = first_fval;
			this.last_fval = last_fval;
			this.delay = delay;
			this.duration = duration;
			this.ease_type = ease_type;

			SetFunc(func);
		}

		/// <summary>
		/// A value-only callback is wrapped to ignore the key. Passing null clears the callback,
		/// after which Step returns false and the list drops the tween.
		/// </summary>
		public AnimDelegate SetFunc(AnimFuncVal func) {
			anim_func_obj = null;
			if (func != null) {
				anim_func = (object key, float fval) => {
					return func(fval);
				};
			} else {
				anim_func = null;
			}
			return this;
		}
		public AnimDelegate SetFunc(DomNode obj, AnimFuncNode func) {
			anim_func_obj = obj;
			anim_func = (object key, float fval) => {
				return func((DomNode)key, fval);
			};
			return this;
		}
		public AnimDelegate SetFunc(object obj, AnimFunc func) {
			anim_func_obj = obj;
			anim_func = func;
			return this;
		}

		public void AddTime(float add_time) {
			timer += add_time;
		}

		/// <summary>
		/// Before the delay t stays 0. After it, t = (timer - delay) / duration, clamped to 1, and
		/// a duration of 0 jumps straight to 1. For delay 0.5, duration 2 and timer 1.5, t = 0.5.
		/// Returns the callback's result.
		/// </summary>
		public bool Step() {
			var ef = iTween.GetEasingFunction(ease_type);
			float t = 0;
			if (delay <= timer) {
				if (duration != 0) {
					t = (timer - delay) / duration;
				} else {
					t = 1;
				}
			}
			if (1 <= t) {
				t = 1;
			}
			float fval = ef(first_fval, last_fval, t);

			if (anim_func == null) return false;
			return anim_func(anim_func_obj, fval);
		}
	}
}
