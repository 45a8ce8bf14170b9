// Stand-in for Reward, the game's facade over the offer-wall SDKs (appC, AppDriver, Tapjoy) that grant
// crystals for installing other apps. There are no offer walls here: the buttons stay visible, opening
// one logs a line and nothing is ever granted.
using UnityEngine;

public class Reward
{
	static Reward instance;

	public static Reward Instance {
		get {
			if (instance == null) instance = new Reward();
			return instance;
		}
	}

	// Whether the shop shows the button of this offer wall ("appc", "appdriver", "tapjoy").
	public bool CanVisibleRwd(string rwd_id)
	{
		return true;
	}

	public void OpenAppcReward(string id)
	{
		Debug.Log("Reward: the appC offer wall is not available here (" + id + ")");
	}

	public void OpenAppDRwd()
	{
		Debug.Log("Reward: the AppDriver offer wall is not available here");
	}

	public void OpenTapJoyReward()
	{
		Debug.Log("Reward: the Tapjoy offer wall is not available here");
	}

	// Would collect the rewards earned on the appC wall; there are none.
	public void CheckAppcReward(string id)
	{
	}
}
