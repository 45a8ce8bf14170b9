/*
 * Copies the attached renderer's sorting order into order every frame.
 */
using UnityEngine;

public class RenderOrderChecker : MonoBehaviour {
    public int order;

    void Update()
    {
        if (renderer)
        {
            order = renderer.sortingOrder;
        }
    }
}
