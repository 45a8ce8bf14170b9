/*
 * A pooled floating number that, once activated, waits a frame and then rises by radius + 0.5 =
 * 1.5 units with an easeOutBack tween over 0.5 s. The no setter rewrites the text only when the
 * value changes.
 */
using UnityEngine;
using System.Collections;

public class BlockNum : MonoBehaviour, Pool
{
    Word tmesh;
    private int _no;
    public int no
    {
        get { return _no; }
        set
        {
            // _no starts at 0, so assigning 0 the first time leaves the text unchanged.
            int old_no = _no;
            _no = value;
            if (old_no != value)
            {
                tmesh.text = _no.ToString();
            }
        }
    }

    private float radius = 1;

	void Awake ()
	{
        tmesh = GetComponent<Word>();
        ReActive();
	}
	
	public void ReActive()
    {
        StartCoroutine("anim");
    }


    IEnumerator anim()
    {
        yield return 0;
        renderer.sortingOrder = 10;
        iTween.MoveBy(gameObject, iTween.Hash("y", radius + 0.5f, "time", 0.5f, "easetype", iTween.EaseType.easeOutBack));
        yield return new WaitForSeconds(0.5f);
        iTween.Stop(gameObject);
    }

    public void Release()
    {
        // This guard makes a second Release, or one on an inactive or destroyed object, do
        // nothing.
        if (gameObject && gameObject.activeSelf)
        {
            iTween.Stop(gameObject);
            ObjectPool.Instance.Release(gameObject);
        }
    }
}
