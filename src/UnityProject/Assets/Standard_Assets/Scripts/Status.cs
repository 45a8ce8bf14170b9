/*
 * Status models one creature. Its number picks a row of a shared names table, and its stats are
 * derived from that row on each read. Experience is turned into a level by a power curve that
 * rarity scales. Each stat is interpolated from the row's min and max along a curve chosen by the
 * creature's kind row, then passed through hook delegates: global hooks first, then the instance's
 * own. Runtime hp and sp are clamped against party-supplied maxima when the creature is in
 * Data.party. Static helpers load the name, kind and capsule tables (a saved server copy first, a
 * bundled resource otherwise). Others compute elemental damage multipliers, draw random capsule
 * contents under rarity and element quotas, and rank composable creatures by Genom count matching.
 * A row is only reachable once the names table loads, and Init must rebuild hash after
 * deserialization.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System;
using System.Runtime.Serialization;

[System.Serializable]
public class Status : IDeserializationCallback
{

    /// <summary>
    /// Not marked NonSerialized, so the creation time is kept with a saved Status and drives
    /// createdate_tick and createterm_text.
    /// </summary>
    protected System.DateTime createdatetime = DateTime.Now;
    private const string RESOURCE_DATA = "names";
    private const string KIND_RESOURCE_DATA = "kinds";

    private const float LV_EXP_BIAS = 0.322f;
    private const float WEIGHT_BIAS = 0.01f;
    private const float WEIGHT_MIN = 1f;

    /// <summary>
    /// Lazily filled by GetResourceStrings and reset by ClearResourceStrings; kind_resource_datas
    /// works the same way for kinds.
    /// </summary>
    private static ResourceStrings resource_datas = null;
    private static int default_resource_length = 0;
    public static int GetDefaultResourceLength()
    {
        // Counts only the bundled table, never the saved server copy. A result of 0 is treated as
        // not yet computed, so an empty bundled table is reloaded on every call.
        if (default_resource_length == 0)
        {
            ResourceStrings defaults = new ResourceStrings(RESOURCE_DATA);
            default_resource_length = defaults.Length;
        }
        return default_resource_length;
    }
    private static ResourceStrings kind_resource_datas = null;

    public static int RARE_NUM = 8;
    public const int PROPERTY_NUM = 5;

    private static int test_askill_idx = 95;

    /// <summary>
    /// 0 means no code assigned yet; Statuses.Add replaces 0 with the list's next sequence number.
    /// </summary>
    private long _code = 0;
    public long code
    {
        get
        {
            return _code;
        }
        set
        {
            _code = value;
        }
    }
    /// <summary>
    /// Not serialized; Init rebuilds it from no, both on construction and in OnDeserialization.
    /// </summary>
    [System.NonSerialized]
    public ResourceHash hash;
    /// <summary>
    /// no
    /// 0以上のint型が入ります。
    /// </summary>
    public int no;
    /// <summary>
    /// 表示中か
    /// </summary>
    public bool shown = false;
    public const int START_NO = 1;

    /// <summary>
    /// Stays -1 only until a constructor sets exp to 0.
    /// </summary>
    private int _exp = -1;

    [System.NonSerialized]
    protected bool enemy = false;

    /// <summary>
    /// 0 doubles as "not read yet", so a kind value of 0 is re-read from hash on every access.
    /// </summary>
    [System.NonSerialized]
    private int _kind_no = 0;

    [System.NonSerialized]
    private int _hp;
    [System.NonSerialized]
    private float _coin;
    [System.NonSerialized]
    private float _vexp;
    [System.NonSerialized]
    private int _sp;

    /// <summary>
    /// Each point lowers max_sp by one; max_sp resets a negative value to 0 when read.
    /// </summary>
    public int sp_lv = 0;

    [System.NonSerialized]
    private Skill _active_skill = null;
    [System.NonSerialized]
    private PSkill _passive_skill = null;

    [System.NonSerialized]
    public string sorted_val = null;

    public enum Property : byte
    {
        Fire = 0,
        Water = 1,
        Nature = 2,
        Bright = 3,
        Dark = 4,
        None = 5
    }
    public static string PropertyName(Property prop)
    {
        switch (prop)
        {
            case Property.None: return "無";
            case Property.Water: return "水";
            case Property.Nature: return "木";
            case Property.Fire: return "火";
            case Property.Bright: return "光";
            case Property.Dark: return "闇";
            default: return string.Empty;
        }
    }
    public static Color32 PropertyColor(Property prop)
    {
        switch (prop)
        {
            case Property.Water: return new Color32(0x4d, 0xbc, 0xff, 0xff);
            case Property.Nature: return new Color32(0x00, 0xff, 0x00, 0xff);
            case Property.Fire: return new Color32(0xff, 0x00, 0x00, 0xff);
            case Property.Bright: return new Color32(0xff, 0xff, 0x00, 0xff);
            case Property.Dark: return new Color32(0xdd, 0x42, 0xff, 0xff);
            case Property.None: default: return new Color32(0x00, 0x00, 0x00, 0xff);
        }
    }
    public static Color32 PropertyOutlineColor(Property prop)
    {
        switch (prop)
        {
            case Property.Water: return new Color32(0xff, 0xff, 0x00, 0xff);
            case Property.Nature: return new Color32(0xff, 0x00, 0xff, 0xff);
            case Property.Fire: return new Color32(0x00, 0xff, 0xff, 0xff);
            case Property.Bright: return new Color32(0x00, 0x00, 0xff, 0xff);
            case Property.Dark: return new Color32(0xff, 0xff, 0xff, 0xff);
            case Property.None: default: return new Color32(0xff, 0xff, 0xff, 0xff);
        }
    }

    /// <summary>
    /// 作った日時のchar値を返す。ただし2000年からの時間を返す。
    /// </summary>
    public int createdate_tick
    {
        get
        {
            // DateTime ticks are 100 ns, so dividing by 10,000,000 gives whole seconds since the
            // start of 2000; a creature made exactly one day after that reads 86400.
            return (int)((createdatetime - new DateTime(2000, 1, 1)).Ticks / 10000000);
        }
    }
    public string createterm_text
    {
        get
        {
            // Example: 150 minutes gives 150/60 = 2, so "2時間前"; 3000 minutes falls past 1440 and
            // gives 3000/1440 = 2 days.
            int sum_minutes = (int)(DateTime.Now - createdatetime).TotalMinutes;
            if (sum_minutes < 1)
            {
                return "ちょい前";
            }
            else if (sum_minutes < 60)
            {
                return sum_minutes + "分前";
            }
            else if (sum_minutes < 1440)
            {
                return sum_minutes / 60 + "時間前";
            }
            else
            {
                return sum_minutes / 1440 + "日前";
            }
        }
    }

    /// <summary>
    /// レンジスストリングをクリアする
    /// </summary>
    public static void ClearResourceStrings()
    {
        resource_datas = null;
        kind_resource_datas = null;
    }

    /// <summary>
    /// name, note
    /// 0以上で初期化します。
    /// </summary>
    public static ResourceStrings GetResourceStrings()
    {
        if (resource_datas == null)
        {
            // A saved server copy wins when one was stored and parses. Otherwise the bundled
            // "names" resource is loaded and cached until ClearResourceStrings.
            string serverterms = (string)SavePath.DeSerialize("names.txt", "serverterms");
            if (serverterms != null)
            {
                resource_datas = ResourceStrings.Parse(serverterms);
            }
            if (resource_datas == null)
            {
                resource_datas = new ResourceStrings(RESOURCE_DATA);
            }
        }
        return resource_datas;
    }
    public static ResourceStrings GetKindResourceStrings()
    {
        if (kind_resource_datas == null)
        {
            string serverterms = (string)SavePath.DeSerialize("kinds.txt", "serverterms");
            if (serverterms != null)
            {
                kind_resource_datas = ResourceStrings.Parse(serverterms);
            }
            if (kind_resource_datas == null)
            {
                kind_resource_datas = new ResourceStrings(KIND_RESOURCE_DATA);
            }
        }
        return kind_resource_datas;
    }

    /// <summary>
    /// Status全体の数字を返す。
    /// 末端は0オリジン、終端は1オリジン
    /// </summary>
    public static int Length
    {
        get
        {
            // Counts the table actually in use, so it follows a server copy when one is loaded.
            return GetResourceStrings().Length;
        }
    }
    public static int MaxNo
    {
        get
        {
            // One past the last valid no, since numbers run from 1 to Length.
            return Length + 1;
        }
    }

    public Property prop
    {
        get
        {
            // The modulo by PROPERTY_NUM means this never yields None: a stored "7" gives 7 % 5 =
            // 2, Nature. byte.Parse throws on text that is not a number from 0 to 255.
            return (Property)(byte.Parse(hash["prop"]) % PROPERTY_NUM);
        }
    }

    public int kind_no
	{
		get
		{
			if (_kind_no == 0)
			{
				_kind_no = hash.Int("kind");
			}
			return _kind_no;
		}
	}
	public ResourceHash kind
	{
		get
		{
			// kind_no is 1-based, so a value of 0 or below, or one past the kind table's count,
			// gives null instead of an index error.
			if (GetKindResourceStrings().Count < kind_no || kind_no < 1)
			{
				return null;
			}
            return GetKindResourceStrings()[kind_no - 1];
		}
	}

    public string kind_name
    {
        get
        {
            return kind["name"];
        }
    }

    public string name
    {
        get
        {
            return hash["name"];
        }
    }
    public string note
    {
        get
        {
            return hash["note"];
        }
    }

    public int hp
    {
        get
        {
            return _hp;
        }
        set
        {
            // Clamped in two steps: first to 0, then to a ceiling. That ceiling is max_hp unless
            // Data.party lists this status, in which case the party's max_hps entry for its slot
            // is used instead.
            _hp = value;
            if (_hp < 0)
            {
                _hp = 0;
            }
            // Reads max_hp, so the hooks for "maxhp" also run on every hp assignment.
            int tmp_max_hp = max_hp;
            if (Data.party != null)
            {
                int idx = Data.party.GetCharacterIndex(this);
                if (0 <= idx)
                {
                    tmp_max_hp = Data.party.max_hps[idx];
                }
                if (tmp_max_hp < hp)
                {
                    _hp = tmp_max_hp;
                }
            }
            else
            {
                if (tmp_max_hp < hp)
                {
                    _hp = tmp_max_hp;
                }
            }
        }
    }
    public int max_hp
    {
        get
        {
            // The curve type comes from the kind row's "hpt", the bounds from this row's "hp" and
            // "mhp", and the result then passes through the "maxhp" hooks; atk, def and luk follow
            // the same pattern with their own keys.
            int ret = LevelToValue(kind.Int("hpt"), lv, max_lv, hash.Int("hp"), hash.Int("mhp"));
            ret = CalcHookStatus("maxhp", ret);
            return ret;
        }
    }
    public int atk
    {
        get
        {
            int ret = LevelToValue(kind.Int("atkt"), lv, max_lv, hash.Int("atk"), hash.Int("matk"));

            ret = CalcHookStatus("atk", ret);
            return ret;
        }
    }
    public int def
    {
        get
        {
            int ret = LevelToValue(kind.Int("deft"), lv, max_lv, hash.Int("def"), hash.Int("mdef"));
            ret = CalcHookStatus("def", ret);
            return ret;
        }
    }
    public int luk
    {
        get
        {
            int ret = LevelToValue(kind.Int("lukt"), lv, max_lv, hash.Int("luk"), hash.Int("mluk"));
            ret = CalcHookStatus("luk", ret);
            ret = 0;
            return ret;
        }
    }

    private int lv_bias
    {
        get
        {
            // Rarity scales the experience needed per level: rare 0 gives bias 1, rare 3 gives
            // bias 4, four times the exp for each level.
            return rare + 1;
        }
    }

    public int lv
    {
        get
        {
            // The level comes from the raw exp and is then capped at the row's "mlv". Enemies keep
            // uncapped exp, but their reported level still stops at max_lv.
            int lv = Exp2Level(_exp);

            if (max_lv < lv)
            {
                lv = max_lv;
            }
            return lv;
        }
    }
    public int Exp2Level(int exp)
    {
        return ExpToLevel(exp, lv_bias);
    }
    public int max_lv
    {
        get
        {
            return hash.Int("mlv");
        }
    }
    public bool is_max_lv
    {
        get
        {
            return lv == max_lv;
        }
    }
    public float coin
    {
        get
        {
            return _coin;
        }
        set
        {
            _coin = value;
        }
    }
    public int enemy_coin
    {
        get
        {
            // After the "enum" hooks the reward is raised to at least 1.
            int val = hash.Int("enum");
            val = CalcHookStatus("enum", val);
            if (val < 1)
            {
                val = 1;
            }
            return val;
        }
    }
    public int bonus_coin
    {
        get
        {
            return compose_coin;
        }
    }
    public int sell_coin
    {
        get
        {
            return compose_coin;
        }
    }
    public int compose_coin
    {
        get
        {
            // Example: a level 7 creature is worth 700, which bonus_coin and sell_coin also
            // return.
            return lv * 100;
        }
    }
    public float enemy_exp
    {
        get
        {
            int basic, ans;
            basic = hash.Int("expnum");
            // The row's "expnum" is multiplied by level before the "enemyexp" hooks see it.
            ans = basic * lv;
            ans = CalcHookStatus("enemyexp", ans);
            return ans;
        }
    }

    public int cost
    {
        get
        {
            int val = hash.Int("cost");
            val = CalcHookStatus("cost", val);
            return val;
        }
    }

    public int sper
    {
        get
        {
            int val = hash.Int("sper");
            val = CalcHookStatus("sper", val);
            return val;
        }
    }

    public float vexp
    {
        get
        {
            return _vexp;
        }
        set
        {
            _vexp = value;
        }
    }
    public int exp
    {
        get
        {
            return _exp;
        }
        set
        {
            _exp = value;
            // Only non-enemies are capped, at the exp that reaches max_lv, so extra exp past the
            // top level is discarded for party creatures.
            if (!enemy)
            {
                int max_exp = Level2Exp(max_lv);
                if (max_exp < _exp)
                {
                    _exp = max_exp;
                }
            }
        }
    }
    public int Level2Exp(int lv)
    {
        return LevelToExp(lv, lv_bias);
    }
    public int exp_in_lv
    {
        get
        {
            int lv = this.lv;
            int lv_exp = Level2Exp(lv);
            // Progress inside the current level. With bias 1 and exp 12, lv is 2 and Level2Exp(2)
            // is 8, so this returns 4.
            return exp - lv_exp;
        }
    }
    public int max_exp_in_lv
    {
        get
        {
            int lv = this.lv;
            int lv_exp = Level2Exp(lv);
            // With bias 1 at lv 2: Level2Exp(3) is 30 and Level2Exp(2) is 8, so the level spans 22
            // exp.
            int next_exp = Level2Exp(lv + 1);
            return next_exp - lv_exp;
        }
    }

    public int rare
    {
        get
        {
            return hash.Int("rare");
        }
    }
    public int texture_w
    {
        get
        {
            return hash.Int("tw");
        }
    }
    public int texture_h
    {
        get
        {
            return hash.Int("th");
        }
    }
    public int sp
    {
        get
        {
            return _sp;
        }
        set
        {
            // A creature with no active skill always holds 0 sp. Otherwise the value is clamped to
            // 0 and to max_sp, or to the party's max_sps entry for its slot when it is in
            // Data.party.
            if (active_skill == null)
            {
                _sp = 0;
            }
            else
            {
                _sp = value;
                if (_sp < 0)
                {
                    _sp = 0;
                }
                int tmp_max_sp = max_sp;
                if (Data.party != null)
                {
                    int idx = Data.party.GetCharacterIndex(this);
                    if (0 <= idx)
                    {
                        tmp_max_sp = Data.party.max_sps[idx];
                    }
                }
                if (tmp_max_sp < _sp)
                {
                    _sp = tmp_max_sp;
                }
            }
        }
    }
    public int max_sp
    {
        get
        {
            // Example: "sp" 5 with sp_lv 2 gives 3; with sp_lv 6 it gives -1 and is raised to the
            // floor of 1.
            int ret = hash.Int("sp");
            if (sp_lv < 0)
            {
                sp_lv = 0;
            }
            ret = ret - sp_lv;
            ret = CalcHookStatus("maxsp", ret);
            if (ret < 1)
            {
                ret = 1;
            }
			return ret;
        }
    }
    public Skill active_skill
    {
        get
        {
            if (_active_skill == null)
            {
                int skill_no = hash.Int("askill");
                // Wraps the stored number into 1..Skill.Length: with 100 skills, 105 gives (104 %
                // 100) + 1 = 5. A stored 0 gives (-1 % 100) + 1 = 0, because C# remainders keep
                // the sign, and so returns null. A null result is not cached, so it is recomputed
                // on each read.
                skill_no = ((skill_no - 1) % Skill.Length) + 1;
                if (skill_no < 1)
                {
                    return null;
                }
                else if (Skill.Length < (skill_no - 1))
                {
                    return null;
                }
                _active_skill = new Skill(skill_no);
            }

            return _active_skill;
        }
    }
    public PSkill passive_skill
    {
        get
        {
            if (_passive_skill == null)
            {
                // Unlike active_skill, the number is used without wrapping; values below 1 give
                // null and are re-read on each access.
                int skill_no = hash.Int("pskill");
                if (skill_no < 1)
                {
                    return null;
                }
                else if (PSkill.Length < (skill_no - 1))
                {
                    return null;
                }
                _passive_skill = new PSkill(skill_no);
            }

            return _passive_skill;
        }
    }

    public Genom genom
    {
        get
        {
            // Built fresh on each read: the row's "genoms" counts plus a count of 1 under the key
            // -no, which Genom reserves for status numbers.
            Genom genom = new Genom(hash.Hash("genoms"));
            genom.AddStatusNo(this);

            return genom;
        }
    }
    #region implemented IDeserializationCallback Methods
    void IDeserializationCallback.OnDeserialization(System.Object sender)
    {
        // Only hash is rebuilt here; the other NonSerialized fields are not restored by this
        // method.
        Init();
    }
    #endregion
    public float weight
    {
        get
        {
            // Example: hp 250 gives 250*0.01 + 1 = 3.5.
            float weight = (hp * WEIGHT_BIAS + 1.0f);
            if (weight < WEIGHT_MIN)
            {
                weight = WEIGHT_MIN;
            }
            return weight;
        }
    }

    public bool die
    {
        get
        {
            return _hp <= 0;
        }
    }

    /// <summary>
    /// A hook receives the status, a stat key such as "atk" or "maxsp", and the current value, and
    /// returns the replacement value.
    /// </summary>
    public delegate int HookStatus(Status status, string param, int val);
    public event HookStatus local_hook_status;

    public static event HookStatus hook_status;

    private void Init()
    {
        // no is 1-based while table rows are 0-based.
        hash = GetResourceStrings().Hash(no - 1);
    }

    public Status(int lno)
    {
        // Wraps oversized numbers: with 50 rows, lno 51 gives no 1. lno must be at least 1 for no
        // to fall in 1..Length.
        no = (lno - 1) % Length + 1;

        // Order matters: hash must exist before exp and hp read it, and exp must be 0 before
        // max_hp uses the level it gives.
        Init();
        exp = 0;
        hp = max_hp;
    }
    public Status(int lno, bool enemy)
    {
        no = (lno - 1) % Length + 1;

        hash = GetResourceStrings().Hash(no - 1);
        // exp is set while enemy is still false, so the max-level cap is applied before EnemyMode
        // runs.
        exp = 0;
        EnemyMode(enemy);
    }

    public void EnemyMode(bool enemy)
    {
        this.enemy = enemy;
        // Refills hp, using the enemy flag just set.
        hp = max_hp;
    }
    public void Reset()
    {
        hp = max_hp;
    }

    /// <summary>
    /// 経験値 を LVにする
    /// 0 (spawn時) => LV 1 (no=1)
    /// </summary>
    /// <param name="sumexp"></param>
    /// <returns></returns>
    public static int ExpToLevel(int sumexp)
    {
        return ExpToLevel(sumexp, 1);
    }
    /// <summary>
    /// lv 1 (spawn時) => EXP 0 (no=1)
    /// </summary>
    /// <param name="lv"></param>
    /// <returns></returns>
    public static int LevelToExp(int lv)
    {
        return LevelToExp(lv, 1);
    }

    public static int ExpToLevel(int sumexp, int bias)
    {
        //sumexp == 0 => lv 1
        double ret = Math.Exp(LV_EXP_BIAS * Math.Log((double)sumexp / bias + 1));
        return (int)ret;
    }
    /// <summary>
    /// lv 1 (spawn時) => exp 0 (no=1)
    /// </summary>
    /// <param name="lv"></param>
    /// <returns></returns>
    public static int LevelToExp(int lv, int bias)
    {
        // The inverse of ExpToLevel: (lv^(1/0.322) - 1) * bias, rounded up. Level 2 with bias 1
        // gives 2^3.106 - 1 ≈ 7.61, so 8; level 1 gives 0.
        double ret = Math.Exp(Math.Log(lv) / LV_EXP_BIAS) - 1;
        return (int)Math.Ceiling(ret * bias);
    }

    private struct LevelToValueType
    {
        public int cycle;
        public float size;
        public LevelToValueType(int cycle, float size)
        {
            this.cycle = cycle;
            this.size = size;
        }
    }
    static iTween.EaseType[] param_ease_types = new iTween.EaseType[]{
        iTween.EaseType.linear, // 0
		iTween.EaseType.easeInSine,
        iTween.EaseType.easeInOutSine,
        iTween.EaseType.easeOutSine,
        iTween.EaseType.easeInQuad,
        iTween.EaseType.easeInOutQuad, // 5
        iTween.EaseType.easeOutQuad,
        iTween.EaseType.easeInCubic,
        iTween.EaseType.easeInOutCubic,
        iTween.EaseType.easeOutCubic,
	};
    /// <summary>
    /// Entries come in pairs with opposite sizes. With cycle 1 a positive size bulges the curve
    /// above the straight line around mid-level. With cycle 2 a positive size rises above it in the
    /// first half and dips below in the second.
    /// </summary>
    static LevelToValueType[] level_to_value_types = new LevelToValueType[]{
        // cycle: ゆらぎのサイクル
        // size: ゆらぎの大きさ
        new LevelToValueType(1,    0.0f), // 0
		new LevelToValueType(1,  - 0.3f),
        new LevelToValueType(1,    0.3f),
        new LevelToValueType(2,  - 0.3f),
        new LevelToValueType(2,    0.3f),
        new LevelToValueType(1,  - 0.6f), // 5
		new LevelToValueType(1,    0.6f),
        new LevelToValueType(2,  - 0.6f),
        new LevelToValueType(2,    0.6f),
        new LevelToValueType(1,  - 1.0f), // 9
		new LevelToValueType(1,    1.0f),
        new LevelToValueType(2,  - 1.0f),
        new LevelToValueType(2,    1.0f),
	};

    /// <summary>
    /// lvごとの値計算
    /// </summary>
    /// <param name="curve_cycle">ゆらぎのサイクル</param>
    /// <param name="curve_size">ゆらぎの大きさ</param>
    /// <param name="lv"></param>
    /// <param name="max_lv"></param>
    /// <param name="min"></param>
    /// <param name="max"></param>
    /// <returns></returns>
    public static int LevelToValue(
        int level_to_value_type,
        int lv, int max_lv,
        int min, int max)
    {
		// The type is an index into level_to_value_types, so it must be 0 to 12.
		return LevelToValue(level_to_value_types[level_to_value_type].cycle,
							level_to_value_types[level_to_value_type].size,
		                    lv, max_lv, min, max);
    }
    public static int LevelToValue(
        int curve_cycle, float curve_size,
        int lv, int max_lv,
        int min, int max)
    {
        float level_from = 1.0f;
        float level_to = max_lv;
        float value = min;
        float value_to = max;
        // With t = (lv-1)/(max_lv-1), the value is min + (t +
        // size*0.28/cycle*sin(t*cycle*π))*(max-min). Both ends are exact: lv 1 gives min and lv
        // max_lv gives max, because sin(cycle*π) is 0. Example: min 100, max 200, max_lv 11, lv 6,
        // cycle 1, size 0.3 gives 100 + (0.5+0.084)*100 = 158.4, floored to 158.
        float new_val = value + (
			(lv - level_from) * 1.0f / (level_to - level_from)
			+ curve_size * 0.28f / curve_cycle * Mathf.Sin((lv - level_from) / (level_to - level_from) * curve_cycle * Mathf.PI)
			) * (value_to - value);
		return Mathf.FloorToInt(new_val);
    }

    /// <summary>
    /// 属性の有利不利
    /// </summary>
    /// <param name="from_prop"></param>
    /// <param name="to_prop"></param>
    /// <returns>来たダメージに対する補正をかける</returns>
    public static float PropBias(Property from_prop, Property to_prop)
    {
        // Same-element attacks, and any matchup of Bright or Dark with another element, give 1.0.
        // Bright against Dark and Dark against Bright give 2.0. Only pairs of two other elements
        // reach the cycle below.
        if (from_prop == to_prop)
        {
            return 1.0f;
        }
        else if (from_prop == Property.Bright && to_prop != Property.Dark)
        {
            return 1.0f;
        }
        else if (from_prop == Property.Dark && to_prop != Property.Bright)
        {
            return 1.0f;
        }
        else if (from_prop != Property.Bright && to_prop == Property.Dark)
        {
            return 1.0f;
        }
        else if (from_prop != Property.Dark && to_prop == Property.Bright)
        {
            return 1.0f;
        }
        else if (from_prop == Property.Bright && to_prop == Property.Dark)
        {
            return 2.0f;
        }
        else if (from_prop == Property.Dark && to_prop == Property.Bright)
        {
            return 2.0f;
        }

        int fp = (byte)from_prop;
        int tp = (byte)to_prop;

        // Fire 0, Water 1 and Nature 2 form a cycle. Water on Fire gives (1-0+3)%3 = 1, so 2.0.
        // Fire on Water gives (0-1+3)%3 = 2, so 0.5. Nature on Water and Fire on Nature also give
        // 2.0.
        int e = ((fp - tp) + 3) % 3;

        if (e == 2)
        {
            return 0.5f;
        }
        else if (e == 1)
        {
            return 2.0f;
        }
        return 1.0f;
    }
    /// <summary>
    /// 属性を制してない掛ける率
    /// </summary>
    public const float PROP_BIAS_SMALL = 1.5f;
    /// <summary>
    /// 属性を制してない掛ける率
    /// </summary>
    public const float PROP_BIAS_BIG = 2.0f;

    public int CalcDamage(int attack, Property attack_prop, float combo_bias, out float prop_bias)
    {
        // The attacker's element is matched against this creature's element, so this method
        // computes damage taken by this creature.
        prop_bias = PropBias(attack_prop, prop);
        int def_val = def;

        int idx = Data.party.GetCharacterIndex(this);
        if (0 <= idx)
        {
            // A party member uses the party's defs entry for its slot in place of the def
            // property.
            def_val = Data.party.defs[idx];
        }
        // Example: attack 100, combo 1.5, def 60 and bias 2 give (150-60)*2 = 180.
        float damage = (attack * combo_bias - def_val) * prop_bias;
        int min_damage = 8;
        // The floor is 4 at a disadvantage and 12 otherwise. Random.Range with int bounds excludes
        // the top, so it moves by -1, 0 or +1. With attack 50, def 60 and bias 0.5, the raw -5
        // becomes 3 to 5.
        if (prop_bias < 1)
        {
            min_damage = 4;
        }
        else
        {
            min_damage = 12;
        }
        min_damage += UnityEngine.Random.Range(-1, 2);
        if (damage < min_damage)
        {
            damage = min_damage;
        }
        return Mathf.RoundToInt(damage);
    }

    public static void ClearHookStatus()
    {
        hook_status = null;
    }
    public void ClearLocalHookStatus()
    {
        local_hook_status = null;
    }
    protected int CalcHookStatus(string param, int val)
    {
        // Global hooks run first, then this instance's, each receiving the previous delegate's
        // output, so later hooks see values already changed.
        if (hook_status != null)
        {
            Delegate[] ds = hook_status.GetInvocationList();
            foreach (HookStatus custom_value in ds)
            {
                val = custom_value(this, param, val);
            }
        }
        if (local_hook_status != null)
        {
            Delegate[] ds = local_hook_status.GetInvocationList();
            foreach (HookStatus custom_value in ds)
            {
                val = custom_value(this, param, val);
            }
        }
        return val;
    }

    static ResourceStrings default_capsules = null;
    public static void LoadDefaultCapsule()
    {
        // Supplies the fallback for Cupsule, so it has to be called before Cupsule whenever no
        // saved capsules.txt copy exists.
        default_capsules = new ResourceStrings("default_capsules");
    }
    public static List<Status> Cupsule(string mode, ResourceHash vals, float rare_up_per)
    {
        ResourceStrings capsules = null;
        string serverterms = (string)SavePath.DeSerialize("capsules.txt", "serverterms");
        if (serverterms != null)
        {
            capsules = ResourceStrings.Parse(serverterms);
        }
        else
        {
            capsules = default_capsules;
        }
        ResourceHash cond = new ResourceHash();
        cond.Add("no", mode);
        // Picks the capsule row whose "no" equals mode; only the first match is used, and no match
        // returns null.
        ResourceStrings selected = capsules.Select(cond);

        if (selected.Count == 0)
        {
            return null;
        }
        ResourceHash selected_capsule = selected[0];

        //生成可能なリストを作成
        IEnumerator ie = selected_capsule.HashEnumerator("mons");
        List<Status> ret_array = new List<Status>();
        List<int> ret_rate = new List<int>();
        int rate_sum = 0;
        while (ie.MoveNext())
        {
            KeyValuePair<string, string> kv = (KeyValuePair<string, string>)ie.Current;
            // Each "mons" entry maps a status number to a draw weight; weights of 0 or below are
            // skipped.
            int rate = int.Parse(kv.Value);
            if (rate <= 0)
            {
                continue;
            }
            Status status = new Status(int.Parse(kv.Key));
            // Rarer creatures gain weight: rate 10, rare 3 and rare_up_per 0.1 give 10*1.3 = 13.
            rate = Mathf.RoundToInt(rate * (1 + status.rare * rare_up_per));
            ret_array.Add(status);
            ret_rate.Add(rate);
            rate_sum += rate;
        }

        //実際の生成
        List<Status> ret = new List<Status>();
        int gen_num = vals.Int("num");
        var gen_ranks = new Dictionary<int, int>();
        foreach (KeyValuePair<string, string> kv in vals)
        {
            // Keys such as "rare3" in vals set quotas; a suffix that is not a number throws inside
            // the try and is ignored.
            if (kv.Key.IndexOf("rare") == 0)
            {
                try
                {
                    int rare = int.Parse(kv.Key.Replace("rare", string.Empty));
                    // 出せるモンスターにないレア度は求めない(引き直しが終わらない)
                    if (ret_array.Exists(s => rare <= s.rare))
                    {
                        // The quota counts drawn creatures of at least that rarity, not exactly
                        // that rarity.
                        gen_ranks[rare] = vals.Int(kv.Key);
                    }
                }
                catch
                {
                }
            }
        }
        var gen_props = new Dictionary<Property, int>();
        foreach (KeyValuePair<string, string> kv in vals)
        {
            if (kv.Key.IndexOf("prop") == 0)
            {
                try
                {
                    int prop = int.Parse(kv.Key.Replace("prop", string.Empty));
                    if (ret_array.Exists(s => s.prop == (Property)(byte)prop))
                    {
                        // "propN" keys set minimum counts per element in the same way, kept only
                        // when some candidate has that element.
                        gen_props[(Property)(byte)prop] = vals.Int(kv.Key);
                    }
                }
                catch
                {
                }
            }
        }
        System.Random r = new System.Random();

        // With gen_num 0 or no usable candidates, no drawing happens and an empty list is
        // returned.
        if (gen_num != 0 && ret_array.Count != 0)
        {
            while (true)
            {
                // A weighted pick: with rates [5,3,2], a draw of 6 passes the running total 5 and
                // stops at 8, choosing the second candidate.
                int rand = r.Next() % rate_sum;
                int rand_base = 0;

                //回す
                for (int i = 0; i < ret_rate.Count; i++)
                {
                    rand_base += ret_rate[i];
                    if (rand < rand_base)
                    {
                        // Each pick is a fresh Status built from the candidate's number; the
                        // candidate list itself is only used for rarity and element.
                        Status status = new Status(ret_array[i].no);
                        ret.Add(status);
                        break;
                    }
                }

                if (ret.Count == gen_num)
                {
                    var sum_ranks = new Dictionary<int, int>();
                    var sum_props = new Dictionary<Property, int>();
                    for (int i = 0; i < ret.Count; i++)
                    {
                        // A creature of rarity 3 adds to the counts for 3, 2 and 1, matching the
                        // at-least meaning of the rarity quotas.
                        for (int j = ret[i].rare; 1 <= j; j--)
                        {
                            if (!sum_ranks.ContainsKey(j))
                            {
                                sum_ranks.Add(j, 1);
                            }
                            else
                            {
                                sum_ranks[j]++;
                            }
                        }
                        if (!sum_props.ContainsKey(ret[i].prop))
                        {
                            sum_props.Add(ret[i].prop, 1);
                        }
                        else
                        {
                            sum_props[ret[i].prop]++;
                        }
                    }
                    bool each_enough = true;
                    foreach (KeyValuePair<int, int> rank in gen_ranks)
                    {
                        if (!sum_ranks.ContainsKey(rank.Key) || sum_ranks[rank.Key] < rank.Value)
                        {
                            each_enough = false;
                            Debug.Log("not Enugh rare");
                            break;
                        }
                    }
                    foreach (KeyValuePair<Property, int> prop in gen_props)
                    {
                        if (!sum_props.ContainsKey(prop.Key) || sum_props[prop.Key] < prop.Value)
                        {
                            each_enough = false;
                            Debug.Log("not Enugh prop");
                            break;
                        }
                    }
                    if (each_enough)
                    {
                        break;
                    }
                    // When quotas are unmet, the oldest pick is dropped and drawing continues, so
                    // the result is a sliding window ending when every quota is met.
                    ret.RemoveAt(0);
                }
            }
        }
        // Sorted by ascending rarity.
        ret.Sort(delegate(Status s1, Status s2)
        {
            return s1.rare - s2.rare;
        });
        return ret;
    }

    public static List<ComposeStatus> CanComposes(Genom genom, int max_num)
    {
        List<ComposeStatus> comsta = new List<ComposeStatus>();
        // Reads the cached field directly, so the names table must already be loaded through
        // GetResourceStrings.
        foreach (ResourceHash no_genom in resource_datas)
        {
            int rank = no_genom.Int("rank");
            ResourceHash genom_hash = no_genom.Hash("genoms");
            Genom need_genom = new Genom(genom_hash);

            float per = need_genom.Check(genom);

            // Only a positive score counts. An exact match scores 0, and so does any row whose
            // needed counts are not all covered.
            if (0 < per)
            {
                // The first max_num qualifying rows are kept in table order without sorting.
                if (comsta.Count < max_num)
                {
                    ComposeStatus cs = new ComposeStatus();
                    cs.status = new Status(no_genom.idx + 1);
                    cs.per = per;
                    cs.rank = rank;
                    comsta.Add(cs);
                }
                else
                {
                    for (int i = 0; i < comsta.Count; i++)
                    {
                        // Once full, a new row goes before the first entry whose rank is not above
                        // its own, and the last entry is dropped to keep max_num. A row ranked
                        // below every entry is discarded.
                        if (comsta[i].rank <= rank)
                        {
                            ComposeStatus cs = new ComposeStatus();
                            cs.status = new Status(no_genom.idx + 1);
                            cs.per = per;
                            cs.rank = rank;
                            comsta.Insert(i, cs);
                            if (max_num < comsta.Count)
                            {
                                comsta.RemoveAt(comsta.Count - 1);
                            }
                            break;
                        }
                    }
                }
            }
        }
        return comsta;
    }
    public class ComposeStatus
    {
        public Status status;
        public float per;
        public int rank;
    }
    /// <summary>
    /// Maps an ingredient key to a count. Keys taken from table data come in as parsed integers,
    /// and negative keys count status numbers added by AddStatusNo.
    /// </summary>
    public class Genom : Dictionary<int, int>
    {
        public Genom()
        {
        }
        public Genom(ResourceHash rh)
        {
            foreach (KeyValuePair<string, string> kv in rh)
            {
                // Parses both key and value as ints; non-numeric entries throw FormatException.
                this[int.Parse(kv.Key)] = int.Parse(kv.Value);
            }
        }
        public Genom(Genom genom)
        {
            foreach (KeyValuePair<int, int> kv in genom)
            {
                this[kv.Key] = kv.Value;
            }
        }
        public void AddStatusNo(Status status)
        {
            if (!this.ContainsKey(-status.no))
            {
                this[-status.no] = 0;
            }
            this[-status.no]++;
        }
        /// <summary>
        /// Merges by summing counts for shared keys and copying the rest.
        /// </summary>
        public void Add(Genom genom)
        {
            foreach (KeyValuePair<int, int> kv in genom)
            {
                if (this.ContainsKey(kv.Key))
                {
                    this[kv.Key] += kv.Value;
                }
                else
                {
                    this[kv.Key] = kv.Value;
                }
            }
        }

        /// <summary>
        /// スーパーセットかどうかデータベースと比較する
        /// </summary>
        /// <param name="genom">入力データ</param>
        /// <returns></returns>
        public float Check(Genom genom)
        {
            int sum = 0;
            int n = 0;
            // this holds the required counts and genom the supplied ones; any missing key, or any
            // supplied count below the requirement, makes the score 0.
            foreach (KeyValuePair<int, int> s in this)
            {
                int val = 0;

                if (!genom.TryGetValue(s.Key, out val))
                {
                    return 0;
                }
                else if (s.Value <= val)
                {
                    sum += val;
                    n += s.Value;
                }
                else
                {
                    return 0;
                }
            }
            // Scores the surplus: needing {1:2, 2:1} and given {1:4, 2:1, 3:5} gives n=3, sum=5,
            // so 1 - 3/5 = 0.4; key 3 is ignored. An empty requirement gives 0/0, NaN, which fails
            // CanComposes' 0 < per test.
            return 1.0f - n / (float)sum;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<int, int> kv in this)
            {
                sb.Append(kv.Key);
                sb.Append(":");
                sb.Append(kv.Value);
                sb.Append(", ");
            }
            // Every pair, the last included, is followed by ", ".
            return sb.ToString();
        }
    }
}
