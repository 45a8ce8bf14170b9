/*
 * Draws a full-screen black overlay whose alpha falls by 0.4 per second, so it fades out from
 * opaque in 2.5 seconds and then removes itself.
 */
using UnityEngine;

public class FadeInGUI : MonoBehaviour
{
	Texture2D fadeTexture;
	GUIStyle backgroundStyle;
	float alpha = 1.0f;
	void OnGUI ()
	{
		if ( fadeTexture == null )
		{
			fadeTexture = new Texture2D( 1, 1 );
			backgroundStyle = new GUIStyle();
			backgroundStyle.normal.background = fadeTexture;
		}
		
		alpha -= Time.deltaTime * 0.4f;
		alpha = Mathf.Clamp01( alpha );
		
		if (alpha != 0)
		{
			Color fadeColor = Color.black;
			fadeColor.a = alpha;
			fadeTexture.SetPixel( 0, 0 , fadeColor );
			fadeTexture.Apply ();
			// A depth of -1000 draws this label in front of OnGUI content that has a higher depth.
			GUI.depth = -1000;
			GUI.Label( new Rect( 0, 0, Screen.width, Screen.height ), fadeTexture, backgroundStyle );
		}
		else
		{
			Destroy(this);
		}
	}
}
