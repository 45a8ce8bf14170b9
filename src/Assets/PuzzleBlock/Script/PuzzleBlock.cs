/*
 * Drives one puzzle block: its attribute, its pooled circle child (which stores the actual
 * attribute, radius and display state), its colliders, and its removal sequence. ReActive resets a
 * block whenever it is created or reused, and it must run before anything reads circle. The
 * neighbors property finds touching blocks with a compatible attribute, recomputing only once per
 * Puzzle fix_update_count tick. ChangeScale and Die start coroutines that animate the circle and
 * colliders over time. FixedUpdate turns changes in velocity into wobble forces for the circle.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// English: Puzzle block of element attribute
/// 日本語: 属性ブロック制御クラス
/// </summary>
public class PuzzleBlock : MonoBehaviour, Pool {
    //==============================
    // 型
    //==============================
    /// <summary>
    ///  English: Block attributes
    /// 日本語: ブロックの属性列挙
    /// </summary>
    public enum Property : byte {
        /// <summary>
        /// Fire through Dark (0–4) are the plain colours counted by is_prop; each value is also the
        /// index into same_bits.
        /// </summary>
        Fire = 0,
        Water = 1,
        Nature = 2,
        Bright = 3,
        Dark = 4,
        Cure = 5,
        Bomb = 6,
        Time = 7,
        Rainbow = 8,
        Egg = 9,
        None = 10,
    }
    //==============================
    // 変数
    //==============================
    /// <summary>
    /// 英語: Children circle
    /// 日本語: 描画の円
    /// </summary>
    public GameObject vcircle;
    /// <summary>
    /// English: The size of block
    /// 日本語: サイズ
    /// </summary>
    public int size = 1;

    /// <summary>
    /// Value of Puzzle.Instance.fix_update_count when _neighbors was last rebuilt; while it still
    /// matches, neighbors returns the cached set.
    /// </summary>
    long neighbor_fix_update_count = 0;
    Dictionary<PuzzleBlock, bool> _neighbors = new Dictionary<PuzzleBlock, bool>();
    BlockCircle _circle;
    float _radius;
    /// <summary>
    /// Velocity and acceleration from the previous physics step, used by FixedUpdate to take finite
    /// differences.
    /// </summary>
    Vector2 old_pulu_vec = Vector2.zero;
    Vector2 old_pulu_a = Vector2.zero;
    /// <summary>
    /// Running sum of half of each per-step change in acceleration, as added in FixedUpdate.
    /// </summary>
    public Vector2 pulu_force = Vector2.zero;
    Vector2 pulu_vec = Vector2.zero;
    Vector2 pulu_pos = Vector2.zero;
    UnityEngine.CircleCollider2D[] cols;
    public Vector2 size_per = Vector2.one;
    /// <summary>
    /// Seconds after Die before the sound and burst play (die_start) and before the block returns
    /// to the pool (die_finish).
    /// </summary>
    float die_start;
    float die_finish;

    int pulu_fixed_seek = 0;
    public float force_len;
    public float center_force_swing;

    /// <summary>
    /// Minimum count for each attribute, stored per Property; None has no entry.
    /// </summary>
    public static Dictionary<Property, int> min_nums = new Dictionary<Property, int>(){
        {Property.Fire,3},
        {Property.Water,3},
        {Property.Nature,3},
        {Property.Bright,3},
        {Property.Dark,3},
        {Property.Cure,1},
        {Property.Bomb,1},
        {Property.Time,1},
        {Property.Egg,1},
        {Property.Rainbow,3},
    };
    /// <summary>
    /// One bit per attribute, indexed by (int)Property; two blocks count as neighbours when their
    /// masks share a bit. Cure, Bomb, Time and Egg each match only their own kind.
    /// </summary>
    public static int[] same_bits = {
        1 << 0,
        1 << 1,
        1 << 2,
        1 << 3,
        1 << 4,
        1 << 5,
        1 << 6,
        1 << 7,
        0,
        1 << 8,
    };

    /// <summary>
    /// Rainbow's slot starts at 0 and is filled here with the union of the five colour bits
    /// (0b11111 = 31), so a Rainbow block matches any colour and any other Rainbow.
    /// </summary>
    static PuzzleBlock() {
        same_bits[(int)Property.Rainbow] = same_bits[(int)Property.Fire] |
            same_bits[(int)Property.Water] |
            same_bits[(int)Property.Nature] |
            same_bits[(int)Property.Bright] |
            same_bits[(int)Property.Dark];
    }

    public Dictionary<PuzzleBlock, bool> neighbors {
        get {
            // The cache is valid while Puzzle's counter is unchanged, so repeated reads within one
            // tick share one physics query.
            if ( Puzzle.Instance.fix_update_count == neighbor_fix_update_count ) {
            } else {
                neighbor_fix_update_count = Puzzle.Instance.fix_update_count;

                _neighbors.Clear();

                // A block above Puzzle.HEIGHT, compared on raw world y, gets an empty neighbour
                // set.
                if ( Puzzle.HEIGHT < rigidbody2D.position.y ){
                    return _neighbors;
                }
                // The search is a circle of check_radius around the rigidbody position, not the
                // block's current collider shape.
                Collider2D[] cols = Physics2D.OverlapCircleAll(rigidbody2D.position, check_radius);
                foreach ( Collider2D col0 in cols ) {
                    PuzzleBlock m = col0.GetComponent<PuzzleBlock>();
                    // Keeps live blocks other than this one whose same_bits masks overlap, e.g.
                    // Rainbow (31) & Water (2) = 2 > 0 counts, Cure & Fire = 0 does not.
                    if ( m && !m.die && m != this && (same_bits[(int)m.prop] & same_bits[(int)prop]) > 0 ) {
                        if ( Puzzle.HEIGHT < m.rigidbody2D.position.y ){
                            continue;
                        }
                        _neighbors[m] = true;
                    }
                }
            }
            return _neighbors;
        }
    }
    /// <summary>
    /// True only for Fire, Water, Nature, Bright and Dark, because the byte enum values 0–4 are the
    /// only ones &lt;= Dark.
    /// </summary>
    public bool is_prop {
        get {
            return prop <= Property.Dark;
        }
    }
    /// <summary>
    /// Weight for a group of num blocks: fewer than three score partially, three scores 1, each
    /// extra block adds 0.05.
    /// </summary>
    public static float NumBias(int num){
        switch ( num ) {
        case 0:
            return 0f;
        case 1:
            return 0.25f;
        case 2:
            return 0.5f;
        case 3:
            return 1f;
        default:
            // For example, num = 5 gives 1 + 2 * 0.05 = 1.1.
            return 1f + (num - 3) * 0.05f;
        }
    }
    public Status egg_status { set { circle.egg_status = value; } }
    public BlockCircle circle {
        get {
            if ( _circle == null ) {
                _circle = GetComponentInChildren<BlockCircle>();
            }
            return _circle;
        }
    }
    /// <summary>
    /// English: Property
    /// 日本語: 属性
    /// </summary>
    /// <value>The prop.</value>
    public Property prop { get{ return circle.prop; } set { circle.prop = value; } }
    /// <summary>
    /// English: Radius of the neighbor check
    /// 日本語: 周囲の有効半径
    /// </summary>
    /// <value>The check_radius.</value>
    public float check_radius { get { return circle.check_radius; } }
    /// <summary>
    /// English: The radius of block
    /// 日本語: 円の半径
    /// </summary>
    /// <value>The radius.</value>
    public float radius {
        // Keeps the last radius read from the circle, so the value survives while no circle child
        // is found.
        get {
            if ( circle ){
                _radius = circle.radius;
            }
            return _radius;
        }
    }
    /// <summary>
    /// English: Has focused?
    /// 日本語: フォーカスされている？
    /// </summary>
    /// <value><c>true</c> if this instance has focus; otherwise, <c>false</c>.</value>
    public bool focus { get { return circle.focus; } set { if ( circle ) circle.focus = value; } }
    /// <summary>
    /// English: Has hinting?
    /// 日本語: ヒントになっている？
    /// </summary>
    /// <value><c>true</c> if this instance is a hint; otherwise, <c>false</c>.</value>
    public bool hint { get { return circle.hint; } set { if ( circle ) circle.hint = value; } }
    public int chain_idx { set {
            if ( circle ) {
                circle.chain_idx = value;
            }
        }
    }
    //==============================
    // 関数
    //==============================

    /// <summary>
    /// 英語: Is died?
    /// </summary>
    public bool die { get; protected set; }

    /// <summary>
    /// English: Re-init.
    /// </summary>
    void Awake(){
        // Runs the same reset used on pool reuse, so fresh and recycled blocks start identically.
        ReActive();
    }
    /// <summary>
    /// Clears die and size, then builds a new circle child from the vcircle prefab.
    /// </summary>
    public void ReActive() {
        // ブロック状態
        size = 1;
        die = false;
        // Dropping the cached circle makes the circle getter search the children again and find
        // the freshly attached one.
        _circle = null;

        // 見た目のスプライトの生成
        GameObject child0 = ObjectPool.Instance.Create(vcircle);
        child0.transform.parent = transform;
        child0.transform.localPosition = Vector3.zero;
        child0.transform.localEulerAngles = Vector3.zero;
        child0.transform.localScale = Vector3.one;
        circle.vcircle = vcircle;

        // Equal width and height take the single-circle branch of ColliderSize, so the collider
        // radius equals the circle radius.
        ColliderSize(Vector2.one * radius * 2f, 0f);

        transform.localEulerAngles = Vector3.zero;
        // Downward push so the reactivated block starts falling.
        rigidbody2D.AddForce(Vector2.up * -200);
    }

    /// <summary>
    /// English: Change block scale
    /// </summary>
    /// <param name="size">Size.</param>
    public bool ChangeScale(int size) {
        // Returns false and starts nothing when the size is unchanged; otherwise any running
        // resize is stopped first, so only one change_scale runs at a time.
        if ( this.size == size ) { return false; }
        StopCoroutine("change_scale");
        StartCoroutine("change_scale", size);
        this.size = size;
        circle.ForceAnim(Vector2.up * 500f);
        return true;
    }

    /// <summary>
    /// English: Chaning scale with chaining effect.
    /// </summary>
    /// <returns>The scale.</returns>
    /// <param name="new_size">New size.</param>
    IEnumerator change_scale(float new_size) {
        // Eases circle.size from its current value to new_size over one second with an elastic
        // curve, then leaves the loop once timer reaches max_time.
        float start_size = circle.size;
        float max_time = 1f;
        float timer = 0f;
        bool force_animed = false;
        while ( true ) {
            // The evaluation happens before the break check, so the last frame evaluates at timer
            // >= 1.
            float now_size = iTween.GetEasingFunction(iTween.EaseType.easeInOutElastic)(start_size, new_size, timer / max_time);
            circle.size = now_size;
            if ( force_animed ) {
                // After the halfway burst the collider jumps to a fixed diameter of new_size *
                // 1.25, e.g. size 2 gives a 2.5 circle with radius (2.5 + 2.5) / 4 = 1.25; before
                // that it follows the elastic radius.
                ColliderSize(Vector2.one * new_size * 5f / 4f / 2f * 2f, 0f);
            }else{
                ColliderSize(Vector2.one * radius * 2f, 0f);
            }

            // 変化のエフェクトと効果
            if ( force_animed == false && max_time / 2f < timer ) {
                // The flag limits the push to the first frame past 0.5 s.
                force_animed = true;
                Vector2 pos2d = transform.position;
                // A zero direction makes this cast behave as an overlap test; each live block
                // within check_radius is knocked outward by its offset times 150.
                RaycastHit2D[] hits = Physics2D.CircleCastAll(pos2d, check_radius, Vector2.zero);
                foreach ( var hit in hits ) {
                    PuzzleBlock block = hit.collider.GetComponent<PuzzleBlock>();
                    if ( block && !block.die ) {
                        block.circle.ForceAnim((Vector2)(block.transform.position - transform.position) * 150f);
                    }
                }
            }
            if ( max_time <= timer ) { break; }
            yield return 0;
            timer += Time.deltaTime;
        }
    }

    /// <summary>
    /// Sets the colliders to cover a size.x by size.y shape: one circle when the sides differ by
    /// less than 0.3, otherwise two circles forming a capsule.
    /// </summary>
    public void ColliderSize(Vector2 size, float degree) {
        if ( cols == null ) {
            cols = GetComponents<UnityEngine.CircleCollider2D>();
        }
        // The rotation comes from the negated euler angles minus degree, so the capsule's centre
        // offsets are laid out in the block's local space.
        var rot = Quaternion.Euler(-transform.eulerAngles - Vector3.forward * degree);
        // Near-square case: radius is the mean diameter halved, e.g. (1.0, 1.2) gives 2.2 / 4 =
        // 0.55, and a second collider is destroyed.
        if ( Mathf.Abs(size.y - size.x) < 0.3f ) {
            cols[0].radius = (size.x + size.y) / 4f;
            cols[0].center = Vector2.zero;
            if ( 1 < cols.Length ) {
                Destroy(cols[1]);
            }
        } else if ( size.y < size.x ) {
            // Wide case: both circles take half the short side and sit at ±(x − y) / 2, e.g. (3,
            // 1) gives radius 0.5 with centres at −1 and +1 on x.
            cols[0].radius = size.y / 2f;
            cols[1].radius = size.y / 2f;
            cols[0].center = (Vector2)(rot * (Vector3)new Vector2(-(size.x - size.y) / 2, 0f));
            cols[1].center = (Vector2)(rot * (Vector3)new Vector2((size.x - size.y) / 2, 0f));
            cols[1].enabled = true;
        } else if ( size.x < size.y ) {
            // Tall case mirrors the wide one along y.
            cols[0].radius = size.x / 2f;
            cols[1].radius = size.x / 2f;
            cols[0].center = (Vector2)(rot * (Vector3)new Vector2(0f, -(size.y - size.x) / 2f));
            cols[1].center = (Vector2)(rot * (Vector3)new Vector2(0f, (size.y - size.x) / 2f));
            cols[1].enabled = true;
        }
    }

    // 壊れ演出

    /// <summary>
    /// English: Die with combo number and code and combo effect time.
    /// </summary>
    /// <param name="combo_no">Combo no.</param>
    /// <param name="num">Number.</param>
    /// <param name="code">Code.</param>
    /// <param name="die_start">Die start.</param>
    /// <param name="die_finish">Die finish.</param>
    public void Die(int combo_no, int num, int code, float die_start, float die_finish) {
        // Only the first call takes effect; later calls on a dying block are ignored.
        if ( ! die ) {
            die = true;
            this.die_start = die_start;
            this.die_finish = die_finish;
            // Packed as {num, combo_no, code}, so die_anim reads combo_no from index 1 and code
            // from index 2.
            StartCoroutine("die_anim", new int[] { num, combo_no, code });
        }
    }

    /// <summary>
    /// English: effect of removing
    /// </summary>
    /// <returns>The anim.</returns>
    /// <param name="nums">Nums.</param>
    IEnumerator die_anim(int[] nums) {
        // The block counts as removing from the start of the animation until its burst plays after
        // die_start seconds.
        Puzzle.Instance.removing_nums.Add(this, 1);
        Puzzle.Instance.removeparticle.Add(transform.position - Vector3.forward * 0.3f);
        // die_start staggers blocks of one group; die_finish − die_start is the remaining time
        // before the block is released.
        yield return new WaitForSeconds(die_start);
        circle.ForceAnim(-Vector2.up * 400);
        AudioSource audio = null;
        switch (prop) {
        case Property.Bomb:
            audio = Sounds.Play("Sounds/bomb");
            audio.volume *= 3f;
            break;
        case Property.Time:
            audio = Sounds.Play("Sounds/time");
            audio.volume *= 3f;
            break;
        default:
            // Ordinary blocks play a note only when die_start and die_finish differ.
            if ( die_start != die_finish ) {
                string[] pitchs = {"c","d","e","f","g","a","b"};
                // Note index = combo_no − 1 + chain_idx, clamped to 0–6, e.g. combo 2 with chain 3
                // gives 4, "g"; anything from 7 up plays "b".
                int pitch_idx = nums[1] - 1 + circle.chain_idx;
                if ( pitch_idx < 0) { pitch_idx = 0; }
                if ( pitchs.Length -1 < pitch_idx ) { pitch_idx = pitchs.Length - 1; }
                audio = Sounds.Play("Sounds/poyo_" + pitchs[pitch_idx]);
                audio.volume *= 2f;
            }
            break;
        }
        circle.ForceAnim(-Vector2.up * 450);
        // The area factor size * size scales what GoCharacter receives, e.g. 4 for a size-2 block.
        circle.GoCharacter(nums[1], nums[2], size * size);
        Puzzle.Instance.removing_nums.Remove(this);
        // Waits out the remaining time before cleanup.
        yield return new WaitForSeconds(die_finish - die_start);
        foreach ( var child in GetComponentsInChildren<Transform>() ) {
            if ( child.tag == "explosion" ) {
                Destroy(child.gameObject);
            }
        }
        // Children tagged "explosion" are destroyed first so the pooled object returns without
        // them.
        ObjectPool.Instance.Release(gameObject);
    }

    /// <summary>
    /// Turns the body's motion into wobble: acceleration is the per-step velocity difference, and
    /// the change in acceleration between steps drives the circle.
    /// </summary>
    void FixedUpdate() {
        Rigidbody2D rigidbody = this.rigidbody2D;
        Vector2 new_vel = rigidbody.velocity;
        Vector2 now_pulu_a = (new_vel - old_pulu_vec) / Time.fixedDeltaTime;
        old_pulu_vec = new_vel;
        // The first two steps only record velocity, so the acceleration has a valid previous
        // value.
        if ( pulu_fixed_seek <= 1 ) {
            pulu_fixed_seek++;
            return;
        }
        // The third step records the first acceleration without applying it, so no spurious jump
        // reaches the circle.
        Vector2 pulu_a = now_pulu_a - old_pulu_a;
        old_pulu_a = now_pulu_a;
        if ( pulu_fixed_seek == 2 ) {
            pulu_fixed_seek++;
            return;
        }
        // From the fourth step on, half of each acceleration change accumulates in pulu_force, and
        // the full change goes to the circle.
        pulu_force += pulu_a * 0.5f;
        if ( circle ) { circle.ForceAnim(pulu_a); }

        if ( ! die ) {
            // A live block moving upward above Puzzle.HEIGHT, measured relative to the Puzzle
            // object, gets a downward impulse of its world y times its mass.
            if ( Puzzle.HEIGHT < rigidbody.position.y - Puzzle.Instance.transform.position.y ){
                if ( 0 < rigidbody.velocity.y ) {
                    rigidbody.AddForce(-Vector2.up * rigidbody.position.y * rigidbody.mass, ForceMode2D.Impulse);
                }
            }
        }
    }

    /// <summary>
    /// Stretches the diameter to 2r / (1 − f) wide and squashes it to 2r(1 − f) tall, so width ×
    /// height stays 4r²; e.g. r = 0.5, f = 0.2 gives 1.25 by 0.8. The result is also stored in
    /// size_per.
    /// </summary>
    Vector2 CalcSize(float force_len) {
        size_per.x = radius * 2f / (1f - force_len);
        size_per.y = radius * 2f * (1f - force_len);
        return size_per;
    }
}
