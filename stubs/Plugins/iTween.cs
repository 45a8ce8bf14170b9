// Stand-in for iTween (pixelplacement.com), the Unity tween plugin, in the modified build the game
// used (GetEasingFunction public). Only what the game calls: Hash, MoveTo, MoveBy, ScaleTo, RotateTo,
// FadeTo, FadeUpdate, ShakePosition, Stop and the easing functions. It really tweens: each call adds an
// iTween component to the target that animates it in Update and destroys itself when done.
// Keys read: name, position, rotation, scale, amount, x, y, z, alpha, time, delay, easetype,
// islocal, ignoretimescale, oncomplete, oncompletetarget, oncompleteparams (anything else is ignored,
// as "complete" is by real iTween). Defaults as iTween's: time 1, delay 0, easeOutExpo (linear for
// fades), world space, scaled time.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class iTween : MonoBehaviour
{
	/// <summary>
	/// This enum has fewer members than iTween's EaseType, which also has easeInQuint,
	/// easeInOutQuint, easeInOutQuart, easeInOutExpo, easeInBounce, easeInOutBounce, spring and
	/// punch, so the numbers behind the names differ from iTween's; a string naming one of those is
	/// caught in Init and the tween keeps easeOutExpo.
	/// </summary>
	public enum EaseType
	{
		easeInQuad, easeOutQuad, easeInOutQuad,
		easeInCubic, easeOutCubic, easeInOutCubic,
		easeInQuart, easeOutQuart,
		easeOutQuint,
		easeInSine, easeOutSine, easeInOutSine,
		easeInExpo, easeOutExpo,
		easeInCirc, easeOutCirc, easeInOutCirc,
		linear,
		easeOutBounce,
		easeInBack, easeOutBack, easeInOutBack,
		easeInElastic, easeOutElastic, easeInOutElastic,
	}

	public delegate float EasingFunction(float start, float end, float value);

	// --- state of one running tween (public like iTween's) ---
	public string type, method, _name;
	public float time, delay;
	public EaseType easeType;
	public bool isRunning;

	Hashtable args;
	bool isLocal, useRealTime, disposed, isChild;
	float delayLeft, runningTime, percentage, lastRealTime;
	EasingFunction ease;
	Vector3 from, to, last;
	Material material;

	// ================= static API =================

	public static Hashtable Hash(params object[] args)
	{
		if (args.Length % 2 != 0) {
			Debug.LogError("Tween Error: Hash requires an even number of arguments!");
			return null;
		}
		var table = new Hashtable(args.Length / 2);
		for (int i = 0; i < args.Length - 1; i += 2) table.Add(args[i], args[i + 1]);
		return table;
	}

	public static void MoveTo(GameObject target, Hashtable args) { Launch(target, CleanArgs(args), "move", "to"); }
	public static void MoveBy(GameObject target, Hashtable args) { Launch(target, CleanArgs(args), "move", "by"); }
	public static void ScaleTo(GameObject target, Hashtable args) { Launch(target, CleanArgs(args), "scale", "to"); }
	public static void RotateTo(GameObject target, Hashtable args) { Launch(target, CleanArgs(args), "rotate", "to"); }
	public static void ShakePosition(GameObject target, Hashtable args) { Launch(target, CleanArgs(args), "shake", "position"); }

	public static void ShakePosition(GameObject target, Vector3 amount, float time)
	{
		ShakePosition(target, Hash("amount", amount, "time", time));
	}

	// FadeTo is iTween's ColorTo on the alpha: the object and each child get their own tween
	// (children never call back), linear unless an easetype is given.
	public static void FadeTo(GameObject target, Hashtable args)
	{
		args = CleanArgs(args);
		if (args.Contains("alpha")) args["a"] = args["alpha"];
		FadeToTree(target, args);
	}

	static void FadeToTree(GameObject target, Hashtable args)
	{
		if (!args.Contains("includechildren") || (bool)args["includechildren"]) {
			foreach (Transform child in Children(target.transform)) {
				var copy = (Hashtable)args.Clone();
				copy["ischild"] = true;
				FadeToTree(child.gameObject, copy);
			}
		}
		if (!args.Contains("easetype")) args["easetype"] = EaseType.linear;
		Launch(target, args, "color", "to");
	}

	// One immediate step of the alpha towards "alpha", smoothed like iTween's ColorUpdate
	// (Mathf.SmoothDamp over time*0.05 s, 0.05 s by default); time 0 sets it at once.
	public static void FadeUpdate(GameObject target, Hashtable args)
	{
		args = CleanArgs(args);
		if (!args.Contains("alpha")) return;
		float alpha = (float)args["alpha"];
		float smooth = args.Contains("time") ? (float)args["time"] * 0.05f : 0.05f;
		FadeUpdateTree(target, alpha, smooth, !args.Contains("includechildren") || (bool)args["includechildren"]);
	}

	public static void FadeUpdate(GameObject target, float alpha, float time)
	{
		FadeUpdate(target, Hash("alpha", alpha, "time", time));
	}

	static void FadeUpdateTree(GameObject target, float alpha, float smooth, bool children)
	{
		if (children) {
			foreach (Transform child in Children(target.transform)) FadeUpdateTree(child.gameObject, alpha, smooth, true);
		}
		var mat = MaterialOf(target);
		if (mat == null) return;
		Color c = mat.color;
		c.a = SmoothDampFromRest(c.a, alpha, smooth, Time.deltaTime);
		mat.color = c;
	}

	// Stops every tween on the object (not its children).
	public static void Stop(GameObject target)
	{
		foreach (var item in target.GetComponents<iTween>()) item.Dispose();
	}

	// Stops the tweens whose type+method ("moveto", "colorto", "shakeposition"...) starts with type,
	// e.g. "move" or "moveto". Tween names ("name") are not matched, as in iTween.
	public static void Stop(GameObject target, string type)
	{
		foreach (var item in target.GetComponents<iTween>()) {
			string t = item.type + item.method;
			if (t.Length >= type.Length && string.Equals(t.Substring(0, type.Length), type, StringComparison.OrdinalIgnoreCase)) {
				item.Dispose();
			}
		}
	}

	public static EasingFunction GetEasingFunction(EaseType type)
	{
		switch (type) {
		case EaseType.easeInQuad: return easeInQuad;
		case EaseType.easeOutQuad: return easeOutQuad;
		case EaseType.easeInOutQuad: return easeInOutQuad;
		case EaseType.easeInCubic: return easeInCubic;
		case EaseType.easeOutCubic: return easeOutCubic;
		case EaseType.easeInOutCubic: return easeInOutCubic;
		case EaseType.easeInQuart: return easeInQuart;
		case EaseType.easeOutQuart: return easeOutQuart;
		case EaseType.easeOutQuint: return easeOutQuint;
		case EaseType.easeInSine: return easeInSine;
		case EaseType.easeOutSine: return easeOutSine;
		case EaseType.easeInOutSine: return easeInOutSine;
		case EaseType.easeInExpo: return easeInExpo;
		case EaseType.easeOutExpo: return easeOutExpo;
		case EaseType.easeInCirc: return easeInCirc;
		case EaseType.easeOutCirc: return easeOutCirc;
		case EaseType.easeInOutCirc: return easeInOutCirc;
		case EaseType.easeOutBounce: return easeOutBounce;
		case EaseType.easeInBack: return easeInBack;
		case EaseType.easeOutBack: return easeOutBack;
		case EaseType.easeInOutBack: return easeInOutBack;
		case EaseType.easeInElastic: return easeInElastic;
		case EaseType.easeOutElastic: return easeOutElastic;
		case EaseType.easeInOutElastic: return easeInOutElastic;
		default: return linear;
		}
	}

	// ================= launching =================

	// iTween's CleanArgs: a copy with lower-case keys and int/double values made float.
	static Hashtable CleanArgs(Hashtable args)
	{
		var clean = new Hashtable(args.Count);
		foreach (DictionaryEntry e in args) {
			object v = e.Value;
			if (v is int) v = (float)(int)v;
			else if (v is double) v = (float)(double)v;
			clean[e.Key.ToString().ToLower()] = v;
		}
		return clean;
	}

	static void Launch(GameObject target, Hashtable args, string type, string method)
	{
		var tween = target.AddComponent<iTween>();
		tween.Init(args, type, method);
	}

	void Init(Hashtable args, string type, string method)
	{
		this.args = args;
		this.type = type;
		this.method = method;
		_name = args["name"] as string;
		time = args.Contains("time") ? (float)args["time"] : 1f;
		delay = args.Contains("delay") ? (float)args["delay"] : 0f;
		delayLeft = delay;
		easeType = EaseType.easeOutExpo;
		if (args.Contains("easetype")) {
			object e = args["easetype"];
			if (e is EaseType) easeType = (EaseType)e;
			else if (e is string) {
				try { easeType = (EaseType)Enum.Parse(typeof(EaseType), (string)e, true); } catch (ArgumentException) { }
			}
		}
		ease = GetEasingFunction(easeType);
		isLocal = args.Contains("islocal") && (bool)args["islocal"];
		useRealTime = args.Contains("ignoretimescale") && (bool)args["ignoretimescale"];
		isChild = args.Contains("ischild");
		lastRealTime = Time.realtimeSinceStartup;
	}

	float Delta()
	{
		if (useRealTime) {
			float now = Time.realtimeSinceStartup;
			float d = now - lastRealTime;
			lastRealTime = now;
			return d;
		}
		return Time.timeScale > 0f ? Time.deltaTime : 0f;
	}

	void Update()
	{
		if (disposed || args == null) return;
		float dt = Delta();
		if (!isRunning) {
			delayLeft -= dt;
			if (delayLeft > 0f) return;
			dt = -delayLeft;     // the part of this frame after the delay
			TweenStart();
			if (disposed) return;
		}
		runningTime += dt;
		percentage = time > 0f ? runningTime / time : 1f;
		if (percentage >= 1f) {
			percentage = 1f;
			Apply();
			isRunning = false;
			Dispose();
			CallBack("oncomplete");
		} else {
			Apply();
		}
	}

	void TweenStart()
	{
		ConflictCheck();
		if (disposed) return;
		GenerateTargets();
		isRunning = true;
	}

	// As iTween: a running tween of the same type and method is replaced, unless it is the very same
	// tween (same arguments), in which case the new one gives way.
	void ConflictCheck()
	{
		foreach (var item in GetComponents<iTween>()) {
			if (item == this || item.disposed || !item.isRunning || item.type != type) continue;
			if (item.method != method) return;
			if (SameArgs(item.args, args)) { Dispose(); return; }
			item.Dispose();
			return;
		}
	}

	static bool SameArgs(Hashtable a, Hashtable b)
	{
		if (a.Count != b.Count) return false;
		foreach (DictionaryEntry e in b) {
			if (!a.Contains(e.Key)) return false;
			if (!Equals(a[e.Key], e.Value)) return false;
		}
		return true;
	}

	void Dispose()
	{
		isRunning = false;
		disposed = true;
		Destroy(this);
	}

	void CallBack(string kind)
	{
		if (isChild || !args.Contains(kind)) return;
		var target = args.Contains(kind + "target") ? (GameObject)args[kind + "target"] : gameObject;
		var message = args[kind] as string;
		if (message == null) {
			Debug.LogError("iTween Error: Callback method references must be passed as a String!");
			return;
		}
		if (target) target.SendMessage(message, args[kind + "params"], SendMessageOptions.DontRequireReceiver);
	}

	// ================= targets and application =================

	void GenerateTargets()
	{
		Transform t = transform;
		switch (type) {
		case "move":
			if (method == "by") {
				from = last = Vector3.zero;
				to = args.Contains("amount") ? (Vector3)args["amount"] : Axes(Vector3.zero);
			} else {
				from = isLocal ? t.localPosition : t.position;
				to = from;
				if (args.Contains("position")) {
					object p = args["position"];
					if (p is Transform) to = ((Transform)p).position;
					else if (p is Vector3) to = (Vector3)p;
				} else to = Axes(from);
			}
			break;
		case "scale":
			from = t.localScale;
			to = from;
			if (args.Contains("scale")) {
				object s = args["scale"];
				if (s is Transform) to = ((Transform)s).localScale;
				else if (s is Vector3) to = (Vector3)s;
			} else to = Axes(from);
			break;
		case "rotate":
			from = isLocal ? t.localEulerAngles : t.eulerAngles;
			to = from;
			if (args.Contains("rotation")) {
				object r = args["rotation"];
				if (r is Transform) to = ((Transform)r).eulerAngles;
				else if (r is Vector3) to = (Vector3)r;
			} else to = Axes(from);
			// iTween turns the short way round (its clerp)
			to = new Vector3(Clerp(from.x, to.x, 1f), Clerp(from.y, to.y, 1f), Clerp(from.z, to.z, 1f));
			break;
		case "color":
			material = MaterialOf(gameObject);
			from.x = material != null ? material.color.a : 1f;
			to.x = args.Contains("a") ? (float)args["a"] : from.x;
			break;
		case "shake":
			from = isLocal ? t.localPosition : t.position;
			to = args.Contains("amount") ? (Vector3)args["amount"] : Axes(Vector3.zero);
			break;
		}
	}

	// The x, y, z keys over a base vector.
	Vector3 Axes(Vector3 v)
	{
		if (args.Contains("x")) v.x = (float)args["x"];
		if (args.Contains("y")) v.y = (float)args["y"];
		if (args.Contains("z")) v.z = (float)args["z"];
		return v;
	}

	Vector3 Eased()
	{
		return new Vector3(ease(from.x, to.x, percentage), ease(from.y, to.y, percentage), ease(from.z, to.z, percentage));
	}

	void Apply()
	{
		Transform t = transform;
		switch (type) {
		case "move":
			if (method == "by") {
				// relative steps in the object's own axes: iTween's Translate(step, Space.Self)
				Vector3 now = Eased();
				t.position += t.TransformDirection(now - last);
				last = now;
			} else if (isLocal) t.localPosition = Eased();
			else t.position = Eased();
			break;
		case "scale":
			t.localScale = Eased();
			break;
		case "rotate":
			if (isLocal) t.localEulerAngles = Eased();
			else t.eulerAngles = Eased();
			break;
		case "color":
			if (material != null) {
				Color c = material.color;
				c.a = ease(from.x, to.x, percentage);
				material.color = c;
			}
			break;
		case "shake": {
			// back to the start, then a random offset that shrinks to nothing
			float k = 1f - percentage;
			Vector3 shake = new Vector3(UnityEngine.Random.Range(-to.x * k, to.x * k),
			                            UnityEngine.Random.Range(-to.y * k, to.y * k),
			                            UnityEngine.Random.Range(-to.z * k, to.z * k));
			if (isLocal) t.localPosition = from + shake;
			else t.position = from + shake;
			break;
		}
		}
	}

	// ================= helpers =================

	static Material MaterialOf(GameObject go)
	{
		var r = go.GetComponent<Renderer>();
		return r != null ? r.material : null;
	}

	static List<Transform> Children(Transform t)
	{
		var list = new List<Transform>();
		for (int i = 0; i < t.childCount; i++) list.Add(t.GetChild(i));
		return list;
	}

	// Mathf.SmoothDamp starting at rest, one step of dt.
	static float SmoothDampFromRest(float current, float target, float smoothTime, float dt)
	{
		smoothTime = Math.Max(0.0001f, smoothTime);
		float omega = 2f / smoothTime;
		float x = omega * dt;
		float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
		float change = current - target;
		float output = target + (change + omega * change * dt) * exp;
		if ((target - current > 0f) == (output > target)) output = target;
		return output;
	}

	// iTween's clerp: angle interpolation that goes the short way round.
	static float Clerp(float start, float end, float value)
	{
		const float half = 180f;
		if (end - start < -half) return start + (360f - start + end) * value;
		if (end - start > half) return start - (360f - end + start) * value;
		return start + (end - start) * value;
	}

	// ================= easing (Robert Penner's equations, iTween's forms; value 0..1) =================

	static float linear(float start, float end, float value) { return start + (end - start) * value; }

	static float easeInQuad(float start, float end, float value) { end -= start; return end * value * value + start; }
	static float easeOutQuad(float start, float end, float value) { end -= start; return -end * value * (value - 2) + start; }
	static float easeInOutQuad(float start, float end, float value)
	{
		value /= .5f; end -= start;
		if (value < 1) return end / 2 * value * value + start;
		value--;
		return -end / 2 * (value * (value - 2) - 1) + start;
	}

	static float easeInCubic(float start, float end, float value) { end -= start; return end * value * value * value + start; }
	static float easeOutCubic(float start, float end, float value) { value--; end -= start; return end * (value * value * value + 1) + start; }
	static float easeInOutCubic(float start, float end, float value)
	{
		value /= .5f; end -= start;
		if (value < 1) return end / 2 * value * value * value + start;
		value -= 2;
		return end / 2 * (value * value * value + 2) + start;
	}

	static float easeInQuart(float start, float end, float value) { end -= start; return end * value * value * value * value + start; }
	static float easeOutQuart(float start, float end, float value) { value--; end -= start; return -end * (value * value * value * value - 1) + start; }

	static float easeOutQuint(float start, float end, float value) { value--; end -= start; return end * (value * value * value * value * value + 1) + start; }

	static float easeInSine(float start, float end, float value) { end -= start; return -end * (float)Math.Cos(value * (Math.PI / 2)) + end + start; }
	static float easeOutSine(float start, float end, float value) { end -= start; return end * (float)Math.Sin(value * (Math.PI / 2)) + start; }
	static float easeInOutSine(float start, float end, float value) { end -= start; return -end / 2 * ((float)Math.Cos(Math.PI * value) - 1) + start; }

	// Expo with Penner's end guards, so that a tween lands exactly on its target.
	static float easeInExpo(float start, float end, float value) { if (value == 0) return start; end -= start; return end * (float)Math.Pow(2, 10 * (value - 1)) + start; }
	static float easeOutExpo(float start, float end, float value) { if (value == 1) return end; end -= start; return end * (-(float)Math.Pow(2, -10 * value) + 1) + start; }

	static float easeInCirc(float start, float end, float value) { end -= start; return -end * ((float)Math.Sqrt(1 - value * value) - 1) + start; }
	static float easeOutCirc(float start, float end, float value) { value--; end -= start; return end * (float)Math.Sqrt(1 - value * value) + start; }
	static float easeInOutCirc(float start, float end, float value)
	{
		value /= .5f; end -= start;
		if (value < 1) return -end / 2 * ((float)Math.Sqrt(1 - value * value) - 1) + start;
		value -= 2;
		return end / 2 * ((float)Math.Sqrt(1 - value * value) + 1) + start;
	}

	static float easeOutBounce(float start, float end, float value)
	{
		end -= start;
		if (value < (1 / 2.75f)) return end * (7.5625f * value * value) + start;
		if (value < (2 / 2.75f)) { value -= (1.5f / 2.75f); return end * (7.5625f * value * value + .75f) + start; }
		if (value < (2.5f / 2.75f)) { value -= (2.25f / 2.75f); return end * (7.5625f * value * value + .9375f) + start; }
		value -= (2.625f / 2.75f);
		return end * (7.5625f * value * value + .984375f) + start;
	}

	static float easeInBack(float start, float end, float value)
	{
		end -= start;
		float s = 1.70158f;
		return end * value * value * ((s + 1) * value - s) + start;
	}
	static float easeOutBack(float start, float end, float value)
	{
		float s = 1.70158f;
		end -= start;
		value = value - 1;
		return end * (value * value * ((s + 1) * value + s) + 1) + start;
	}
	static float easeInOutBack(float start, float end, float value)
	{
		float s = 1.70158f * 1.525f;
		end -= start;
		value /= .5f;
		if (value < 1) return end / 2 * (value * value * ((s + 1) * value - s)) + start;
		value -= 2;
		return end / 2 * (value * value * ((s + 1) * value + s) + 2) + start;
	}

	// Elastic: period 0.3, amplitude |end - start|, as iTween.
	static float easeInElastic(float start, float end, float value)
	{
		end -= start;
		const float p = .3f;
		float s = p / 4;
		if (value == 0) return start;
		if (value == 1) return start + end;
		value -= 1;
		return -(end * (float)Math.Pow(2, 10 * value) * (float)Math.Sin((value - s) * (2 * Math.PI) / p)) + start;
	}
	static float easeOutElastic(float start, float end, float value)
	{
		end -= start;
		const float p = .3f;
		float s = p / 4;
		if (value == 0) return start;
		if (value == 1) return start + end;
		return end * (float)Math.Pow(2, -10 * value) * (float)Math.Sin((value - s) * (2 * Math.PI) / p) + end + start;
	}
	static float easeInOutElastic(float start, float end, float value)
	{
		end -= start;
		const float p = .3f;
		float s = p / 4;
		if (value == 0) return start;
		value /= .5f;
		if (value == 2) return start + end;
		value -= 1;
		if (value < 0) return -0.5f * (end * (float)Math.Pow(2, 10 * value) * (float)Math.Sin((value - s) * (2 * Math.PI) / p)) + start;
		return end * (float)Math.Pow(2, -10 * value) * (float)Math.Sin((value - s) * (2 * Math.PI) / p) * 0.5f + end + start;
	}
}
