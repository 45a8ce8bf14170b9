/*
 * A sound manager on the main camera; Instance adds it on demand. Play(int) clones the vpart
 * template, and its SoundParts picks a clip by index. Play(string) builds a new AudioSource whose
 * SoundParts loads a resource by name. Both ignore a request already made in the same frame, and
 * LateUpdate empties those per-frame sets.
 */
using UnityEngine;
using System.Collections.Generic;

public class Sounds
	: MonoBehaviour
{
	private static Sounds me;
	public AudioSource vpart;
	/// <summary>
	/// A static copy of vpart, set in Awake, so that the static Play(int) can reach it.
	/// </summary>
	private static AudioSource svpart = null;

	// 名前による再生済みキャッシュ
	// 名前 → クリップ の WeakReferenceキャッシュ
	private Dictionary<string,System.WeakReference> cache_clips = new Dictionary<string,System.WeakReference>();

	// 同フレームに同じ音の再生を行わないようにするキャッシュ
	private Dictionary<int,bool> frame_nos = new Dictionary<int,bool>();
	private Dictionary<string,AudioSource> frame_resources = new Dictionary<string,AudioSource>();

	public static Sounds Instance {
		get {
			// 自分で作る
			if (!me) {
				me = Camera.main.gameObject.AddComponent<Sounds>();
			}
			return me;
		}
	}

	public AudioClip LoadResource(string resource_name)
	{
		AudioClip clip = null;

		System.WeakReference wref = null;
		if (cache_clips.TryGetValue(resource_name, out wref)) {
			if (wref.IsAlive) {
				clip = (AudioClip)wref.Target;
			}
			// Unity's truthiness check also rejects a clip that was destroyed while still
			// referenced.
			if (clip) {
				return clip;
			}
		}
		// A missing resource is cached as a weak null and returned as null; SoundParts then
		// destroys its own object.
		clip = (AudioClip)Resources.Load(resource_name);
		cache_clips[resource_name] = new System.WeakReference(clip);
		
		return clip;
	}
	
	void Awake()
	{
		svpart = vpart;
		// A newer Sounds replaces the older one, which is destroyed.
		if (me) {
			Destroy(me);
		}
		me = this;
	}

	public static void Play(int no, Transform prt)
	{
		if (Instance.frame_nos.ContainsKey(no)) {
			return;
		}
		// svpart must carry a SoundParts component, or GetComponent returns null and SetNo throws.
		AudioSource aso = (AudioSource)Instantiate(svpart);
		if (prt != null) {
			aso.transform.parent = prt;
			aso.transform.localPosition = Vector3.zero;
		} else {
			aso.transform.position = Vector3.zero;
		}
		aso.GetComponent<SoundParts>().SetNo(no);
		Instance.frame_nos[no] = true;
	}

	public static AudioSource Play(string resource, Transform prt = null)
	{
		// Returns the AudioSource already created for this resource in this frame, so the caller
		// can still adjust it.
		if (Instance.frame_resources.ContainsKey(resource)) {
			return Instance.frame_resources[resource];
		}
		GameObject obj = new GameObject();
		AudioSource aso = obj.AddComponent<AudioSource>();
		if (prt != null) {
			aso.transform.parent = prt;
			aso.transform.localPosition = Vector3.zero;
		} else {
			aso.transform.position = Vector3.zero;
		}
		obj.AddComponent<SoundParts>().SetResourceName(resource);
		Instance.frame_resources[resource] = aso;
		return aso;
	}

	private void LateUpdate()
	{
		frame_nos.Clear();
		frame_resources.Clear();
	}
}
