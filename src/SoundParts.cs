/*
 * A one-shot player on an AudioSource object. Start takes the clip by resource name through
 * Sounds.LoadResource, or else by index into audios, then plays it. The whole GameObject is
 * destroyed once a non-looping clip stops or when no clip was found. SetNo or SetResourceName must
 * run before Start, as Sounds.Play does right after creating the object.
 */
using UnityEngine;
using System.Collections;

public class SoundParts
	: MonoBehaviour
{
	public AudioClip[] audios;

	private int no = 0;

	private string resource_name = null;
	
	private IEnumerator Start()
	{
		if (resource_name != null) {
			audio.clip = Sounds.Instance.LoadResource(resource_name);
		} else {
			audio.clip = audios[no];
		}
		if (!audio.clip) {
			Destroy(gameObject);
			yield break;
		}
		gameObject.name = "SoundParts:" + audio.clip.name;
		audio.Play();
		// Disabling the component does not stop this coroutine, which keeps polling every frame.
		enabled = false;
		for (;;) {
			yield return 0;
			if (!audio.loop && !audio.isPlaying) {
				Destroy(gameObject);
			}
		}
	}

	public void SetNo(int no)
	{
		this.no = no;
	}

	public void SetResourceName(string resource_name)
	{
		this.resource_name = resource_name;
	}
}
