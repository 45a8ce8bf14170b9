/*
 * Draws one puzzle circle as a jiggling, multi-layer disc mesh and then plays out what happens to
 * it once it is cleared. Awake builds a static template mesh once, and ReActive starts
 * change_vecs, a per-frame coroutine that rebuilds the vertices from bradius, force_swing,
 * force_deg and force_per. The focus, hint and effect coroutines only write those fields, or write
 * vertex colors through Light. GoCharacter detaches the circle from its block and picks one exit
 * route by prop: a special effect, a drop, or a flight to matching characters through
 * go_statusowners and go_statusowner. Each route's coroutine ends by handing the object back to
 * ObjectPool.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class BlockCircle : MonoBehaviour, Pool
{
    public const float PULU_SIZE = 0.25f;
    public const float CENTER_PULU_SIZE = 0.5f;
    public const float DELETE_TIME = 0.1f;
    public const float SIZE_BIAS = 1.25f;
    public const float RENDER_BIAS = 1.25f;
    /// <summary>
    /// Equals SIZE_BIAS / 2 * RENDER_BIAS. The template disc has radius 0.5 and change_vecs scales
    /// it by bradius * render_radius * 2, so at size 1 and bradius 1 a circle is drawn with radius
    /// 0.78125.
    /// </summary>
    public const float ONE_RENDER_RADIUS = 0.78125f; //*1.25

    /// <summary>
    /// Prefab cloned once per target character in go_statusowners.
    /// </summary>
    public GameObject vcircle;

    public Transform vnum;
    /// <summary>
    /// Live number marker taken from the pool while focused. It is released on unfocus, on refocus
    /// and in GoCharacter.
    /// </summary>
    Transform tnum;
    public Transform vcoin;
    public BlockCoin coin;
    public Status egg_status;

    bool _focus = false;
    bool _hint = false;
    int _chain_idx = 0;
    PuzzleBlock.Property _prop = PuzzleBlock.Property.None;
    public PuzzleBlock.Property prop
    {
        get { return _prop; }
        set
        {
            PuzzleBlock.Property old = _prop;
            _prop = value;
            // Only a real change rewrites the UVs, so assigning the same property again does
            // nothing.
            if (old != value) {
                ChangePropUV();
            }
        }
    }

    public float size = 1f;

    //半径倍率
    private float bradius = 1f;
    /// <summary>
    /// At size 1 this gives 0.625, so check_radius is 1.25, and bomb casts a circle of twice that.
    /// </summary>
    public float radius { get { return size * SIZE_BIAS / 2; } }
    public float check_radius { get { return radius + 0.625f; } }
    public float render_radius { get { return size * ONE_RENDER_RADIUS; } }

    public bool focus
    {
        get { return _focus; }
        set
        {
            // Only transitions act. Gaining focus plays the sound at double volume and restarts
            // focus_anim from its beginning. Losing focus starts unfocus_anim, which yields to a
            // running focus_anim.
            if (_focus != value) {
                if (value) {
                    AudioSource s = Sounds.Play("Sounds/poyo", transform);
                    s.volume *= 2;
                    StopCoroutine("focus_anim");
                    StartCoroutine("focus_anim");
                } else {
                    StartCoroutine("unfocus_anim");
                }
            }
            _focus = value;
        }
    }

    public bool hint
    {
        get { return _hint; }
        set
        {
            // Any change stops the pulse. Turning the hint off restores the base colors through
            // Light(1).
            if (_hint != value) {
                StopCoroutine("hint_anim");
                if (value) {
                    StartCoroutine("hint_anim");
                } else {
                    Light(1);
                }
            }
            _hint = value;
        }
    }

    public int chain_idx
    {
        get { return _chain_idx; }
        set
        {
            // Indices from sp_num - 1 upward carry a coin. With sp_num 5, indices 4 and up get one
            // and lower indices drop theirs. This runs on every assignment, even when the value is
            // unchanged.
            if (value < Puzzle.Instance.sp_num - 1) {
                DestroyCoin();
            } else {
                MakeCoin();
            }

            _chain_idx = value;
        }
    }

    void MakeCoin()
    {
        // An active coin is kept. A missing or inactive one is replaced by a pooled instance,
        // parented here with a reset local transform.
        if (!coin || !coin.gameObject.activeSelf) {
            coin = ObjectPool.Instance.Create(vcoin.gameObject).GetComponent<BlockCoin>();
            coin.circle = this;

            coin.transform.parent = transform;
            coin.transform.localPosition = Vector3.zero;
            coin.transform.localEulerAngles = Vector3.zero;
            coin.transform.localScale = Vector3.one;
        }
    }

    void DestroyCoin()
    {
        // A coin that is already inactive is not released again. The reference is cleared either
        // way.
        if (coin && coin.gameObject.activeSelf) {
            ObjectPool.Instance.Release(coin.gameObject);
        }
        coin = null;
    }

    PuzzleBlock _block = null;
    public PuzzleBlock block
    {
        get
        {
            // Looked up lazily from the parent and cached. Awake clears the cache.
            if (_block == null && transform.parent) {
                _block = transform.parent.GetComponent<PuzzleBlock>();
            }
            return _block;
        }
    }

    /// <summary>
    /// UVs per property, computed once and shared by every circle. init_uv holds the template's
    /// unscaled UVs.
    /// </summary>
    static Dictionary<PuzzleBlock.Property, Vector2[]> init_uvs = new Dictionary<PuzzleBlock.Property, Vector2[]>();
    static Vector2[] init_uv = null;

    static Mesh init_mesh = null;
    /// <summary>
    /// Indexed [layer][ring][vertex] and holding mesh vertex indices, filled by InitMesh and walked
    /// by change_vecs.
    /// </summary>
    static int[][][] pidxs = null;
    static Vector3[] all_init_vecs = null;
    static Color[] init_unfocus = null;
    static Color[] init_focus = null;
    /// <summary>
    /// Per-instance colour arrays. Light overwrites their entries, so they are copies of the static
    /// templates and must not share them.
    /// </summary>
    Vector3[] init_vecs;
    Color[] unfocus_colors;
    Color[] focus_colors;

    /// <summary>
    /// Squared magnitude of the kick being animated now. ForceAnim only replaces it with a stronger
    /// one.
    /// </summary>
    float animating_force = 0;
    public float force_swing;
    public float force_deg;
    public float force_per;

    /// <summary>
    /// True while focus_anim runs. unfocus_anim and ChangePropUV check it.
    /// </summary>
    bool focusing = false;

    void Awake()
    {
        // The first circle to wake builds the shared template. Later circles reuse it.
        if (init_mesh == null) {
            InitMesh();
        }
        _block = null;

        MeshHelper mh = MeshHelper.Attach(this);
        mh.mesh = init_mesh;
        mh.mesh.MarkDynamic();

        // Mesh.vertices returns a copy, so this is the circle's undeformed shape. change_vecs
        // copies it afresh before each rebuild so deformations never accumulate.
        init_vecs = mh.mesh.vertices;

        unfocus_colors = new Color[init_unfocus.Length];
        focus_colors = new Color[init_focus.Length];
        System.Array.Copy(init_unfocus, unfocus_colors, init_unfocus.Length);
        System.Array.Copy(init_focus, focus_colors, init_focus.Length);

        ReActive();
    }

    public void ReActive()
    {
        // Returns every per-use field to its resting value so a pooled circle starts clean, then
        // starts the vertex coroutine.
        transform.localPosition = Vector3.zero;
        renderer.enabled = true;
        gameObject.layer = LayerMask.NameToLayer("Puzzle");
        renderer.sortingOrder = 0;
        force_swing = 0;
        force_deg = 0;
        force_per = 0;
        animating_force = 0;
        coin = null;
        egg_status = null;
        size = 1f;
        bradius = 1f;
        Light(1);

        StartCoroutine("change_vecs");
    }

    public void ChangePropUV()
    {
        MeshHelper mh = MeshHelper.Attach(this);
        Vector2[] uvs = null;
        // On the first request for a property, the icon rect is read from the layout file. The
        // base UVs are scaled by the rect size and moved to its corner, and the result is cached.
        // Because each layer's base V is offset by -li, layer li samples li icon heights below the
        // rect.
        if (init_uvs.TryGetValue(prop, out uvs)) {
            mh.mesh.uv = uvs;
        } else {
            XmlLayout.File file = new XmlLayout.File("propbigicon:" + (int)prop);

            XmlLayout.File.TextureInfo ti = file.texture;
            mh.mesh.uv = init_uv;
            mh.ScaleUV(new Vector2(ti.rect.width, ti.rect.height));
            mh.MoveUV(new Vector2(ti.rect.x, ti.rect.y));

            init_uvs[prop] = mh.mesh.uv;
        }
        // While focus_anim runs, the freshly set UVs are shifted down by 0.125.
        if (focusing) {
            mh.MoveUV(Vector3.up * -0.125f);
        }
    }

    void InitMesh()
    {
        // Builds four stacked layers, each of three rings.
        int layer_num = 4;
        pidxs = new int[layer_num][][];
        int nidx = 0;


        int hole_layer_num = 3;
        List<Vector3> init_vecs = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        for (int li = 0; li < layer_num; li++) {
            pidxs[li] = new int[hole_layer_num][];
            float a = 0.5f;
            for (int hi = 0; hi < hole_layer_num; hi++) {
                // For hi = 0 the shift count -1 is masked to 31, and 4 * (1 << 31) wraps to 0, so
                // the check yields one centre vertex. Rings 1 and 2 get 4 and 8 vertices, 13 per
                // layer and 52 in all.
                int rn = 4 * (1 << (hi - 1));
                if (rn == 0) {
                    rn = 1;
                }
                pidxs[li][hi] = new int[rn];

                // The ring radii come out as 0, 0.25 and 0.5.
                float base_rn = hi / (hole_layer_num - 1f);
                float rn_f = base_rn * a;
                for (int ri = 0; ri < rn; ri++) {
                    float x = Mathf.Cos(2 * Mathf.PI * ri / rn) * rn_f;
                    float y = Mathf.Sin(2 * Mathf.PI * ri / rn) * rn_f;

                    // Layer 0 is flat at z 0. For layer 1, the centre sits at -0.5 * 0.02 - 0.01 =
                    // -0.02 and the rim at -0.01, so the middle bulges and later layers sit
                    // further toward negative z.
                    float z = (-Mathf.Sqrt(a * a - rn_f * rn_f)) * li * 0.02f - 0.01f * li;

                    Vector3 v = new Vector3(x, y, z);
                    init_vecs.Add(v);
                    // V is lowered by the layer index, giving each layer its own row of the
                    // texture.
                    uvs.Add(new Vector2(v.x + 0.5f, v.y + 0.5f - li));

                    pidxs[li][hi][ri] = nidx;
                    nidx++;
                }
            }
        }

        List<int> tris = new List<int>();
        for (int li = 0; li < layer_num; li++) {
            //get first left center.
            for (int rdx = 0, rnum = pidxs[li][1].Length; rdx < rnum; rdx++) {
                tris.Add(pidxs[li][0][0]);
                tris.Add(pidxs[li][1][(rdx + 1) % rnum]);
                tris.Add(pidxs[li][1][rdx % rnum]);
            }

            //縁(2:8) / 左(1:4)
            for (int hi = 1; hi < hole_layer_num - 1; hi++) {
                int rn = pidxs[li][hi].Length;
                int rn2 = pidxs[li][hi + 1].Length;
                for (int ri = 0; ri < rn; ri++) {
                    tris.Add(pidxs[li][hi][ri]);
                    tris.Add(pidxs[li][hi + 1][(ri * 2 + 1) % rn2]);
                    tris.Add(pidxs[li][hi + 1][(ri * 2) % rn2]);

                    tris.Add(pidxs[li][hi][ri]);
                    tris.Add(pidxs[li][hi][(ri + 1) % rn]);
                    tris.Add(pidxs[li][hi + 1][(ri * 2 + 1) % rn2]);

                    tris.Add(pidxs[li][hi][(ri + 1) % rn]);
                    tris.Add(pidxs[li][hi + 1][(ri * 2 + 2) % rn2]);
                    tris.Add(pidxs[li][hi + 1][(ri * 2 + 1) % rn2]);
                }
            }
        }

        init_focus = new Color[init_vecs.Count];
        for (int i = 0; i < init_vecs.Count; i++) {
            init_focus[i] = new Color32(127, 127, 127, 155);
        }

        int idx2 = 0;
        Color[] colors = new Color[init_vecs.Count];
        // Each layer has colors.Length / layer_num = 13 vertices. Layer 0 is clear while
        // unfocused, so it shows only with the focus colors.
        for (int li = 0; li < layer_num; li++) {
            if (li == 0) {
                for (int i1 = 0; i1 < colors.Length / layer_num; i1++) {
                    colors[idx2++] = Color.clear;
                }
            } else {
                for (int i1 = 0; i1 < colors.Length / layer_num; i1++) {
                    colors[idx2++] = new Color32(127, 127, 127, 155);
                }
            }
        }
        init_unfocus = colors;

        all_init_vecs = init_vecs.ToArray();

        init_mesh = new Mesh();
        init_mesh.vertices = all_init_vecs;
        init_mesh.uv = uvs.ToArray();
        init_mesh.colors = colors;
        init_mesh.triangles = tris.ToArray();
        init_mesh.RecalculateBounds();
        init_mesh.RecalculateNormals();
        init_mesh.MarkDynamic();

        init_uv = init_mesh.uv;
    }

    public void ForceAnim(Vector2 force_vec)
    {
        // Compared in squared units. For example, the 450 downward kick in go_statusowner is
        // 202500.
        if (animating_force < force_vec.sqrMagnitude) {
            animating_force = force_vec.sqrMagnitude;
            StopCoroutine("force_anim");
            StartCoroutine("force_anim", force_vec);
        }
    }

    IEnumerator force_anim(Vector2 force)
    {
        force_swing = 0;
        // The swing runs opposite to the vertical sign of the force. force_deg is the force's
        // angle measured from +y.
        float force_y_sign = -Mathf.Sign(force.y);
        // Strength saturates at magnitude 500, so a 450 kick gives 0.9.
        float per = force.magnitude / 500f;
        force_deg = Mathf.Atan2(force.x, force.y) * Mathf.Rad2Deg;
        if (per > 1)  {
            per = 1;
        }
        // Three passes. In each, swing climbs from 0 to 2π at 15 per second, taking about 0.42 s,
        // while force_swing and force_per move halfway to their targets every frame.
        float max_swing = Mathf.PI * 2;


        int circle_num = 3;
        for (int i = 0; i < circle_num; i++) {
            float swing = 0;
            while (true) {
                swing += Time.deltaTime * 15;
                if (max_swing <= swing) {
                    swing = max_swing;
                }

                force_swing = Mathf.Lerp(force_swing, force_y_sign * swing, 0.5f);

                force_per = Mathf.Lerp(force_per, per, 0.5f);

                yield return 0;

                if (swing == max_swing) {
                    break;
                }
            }
            force_swing = 0;

            yield return 0;

            // Each pass halves both the strength and the threshold, so weaker kicks can interrupt
            // the tail.
            per /= 2;
            animating_force /= 2;


        }
        force_per = 0;
        // Once the animation ends, kicks of magnitude 20 or less cannot start a new one.
        animating_force = 400;
    }

    IEnumerator change_vecs()
    {
        MeshHelper mh = MeshHelper.Attach(this);
        Mesh mesh = mh.mesh;


        Vector3 old_pos = transform.position;
        Vector3 old_vec = Vector3.zero;

        while (init_vecs == null) {
            yield return 0;
        }

        Vector3[] vecs = new Vector3[init_vecs.Length];

        float old_force_len = 0;
        float old_bradius = 0;
        int old_euler_z = 0;
        while (true) {
            float force_deg = this.force_deg;
            // This is cos(swing) * 0.25 * per. If it, bradius and the z rotation (within 5
            // degrees) are all unchanged, the frame is skipped without touching the mesh.
            float force_len = Mathf.Sin(force_swing + Mathf.PI / 2) * PULU_SIZE * force_per;

            if (force_len == old_force_len && old_bradius == bradius) {
                if (Mathf.Abs(old_euler_z - (int)transform.eulerAngles.z) < 5){
                    yield return 0;
                    continue;
                }
            }
            // This is -sin(swing) * 0.5 * per, a quarter cycle out of phase with the stretch.
            float center_force_len = Mathf.Sin(force_swing + Mathf.PI / 2 + Mathf.PI / 2) * CENTER_PULU_SIZE * force_per;

            old_bradius = bradius;
            old_force_len = force_len;
            old_euler_z = (int)transform.eulerAngles.z;


            System.Array.Copy(init_vecs, vecs, init_vecs.Length);


            // For z-only rotations, qtn cancels the object's rotation and force_qtn turns the
            // force direction onto local y. force_rqtn undoes both after deforming.
            Quaternion qtn = Quaternion.Euler(-transform.eulerAngles);
            Quaternion force_rqtn = Quaternion.Euler(-transform.eulerAngles - new Vector3(0, 0, force_deg));
            Quaternion force_qtn = Quaternion.Euler(transform.eulerAngles + new Vector3(0, 0, force_deg));

            int layer_num = pidxs.Length;
            for (int li = 0; li < layer_num; li++) {
                int rnum = pidxs[li].Length;
                for (int ri = 0; ri < rnum; ri++) {
                    // Rings 0 and 1 both get rper 0.5 and the rim gets 1. So the rim never shifts
                    // vertically, while inner rings shift by half of center_force_len, scaled by
                    // sqrt(li + 1).
                    int ridx = ri;
                    if (ridx == 0) {
                        ridx = 1;
                    }
                    float rper = (float)ridx / (float)(rnum - 1);
                    float trper = (float)ri / (float)(rnum - 1);
                    float rdf = center_force_len * (1 - rper) * Mathf.Sqrt(li + 1);
                    for (int i = 0; i < pidxs[li][ri].Length; i++) {
                        int vseek = pidxs[li][ri][i];
                        Vector3 wpos = vecs[vseek];
                        // Layer 2 skips the counter-rotation, so only that layer turns with the
                        // transform's z rotation.
                        if (li != 2) {
                            wpos = qtn * wpos;
                        }
                        wpos = force_qtn * wpos;

                        wpos *= this.bradius * render_radius * 2;

                        // Stretch across, squash along. With force_len 0.25, x grows by 1 / 0.75 ≈
                        // 1.33 and y shrinks to 0.75.
                        wpos.x /= 1f - force_len;
                        wpos.y *= 1f - force_len;
                        wpos.y -= rdf;

                        wpos = force_rqtn * wpos;

                        vecs[vseek] = wpos;
                    }
                }
            }
            mesh.vertices = vecs;
            // Any scale on the transform is cleared, because size is expressed through the
            // vertices instead.
            if (transform.localScale != Vector3.one) {
                transform.localScale = Vector3.one;
            }
            yield return 0;
        }
    }

    public void Light(float light)
    {
        Light(light, 1);
    }

    public void Light(float light, float alpha)
    {
        MeshHelper mh = MeshHelper.Attach(this);

        // Full light at full alpha restores both colour sets from the templates. Any other value
        // overwrites them.
        if (light == 1 && alpha == 1) {
            System.Array.Copy(init_focus, focus_colors, init_focus.Length);
            System.Array.Copy(init_unfocus, unfocus_colors, init_unfocus.Length);
        } else {
            Color light_color = new Color(light * 0.5f, light * 0.5f, light * 0.5f, alpha);
            Color unused_color = Color.clear;
            if (focus_colors != null) {
                for (int i = 0; i < focus_colors.Length; i++) {
                    focus_colors[i] = light_color;
                }
            }
            if (unfocus_colors != null) {
                for (int i = 0; i < unfocus_colors.Length; i++) {
                    // Entries that are clear in the unfocused set stay clear, so layer 0 stays
                    // hidden.
                    if (unfocus_colors[i].a == 0) {
                        unfocus_colors[i] = unused_color;
                    } else {
                        unfocus_colors[i] = light_color;
                    }
                }
            }
        }

        // The array matching the current focus state is pushed to the mesh.
        if (focus) {
            mh.mesh.colors = focus_colors;
        } else {
            mh.mesh.colors = unfocus_colors;
        }
    }

    IEnumerator focus_anim()
    {
        focusing = true;
        if (tnum && tnum.gameObject.activeSelf) {
            tnum.GetComponent<BlockNum>().Release();
            tnum = null;
        }
        // A dying block gets no chain number. Otherwise the label shows the 1-based chain
        // position.
        if (!block.die) {
            tnum = ObjectPool.Instance.Create(vnum.gameObject).transform;
            tnum.position = transform.position;
            tnum.localEulerAngles = Vector3.zero;
            tnum.localScale = Vector3.one;
            BlockNum snum = tnum.GetComponent<BlockNum>();
            snum.no = chain_idx + 1;
        }

        // Later chain positions draw on top of earlier ones.
        renderer.sortingOrder = 1 + chain_idx;
        MeshHelper mh = MeshHelper.Attach(this);
        mh.mesh.colors = focus_colors;

        float timer = 0f;
        while (timer <= 0.5f) {
            float sin = Mathf.Sin(Mathf.PI * 3 * timer / 0.5f);
            // For 0.5 s, bradius springs from 1 toward a target that wobbles around 1.2.
            bradius = iTween.GetEasingFunction(iTween.EaseType.easeOutElastic)(1f, 1.2f + 0.3f * sin, timer / 0.5f);
            yield return 0;

            // An unfocus during the spring stops it. The unfocus_anim started by the setter has
            // already exited because focusing was true, so it is restarted here.
            if (!focus) {
                break;
            }

            timer += Time.deltaTime;
        }
        focusing = false;
        if (!focus) {
            StartCoroutine("unfocus_anim");
        }
    }

    IEnumerator unfocus_anim()
    {
        yield return 0;
        // Waits one frame. If focus_anim is still running, it will start this coroutine again
        // itself.
        if (focusing) {
            yield break;
        }
        if (tnum && tnum.gameObject.activeSelf) {
            tnum.GetComponent<BlockNum>().Release();
            tnum = null;
        }
        renderer.sortingOrder = 0;

        Light(1);

        MeshHelper mh = MeshHelper.Attach(this);
        mh.mesh.colors = unfocus_colors;


        float timer = 0f;
        while (timer <= DELETE_TIME) {
            // Shrinks from 1.2 back to 1 over DELETE_TIME. A refocus cuts it short, but bradius is
            // still set to 1.
            bradius = iTween.GetEasingFunction(iTween.EaseType.easeInBack)(1.2f, 1f, timer / DELETE_TIME);
            yield return 0;


            if (focus) {
                break;
            }

            timer += Time.deltaTime;
        }
        bradius = 1;

    }

    IEnumerator hint_anim()
    {
        float time = Time.realtimeSinceStartup;
        while (true) {
            // Light swings between 1 and 2. It uses real time, so the pulse ignores timeScale.
            float light = 1.5f + Mathf.Sin((Time.realtimeSinceStartup - time) * 8) * 0.5f;
            Light(light);
            yield return 0;
        }
    }

    int combo_no;
    int code;
    int in_idx;
    float bias = 1f;
    public void GoCharacter(int combo_no, int code, float bias)
    {
        this.combo_no = combo_no;
        this.code = code;
        this.bias = bias;
        // The chain position is fixed here, because the flight copies it to child circles and
        // passes it to AddBlock.
        in_idx = chain_idx;

        // Detached from the block, so its world position is kept while the block goes on without
        // it.
        transform.parent = null;

        if (tnum && tnum.gameObject.activeSelf) {
            tnum.GetComponent<BlockNum>().Release();
            tnum = null;
        }

        if (Puzzle.Instance.sp_num - 1 <= in_idx) {
            MakeCoin();
        } else {
            DestroyCoin();
        }

        if (coin && coin.gameObject.activeSelf) {
            float max_x = 10f;
            // Maps x over a 9-unit span split evenly among characters. With 5 characters each slot
            // is 1.8 wide, so x = 0 gives floor(4.5 / 1.8) = 2.
            int character_no = Mathf.FloorToInt((transform.position.x + (max_x - 1) / 2) / ((max_x - 1) / Characters.Instance.characters.Count));
            if (character_no < 0) {
                character_no = 0;
            } else if (Characters.Instance.characters.Count - 1 < character_no) {
                character_no = Characters.Instance.characters.Count - 1;
            }
            StatusOwner target = null;
            target = Characters.Instance.characters[character_no];
            // An empty slot sends the coin to randomly chosen slots until one holds a live
            // character.
            while (!target) {
                target = Characters.Instance.characters[Random.Range(0, Characters.Instance.characters.Count)];
            }
            coin.Go(target);
        }

        switch (prop) {
        case PuzzleBlock.Property.Bomb:
            StartCoroutine("bomb");
            break;
        case PuzzleBlock.Property.Cure:
            StartCoroutine("cure");
            break;
        case PuzzleBlock.Property.Time:
            StartCoroutine("reset_timer");
            break;
        case PuzzleBlock.Property.Egg:
            StartCoroutine("egg");
            break;
        default:
            List<StatusOwner> owners = new List<StatusOwner>();
            foreach (StatusOwner owner in Characters.Instance.characters) {
                if (!owner) {
                    continue;
                }
                // Properties are compared as bytes across the two enums. With no matching
                // character, the circle just drops.
                if ((byte)owner.status.prop == (byte)prop) {
                    owners.Add(owner);
                }
            }
            if (owners.Count == 0) {
                StartCoroutine("drop");
            } else {
                StartCoroutine("go_statusowners", owners);
            }
            break;
        }
    }

    IEnumerator bomb()
    {
        // The swell runs alongside the cast. The blast hits every live block overlapping radius
        // check_radius * 2.
        StartCoroutine("erase", 0.3f);
        Vector2 pos2d = transform.position;
        List<PuzzleBlock> hit_blocks = new List<PuzzleBlock>();
        {

            RaycastHit2D[] hits = Physics2D.CircleCastAll(pos2d, check_radius * 2, Vector2.zero);
            foreach (RaycastHit2D hit in hits) {
                PuzzleBlock block = hit.collider.GetComponent<PuzzleBlock>();
                if (block && !block.die) {
                    hit_blocks.Add(block);
                    // Each hit block is kicked away from this circle, 500 times its offset, then
                    // removed as one batch.
                    block.circle.ForceAnim((block.transform.position - transform.position) * 500);
                }
            }

        }
        Puzzle.Instance.Removes(hit_blocks, true);
        yield return new WaitForSeconds(0.3f);

        StartCoroutine("small", 0.3f);
        StartCoroutine("fade_out", 0.3f);
        yield return new WaitForSeconds(0.3f);
        ObjectPool.Instance.Release(gameObject);
    }

    IEnumerator reset_timer()
    {
        renderer.sortingOrder = 1;
        StartCoroutine("erase", 0.3f);
        // Draws above the board while it resets the combo timer.
        Puzzle.Instance.ResetComboTimerForItem();

        yield return new WaitForSeconds(0.3f);
        StartCoroutine("small", 0.3f);
        StartCoroutine("fade_out", 0.3f);
        yield return new WaitForSeconds(0.3f);
        ObjectPool.Instance.Release(gameObject);
    }

    IEnumerator cure()
    {
        renderer.sortingOrder = 1;
        StartCoroutine("erase", 0.3f);
        yield return new WaitForSeconds(0.3f);

        ResourceHash vals = new ResourceHash();
        vals["hp"] = (Data.adventure.heart_per).ToString();
        vals["hp_unit"] = "%";
        ResourceHash chains = new ResourceHash();
        // For i = 0, "-0" formats as "0", so the same key is set twice, leaving nine keys at
        // "100".
        for (int i = 0; i < 5; i++) {
            chains[i.ToString()] = "100";
            chains[(-i).ToString()] = "100";
        }

        // The heal always goes through party slot 2, and only if that slot has a character.
        int idx = 2;
        Status status = Data.party[idx];
        ItemResult result = new ItemResult(status, vals, chains, "Cure HP {0:#,0}");
        if (Characters.Instance.characters[idx]) {
            Characters.Instance.characters[idx].GetComponent<CharacterChucker>().AddItemResult(result);
        }

        StartCoroutine("small", 0.3f);
        StartCoroutine("fade_out", 0.3f);
        yield return new WaitForSeconds(0.3f);
        ObjectPool.Instance.Release(gameObject);
    }

    IEnumerator egg()
    {
        renderer.sortingOrder = 1;
        StartCoroutine("erase", 0.3f);

        Places.Instance.AddBeatMonster(egg_status);

        yield return new WaitForSeconds(0.3f);

        StartCoroutine("small", 0.3f);
        StartCoroutine("fade_out", 0.3f);
        yield return new WaitForSeconds(0.3f);
        // Advanced only after the full animation, and only at the Egg2 step.
        if (Tutorial.Instance.seek == Tutorial.SeekNo.Egg2) {
            Tutorial.Instance.NextSeek();
        }
        ObjectPool.Instance.Release(gameObject);
    }

    IEnumerator drop()
    {
        float v = 0;

        // Pushed back 0.1 in z so other circles draw over it.
        transform.localPosition += new Vector3(0, 0, 0.1f);
        float y = transform.localPosition.y;

        Light(0.8f);
        StartCoroutine("small", 0.3f);
        while (true) {
            transform.localPosition += new Vector3(0, v, 0);
            // Velocity is in units per frame and grows by 0.4 per second. The fall ends once it is
            // one unit below its start or below y -14.
            v += -0.4f * Time.deltaTime;
            if (transform.localPosition.y < -14) {
                break;
            }
            if (transform.localPosition.y < y - 1) {
                break;
            }
            yield return 0;
        }
        ObjectPool.Instance.Release(gameObject);
    }

    IEnumerator small(float anim_time)
    {
        float timer = 0f;
        while (true) {
            timer += Time.deltaTime;
            if (anim_time < timer) {
                timer = anim_time;
            }
            bradius = iTween.GetEasingFunction(iTween.EaseType.easeInBack)(1f, 0.5f, timer / anim_time);
            yield return 0;


            // Clamping timer to exactly anim_time makes this equality hold on the final frame, so
            // progress reaches 1.
            if (anim_time == timer) {
                break;
            }
        }
    }

    IEnumerator erase(float anim_time)
    {
        // Clears focus without the setter, so no sound plays and no unfocus_anim starts. Focus
        // coroutines are stopped so they cannot overwrite bradius.
        focusing = false;
        _focus = false;
        StopCoroutine("focus_anim");
        StopCoroutine("unfocus_anim");
        float timer = 0f;
        while (true) {
            timer += Time.deltaTime;
            if (anim_time < timer) {
                timer = anim_time;
            }
            bradius = iTween.GetEasingFunction(iTween.EaseType.easeOutElastic)(1f, 1.3f, timer / anim_time);
            yield return 0;


            if (anim_time == timer) {
                break;
            }
        }
    }

    IEnumerator fade_out(float anim_time)
    {
        float timer = 0f;
        while (true) {
            timer += Time.deltaTime;
            if (anim_time < timer) {
                timer = anim_time;
            }
            // Alpha falls linearly to 0. Because Light writes the per-instance arrays, faded
            // entries keep zero alpha afterwards.
            Light(1, 1f - timer / anim_time);
            yield return 0;


            if (anim_time == timer) {
                break;
            }
        }
    }

    IEnumerator go_statusowners(List<StatusOwner> owners)
    {
        foreach (StatusOwner owner in owners) {
            // Each owner's in-flight count rises for this flight and falls after the final wait.
            if (!Puzzle.Instance.attacking_nums.ContainsKey(owner)) {
                Puzzle.Instance.attacking_nums.Add(owner, 0);
            }
            Puzzle.Instance.attacking_nums[owner]++;
        }

        gameObject.layer = LayerMask.NameToLayer("UI");
        renderer.sortingOrder = 8;

        Vector3 center = Vector3.zero;
        foreach (StatusOwner owner in owners) {
            center += owner.transform.position;
        }
        // Aims just above the average position of all matching owners.
        center /= owners.Count;
        center += Vector3.up * 0.1f;

        Tails.Instance.Add(this);

        float timer = 0;
        Vector3 epos = center;
        Vector3 spos = transform.position;
        // Speed is about 25 units per second upward. A 5-unit climb takes 0.2 s.
        float anim_time = (epos.y - spos.y) / 25f;

        MeshHelper mh = MeshHelper.Attach(this);
        Vector3[] go_vecs = mh.mesh.vertices;

        while (true) {
            timer += Time.deltaTime;
            if (anim_time < timer) {
                timer = anim_time;
            }
            bradius = iTween.GetEasingFunction(iTween.EaseType.easeInBack)(1f, 0.5f, timer / anim_time);
            Vector3 pos = transform.position;
            // x moves linearly, y eases out and z overshoots toward 0.1 in front of the target,
            // while the circle shrinks to half size.
            pos.x = (epos.x - spos.x) * timer / anim_time + spos.x;
            pos.y = iTween.GetEasingFunction(iTween.EaseType.easeOutSine)(spos.y, epos.y, timer / anim_time);
            pos.z = iTween.GetEasingFunction(iTween.EaseType.easeOutBack)(spos.z, epos.z - 0.1f, timer / anim_time);
            transform.position = pos;

            yield return 0;

            if (anim_time == timer) {
                break;
            }
        }

        // Spawns one half-size copy per owner at this spot, slightly in front. Each copy carries
        // the same code, combo, bias, chain index and property, then flies on.
        foreach (StatusOwner owner in owners) {
            Transform tcircle = ObjectPool.Instance.Create(vcircle).transform;
            tcircle.parent = transform.parent;
            tcircle.localPosition = transform.localPosition;
            tcircle.localEulerAngles = Vector3.zero;
            tcircle.localScale = Vector3.one;
            tcircle.localPosition += Vector3.forward * -0.2f;
            BlockCircle circle = tcircle.GetComponent<BlockCircle>();
            circle.code = code;
            circle.combo_no = combo_no;
            circle.bias = bias;
            circle.in_idx = in_idx;
            circle.bradius = 0.5f;
            circle.prop = prop;
            circle.GoStatusOwner(owner);
        }
        // Hidden rather than released, so the trail stays registered for another 0.5 s.
        renderer.enabled = false;

        yield return new WaitForSeconds(0.5f);
        Tails.Instance.Remove(this);
        yield return new WaitForSeconds(1);


        foreach (StatusOwner owner in owners) {
            Puzzle.Instance.attacking_nums[owner]--;
        }
        ObjectPool.Instance.Release(gameObject);
        yield break;
    }


    public void GoStatusOwner(StatusOwner owner)
    {
        StartCoroutine("go_statusowner", owner);
    }

    IEnumerator go_statusowner(StatusOwner owner)
    {
        // Uses the indexer, so the owner's key must already exist. go_statusowners adds it before
        // spawning.
        Puzzle.Instance.attacking_nums[owner]++;
        // Starts a downward jiggle of strength 0.9 for the flight.
        ForceAnim(-Vector2.up * 450);
        gameObject.layer = LayerMask.NameToLayer("UI");
        renderer.sortingOrder = 8;

        float timer = 0;
        Vector3 epos = owner.transform.position + Vector3.up * 1.3f;
        Vector3 spos = transform.position;
        float anim_time = (epos.y - spos.y) / 10f;
        // The flight to 1.3 units above the owner always lasts 0.5 s.
        anim_time = 0.5f;
        while (true) {
            timer += Time.deltaTime;
            if (anim_time < timer) {
                timer = anim_time;
            }
            Vector3 pos = transform.position;
            pos.x = (epos.x - spos.x) * timer / anim_time + spos.x;
            pos.y = iTween.GetEasingFunction(iTween.EaseType.easeInBack)(spos.y, epos.y, timer / anim_time);
            pos.z = iTween.GetEasingFunction(iTween.EaseType.easeOutBack)(spos.z, epos.z - 0.1f, timer / anim_time);
            transform.position = pos;

            yield return 0;

            if (anim_time == timer) {
                break;
            }
        }

        // Delivered on arrival. The circle then stays hidden for a second before releasing its
        // count and returning to the pool.
        owner.GetComponent<CharacterChucker>().AddBlock(code, in_idx, combo_no, bias);
        renderer.enabled = false;

        yield return new WaitForSeconds(1);
        Puzzle.Instance.attacking_nums[owner]--;
        ObjectPool.Instance.Release(gameObject);
        yield break;
    }
}
