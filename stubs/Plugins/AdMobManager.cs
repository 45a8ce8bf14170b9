// Stand-in for AdMobManager, the game's wrapper of the Google AdMob ad SDK (banner/interstitial ads on
// the title, footer and loading screens). There are no ads here: show() shows nothing and grants nothing.
// instance stays null until something adds the component (Awake sets it), as with the real one.
using UnityEngine;

public class AdMobManager : MonoBehaviour
{
	public static AdMobManager instance;

	void Awake()
	{
		instance = this;
	}

	void OnDestroy()
	{
		if (instance == this) instance = null;
	}

	public void show()
	{
		Debug.Log("AdMobManager: no ads here");
	}
}
