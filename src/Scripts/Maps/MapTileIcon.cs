/*
 * Animates the icon on a map tile: a start marker (91), a goal (92), a monster (90) or an item
 * icon. Progress is a counter, step_state, that three things move: NextStep from outside, Update
 * when it starts an animation, and each animation coroutine when its visible part ends. next_wait,
 * which NextStep returns, finishes once the counter reaches a multiple of 3. For an item, NextStep
 * moves 0 to 1, Update starts item_get and sets 2, and item_get sets 3 after 0.2 s.
 */
using UnityEngine;
using System.Collections;

public class MapTileIcon : MapTile
{
    public const int TILE_FIRST_NO = 75;

    float timer;
    int step_state;

    Vector3 init_pos = Vector3.zero;
    Vector3 init_euler = Vector3.zero;

    /// <summary>
    /// Start and goal icons use the full tile size. Every other icon is half size, which is 0.05
    /// with TILE_SIZE 0.1.
    /// </summary>
    protected override float size
    {
        get
        {
            switch (no)
            {
                case 91: case 92: return base.size;
            }
            return base.size / 2;
        }
    }

    protected override void Start()
    {
        base.Start();
        // A random start phase keeps monster icons from bobbing in step with each other.
        timer = Random.Range(0f, 10f);
        init_pos = transform.localPosition;
        init_euler = transform.localEulerAngles;
    }

    void Update()
    {
        timer += Time.deltaTime;
        if (no == 90)
        {
            if (step_state == 0)
            {
                // Idle bobbing: yaw swings up to 180 degrees either way around its start, x sways
                // by 0.025 and y by 0.01.
                transform.localEulerAngles = init_euler - Vector3.up * 180 * Mathf.Cos(timer / 2);
                transform.localPosition = init_pos +
                    Vector3.right * Mathf.Sin(timer) * 0.1f / 4 +
                    Vector3.up * Mathf.Cos(timer * 4) * 0.1f / 10;
            }
            else if (step_state == 1)
            {
                // A monster takes two NextStep calls. The first (to 1) plays monster_step and ends
                // at 3. The second (to 4) plays monster_die and ends at 6.
                StartCoroutine("monster_step");
                step_state++;
            }
            else if (step_state == 4)
            {
                StartCoroutine("monster_die");
                step_state++;
            }
        }
        else if (no == 92)
        {
            if (step_state == 1)
            {
                StartCoroutine("goal_step");
                step_state++;
            }
            if (4 <= step_state)
                step_state++;
        }
        else if (no == 91)
        {
            // The start icon has no animation. Its counter climbs by itself each frame, so a
            // pending NextStep wait ends without anything playing.
            if (step_state != 1)
                step_state++;
            if (4 <= step_state)
                step_state++;
        }
        else
        {
            if (step_state == 1)
            {
                StartCoroutine("item_get");
                step_state++;
            }
            if (4 <= step_state)
                step_state++;
        }
    }

    IEnumerator goal_step()
    {
        PanelChoice.Instance.ReleaseAllBGM();
        yield return new WaitForSeconds(1f);
        PanelChoice.Instance.PlayBGM("Sounds/goal_bm");
        MapTiles.Instance.GoalEffect(transform.position);
        yield return new WaitForSeconds(1f);

        step_state++;
    }

    IEnumerator item_get()
    {
        iTween.MoveBy(gameObject, iTween.Hash(
            "y", size * 0.5f,
            "islocal", true,
            "time", 0.4f, "easetype", iTween.EaseType.easeInBack));
        iTween.RotateTo(gameObject, iTween.Hash(
            "y", 720, "islocal", true,
            "time", 0.4f, "easetype", iTween.EaseType.easeInBack));
        iTween.FadeTo(gameObject, iTween.Hash(
            "alpha", 0,
            "delay", 0.4f,
            "time", 0.4f, "easetype", iTween.EaseType.linear));
        yield return new WaitForSeconds(0.2f);
        // Raising the counter here, before the fade ends, lets the caller's NextStep wait finish
        // after 0.2 s while the icon keeps animating.
        step_state++;
        yield return new WaitForSeconds(0.2f);
        // Destroy waits until MapTiles has no walk in progress.
        while (MapTiles.Instance.animating)
            yield return 0;
        Destroy(gameObject);
    }

    IEnumerator monster_step()
    {
        int bvec = 1;
        // Steps away from the tile centre, so an icon right of centre moves left. It then
        // overshoots by 20% and settles half a size out: 0.05, 0.06 and 0.025 from init_pos.
        if (0 < transform.localPosition.x)
            bvec = -1;
        iTween.MoveTo(gameObject, iTween.Hash(
            "position", init_pos - Vector3.right * size * bvec,
            "islocal", true,
            "time", 0.1f,
            "easetype", iTween.EaseType.easeInOutQuad));
        iTween.RotateTo(gameObject, iTween.Hash("y", 0 < bvec ? 180 : 0,
            "islocal", true,
            "time", 0.05f,
            "easetype", iTween.EaseType.easeInOutQuad));
        yield return new WaitForSeconds(0.2f);
        iTween.MoveTo(gameObject, iTween.Hash(
            "position", init_pos - Vector3.right * size * 1.2f * bvec,
            "islocal", true,
            "time", 0.2f,
            "easetype", iTween.EaseType.easeInOutQuad));
        yield return new WaitForSeconds(0.2f);
        iTween.MoveTo(gameObject, iTween.Hash(
            "position", init_pos - Vector3.right * size / 2 * bvec,
            "islocal", true,
            "time", 0.2f,
            "easetype", iTween.EaseType.easeInOutElastic));
        yield return new WaitForSeconds(0.2f);
        step_state++;
    }

    IEnumerator monster_die()
    {
        iTween.ScaleTo(gameObject, iTween.Hash(
            "y", 3f,
            "time", 0.2f,
            "islocal", true,
            "easetype", iTween.EaseType.easeInOutCirc));
        iTween.FadeTo(gameObject, iTween.Hash(
            "alpha", 0,
            "time", 0.2f));
        yield return new WaitForSeconds(0.1f);
        step_state++;
    }

    public Coroutine NextStep()
    {
        step_state++;
        return StartCoroutine("next_wait");
    }
    public IEnumerator next_wait()
    {
        while (true)
        {
            yield return 0;
            if (step_state % 3 == 0)
                break;
        }
    }
}
