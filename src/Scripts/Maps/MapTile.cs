/*
 * Places one map tile as a camera-facing quad cut from a 15-by-7 tile sheet, and fades it in or
 * out. FadeIn runs fade_in, which chains two FadeTo calls with an iTween move and then puts the
 * starting shared material back on this tile and its child tiles. FadeTo stores its arguments in
 * fields that the fade_to coroutine reads. alpha_from carries the last alpha reached into the next
 * fade.
 */
using UnityEngine;
using System.Collections;

public class MapTile : MonoBehaviour
{
    const int TILE_X_NUM = 15;
    const int TILE_Y_NUM = 7;

    public int tx;
    public int ty;

    /// <summary>
    /// Linear index into the sheet, row by row with 15 tiles per row: no = 32 sets tx = 2 and ty =
    /// 2.
    /// </summary>
    public int no
    {
        get { return ty * TILE_X_NUM + tx; }
        set
        {
            tx = value % TILE_X_NUM;
            ty = value / TILE_X_NUM;
        }
    }

    protected virtual float size { get { return MapTiles.TILE_SIZE; } }

    Material init_material;
    void Awake()
    {
        init_material = renderer.sharedMaterial;
    }

    public void ResetMaterial()
    {
        renderer.sharedMaterial = init_material;
    }

    float fade_delay;
    Vector3 fade_pos = Vector3.zero;
    public void FadeIn(float delay, Vector3 pos)
    {
        fade_delay = delay;
        fade_pos = pos;
        StartCoroutine("fade_in");
    }

    IEnumerator fade_in()
    {
        // This first FadeTo has no delay and zero time, so its coroutine runs to the end inside
        // StartCoroutine. It sets alpha_from to 0 before the second call overwrites the shared
        // fade fields.
        FadeTo(0, 0, 0);
        FadeTo(1, fade_delay, 0.25f);
        iTween.MoveTo(gameObject, iTween.Hash(
            "position", fade_pos,
            "islocal", true,
            "delay", fade_delay,
            "time", 0.25f));

        yield return new WaitForSeconds(fade_delay + 0.25f);
        yield return 0;
        yield return 0;
        foreach (var mt in GetComponentsInChildren<MapTile>())
        {
            mt.ResetMaterial();
        }
    }

    float alpha_from = 1;
    float alpha_to;
    float alpha_delay;
    float alpha_timer;

    public void FadeTo(float alpha_to, float delay, float timer)
    {
        this.alpha_to = alpha_to;
        alpha_delay = delay;
        alpha_timer = timer;
        StartCoroutine("fade_to");
    }
    IEnumerator fade_to()
    {
        if (alpha_delay != 0)
        {
            yield return new WaitForSeconds(alpha_delay);
        }
        float alpha = alpha_from;
        float timer = 0;
        var rends = GetComponentsInChildren<Renderer>();
        while (true)
        {
            // Zero time jumps straight to the target. Otherwise the alpha follows a linear ramp:
            // going from 0 to 1 over 0.25 s gives 0.5 at timer 0.125.
            if (alpha_timer == 0)
                alpha = alpha_to;
            else
                alpha = (alpha_to - alpha_from) * timer / alpha_timer + alpha_from;
            var col = Color.white;
            col.a = alpha;
            foreach (var rend in rends)
            {
                if (!rend)
                    continue;
                MeshHelper mh = MeshHelper.Attach(rend);
                mh.Color(col);
            }
            timer += Time.deltaTime;
            if (alpha_timer <= timer)
                break;
            yield return 0;
        }
        alpha_from = alpha_to;
    }

    protected virtual void Start()
    {
        MeshHelper mim = MeshHelper.Attach(this);
        mim.Scale(Vector3.one * size);
        // Sheet rows count from the bottom in UV space, so ty = 0 maps to row 6.
        mim.MoveUV(new Vector2(tx, TILE_Y_NUM - (ty + 1)));
        renderer.sortingOrder = 0;
        transform.eulerAngles = Camera.main.transform.eulerAngles;
    }

    void Update()
    {
        transform.eulerAngles = Camera.main.transform.eulerAngles;
    }
}
