/*
 * Sets order once on its own renderer and on child renderers without their own RenderOrder, then
 * removes itself.
 */
using UnityEngine;

public class RenderOrder : MonoBehaviour {
    public int order;
	// Use this for initialization
	void Start () {
        foreach (var r in GetComponentsInChildren<Renderer>())
        {
            var temp = r.GetComponent<RenderOrder>();
            if (!temp || r == renderer)
            {
                r.sortingOrder = order;
            }
        }
        Destroy(this);
	}
}
