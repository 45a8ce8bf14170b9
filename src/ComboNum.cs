/*
 * A pooled combo label. After waiting one frame, it destroys itself for counts of 1 or less.
 * Otherwise it shows "N Combo" with a rating line in the property's color, grows its height
 * elastically over 1 s, fades over 0.5 s and returns to the pool.
 */
using UnityEngine;
using System.Collections;

public class ComboNum : MonoBehaviour, Pool
{
    Word tmesh;
    public int no = 0;
    public Status.Property prop = Status.Property.None;

	void Awake ()
    {
        StartCoroutine("anim");
	}

    public void ReActive()
    {
        StartCoroutine("anim");
    }


    IEnumerator anim()
    {
        if (renderer) renderer.enabled = true;
        // no and prop are read only after this wait, so values set in the spawning frame are used.
        yield return 0;
        renderer.enabled = true;
        if (no <= 1)
        {
            Object.Destroy(gameObject);
            yield break;
        }

        tmesh = GetComponent<Word>();
        renderer.sortingOrder = 10;

        string text = no + " Combo";
        // Thresholds are checked from highest down and the first match wins. For example, 20 gives
        // "Wonderful", while 2 or 3 get no second line.
        if (32 <= no) text += "\nWicked";
        else if (26 <= no) text += "\nFantastic";
        else if (18 <= no) text += "\nWonderful";
        else if (12 <= no) text += "\nGreat";
        else if (8 <= no) text += "\nNice";
        else if (4 <= no) text += "\nGood";

        tmesh.text = text;
        tmesh.color = Status.PropertyColor(prop);
        tmesh.outlineColor.a = 1;


        float init_height = tmesh.height;
        for (float timer = 0; timer <= 1f; timer += Time.deltaTime)
        {
            // Height eases from half of its starting value up to the full value; a starting value
            // of 1 begins at 0.5.
            tmesh.height = iTween.GetEasingFunction(iTween.EaseType.easeOutElastic).Invoke(init_height * 0.5f, init_height, timer / 1f);

            yield return 0;
        }

        for (float timer = 0; timer <= 0.5f; timer += Time.deltaTime)
        {
            // Text and outline alpha both fall linearly from 1 to 0.
            tmesh.color.a = 1 - timer / 0.5f;
            tmesh.outlineColor.a = 1 - timer / 0.5f;
            yield return 0;
        }

        ObjectPool.Instance.Release(gameObject);
    }
}
