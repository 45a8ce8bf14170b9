/*
 * Builds and drives the board map. Once Data.adventure exists, Start lays one tile per dungeon
 * along a path, picks each tile's icon and starts pos_anim. GoTo and NextDice only move the target
 * index no and set the animating flag. pos_anim then walks old_no toward no one tile per pass,
 * calling Data.NextDungeon and logging an analytics screen at each step. On arrival it clears the
 * flag and goes on to the goal or the next stage. Awake publishes the single instance through
 * Instance.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class MapTiles : MonoBehaviour
{
    public const float TILE_SIZE = 0.1f;

    public Transform vtile;

    public int no = 0;
    Transform born;
    Transform chara;

    PanelAssistant pa;
    bool _animating = false;

    MapTileIcon icon;

    int old_no;

    static MapTiles me = null;
    public int now
    {
        get { return old_no; }
    }
    public static MapTiles Instance { get { return me; } }

    List<MapTile> tiles = new List<MapTile>();
    List<Vector3> tile_poses = new List<Vector3>();

    void Awake()
    {
        me = this;
    }
    IEnumerator Start()
    {
        born = transform.Find("Born");
        chara = transform.Find("Chara");
        while (Data.adventure == null)
            yield return 0;

        var dungeons = Data.adventure.dungeons;

        Vector3 pos = Vector3.zero;

        for (int ii = 0; ii < dungeons.Count; ii++)
        {
            Dungeon dungeon = dungeons[ii];
            Transform ttile = (Transform)Instantiate(vtile);
            ttile.parent = born;
            ttile.localPosition = pos;
            ttile.localScale = Vector3.one;
            MapTile mt = ttile.GetComponent<MapTile>();
            mt.no = dungeon.tile;
            var mticon = ttile.GetComponentInChildren<MapTileIcon>();
            // Icons are chosen in this order: the first dungeon gets the start icon and the last
            // gets the goal. After that, a dungeon with monsters gets the monster icon, and
            // otherwise the first item's icon is used. An item with no icon (a negative number),
            // or no item at all, removes the icon object.
            if (ii == 0)
            {
                mticon.no = 91;
            }
            else if (ii == dungeons.Count - 1)
            {
                mticon.no = 92;
            }
            else if (dungeon.monsters.Count != 0)
            {
                mticon.no = 90;
            }
            else if (dungeon.items.Length != 0)
            {
                int icon_no = Item.GetMapTileIcon((Item.ItemType)dungeon.items[0]);
                if (0 <= icon_no)
                {
                    mticon.no = icon_no;
                }
                else
                {
                    Destroy(mticon.gameObject);
                }
            }
            else
            {
                Destroy(mticon.gameObject);
            }
            tiles.Add(mt);

            int dx = 0, dz = 0;
            // tvec picks the direction to the next tile, each step one TILE_SIZE long: 0 is +z, 1
            // is +x, 2 is -z and 3 is -x. Any other value places the next tile on top of this one.
            switch (dungeon.tvec)
            {
                case 0: dz = 1; break;
                case 1: dx = 1; break;
                case 2: dz = -1; break;
                case 3: dx = -1; break;
            }
            tile_poses.Add(pos);
            pos += new Vector3(dx, 0, dz) * TILE_SIZE;
            ttile.gameObject.SetActive(false);
        }

        old_no = no;
        SetCharaY(0f);
        // Born is shifted so the starting tile sits at this object's origin.
        SetCenter(tiles[no].transform.localPosition);
        StartCoroutine("pos_anim");

        for (int ii = 0; ii < Data.adventure.dungeons.Count; ii++)
        {
            // The walk is aimed at the first dungeon that has monsters.
            if (0 < Data.adventure.dungeons[ii].monsters.Count)
            {
                GoTo(ii);
                break;
            }
        }
        chara.gameObject.SetActive(false);
    }

    void Update()
    {
        if (!pa)
        {
            pa = GetComponent<AdPanelAssistant>();
        }

        // While paused, the assistant's collider centre eases 5 units down, and it eases back when
        // unpaused. This uses VTime.deltaTime, since Unity's scaled Time.deltaTime is zero at
        // timeScale 0.
        if (Time.timeScale == 0)
        {
            pa.colliderCenter = Vector3.Lerp(pa.colliderCenter, -Vector3.up * 5, VTime.deltaTime * 3);
        }
        else
        {
            pa.colliderCenter = Vector3.Lerp(pa.colliderCenter, Vector3.zero, VTime.deltaTime * 3);
        }
    }

    public bool animating
    {
        get
        {
            return _animating;
        }
    }

    public void GoTo(int dungeon_seek)
    {
        no = dungeon_seek;
        // Clamps to the last dungeon: with 10 dungeons, GoTo(12) sets no to 9.
        if (Data.adventure.dungeons.Count - 1 < no)
            no = Data.adventure.dungeons.Count - 1;
        _animating = true;
    }

    public void NextDice(int step)
    {
        // A boss or goal dungeon stops a dice move, whether it is the start tile or one passed on
        // the way. From no = 3, a roll of 4 with a boss at 5 ends at 5.
        if (Data.adventure.dungeons[no].is_boss || Data.adventure.dungeons[no].is_goal)
            return;

        int next_no = no + step;
        for (int ii = no + 1; ii <= next_no; ii++)
        {
            Dungeon dungeon = Data.adventure.dungeons[ii];
            no++;
            _animating = true;
            if (Data.adventure.dungeons[ii].is_boss || Data.adventure.dungeons[ii].is_goal)
                return;
        }
    }

    IEnumerator FadeIn()
    {
        yield break;
    }
    IEnumerator FadeOut()
    {
        _animating = false;
				Puzzle.Instance.ResetComboTimer();
        yield break;
    }

    IEnumerator pos_anim()
    {
        bool fade_flag = true;
        while (true)
        {
            if (old_no != no)
            {
                if (fade_flag)
                    StartCoroutine("FadeIn");

                if (icon)
                {
                    yield return icon.NextStep();
                    Destroy(icon.gameObject, 0.6f);
                }

                fade_flag = false;
                Vector3 now_pos = tiles[old_no].transform.localPosition;
                // Moves one tile per pass toward no, forward or back.
                old_no += (int)Mathf.Sign(no - old_no);
                Dungeon dungeon = Data.NextDungeon();

                GoogleAnalytics.GAScreen ga_log = new GoogleAnalytics.GAScreen();
                ga_log.title = dungeon.adventure.category.group.name + "/" + dungeon.adventure.category.name + "/" + dungeon.adventure.name + " " + dungeon.no;
                // The analytics path turns underscores in the adventure key into slashes, so key
                // a_b becomes a/b.
                ga_log.path = Application.loadedLevelName + "/" + dungeon.adventure.adventure_key.Replace('_', '/') + '/' + dungeon.no;
                GoogleAnalytics.Instance.Add(ga_log);

                // On arrival, FadeOut clears animating. After 0.5 s, a goal dungeon calls
                // Places.Instance.Goal; any other dungeon waits for story_started before the next
                // stage. Tiles passed on the way go to the next stage at once.
                if (old_no == no)
                {
                    StartCoroutine("FadeOut");
                    fade_flag = true;
                    yield return new WaitForSeconds(0.5f);
                    // ゴール
                    if (Data.CurrentDungeon().is_goal)
                    {
                        Places.Instance.Goal();
                    }
                    else
                    {
                        while (!story_started)
                            yield return 0;
                        GWall.Instance.NextStage();
                    }
                }
                else
                {
                    GWall.Instance.NextStage();
                }
            }
            yield return 0;
        }
    }

    public bool story_started = false;
    void SetCenter(Vector3 lpos)
    {
        born.localPosition = -lpos;

    }
    void SetCharaY(float y)
    {
        chara.localPosition = Vector3.up * (0.05f + y);
        // Lifts the character 0.05 plus y above the board and pulls it back a quarter tile, 0.025,
        // along world z.
        chara.position -= Vector3.forward * TILE_SIZE / 4;
    }

    public void GoalEffect(Vector3 goal_pos)
    {
        StartCoroutine("goal_anim", goal_pos);
    }
    IEnumerator goal_anim(Vector3 goal_pos)
    {
        for (int ii = 0; ii < 5; ii++)
        {
            GameObject go = (GameObject)Instantiate(Resources.Load("AttackEffects/HappyNewYear"));
            // Spawns five effects 0.7 s apart. Each is offset at random within about one tile
            // sideways, one to one and a half tiles up, and up to one tile along z.
            go.transform.position = goal_pos + new Vector3(
                Random.Range(-1, 1f), Random.Range(1, 1.5f), Random.Range(0f, 1f)) * TILE_SIZE;
            yield return new WaitForSeconds(0.7f);
        }
    }
}
