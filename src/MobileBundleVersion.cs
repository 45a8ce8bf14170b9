using UnityEngine;

public static class MobileBundleVersion
{
	public static string GetAppVersion()
	{
#if UNITY_ANDROID
		using(AndroidJavaClass jc = new AndroidJavaClass("jp.co.solletro.Glasgow.analog.GlogBundleVersion")) {
			return jc.CallStatic<string>("getAppVersion");
		}
#elif	UNITY_IPHONE
		return UnityEngine.iOS.Device.generation.ToString();
#elif UNITY_WP8
		return null;
#else
		return null;
#endif
	}
}
