/*
 * Holds a fixed five-slot roster of Status characters and derives party stats from it: raw totals,
 * and per-slot adjusted arrays. For each adjusted array, a base value goes through
 * Data.CalcTermAdventure, gets a per-character bonus from a StatusInts table, is shifted by any
 * matching passive-skill results, and is then rounded. PlayParty extends the roster for a run with
 * an optional helper as a sixth slot, which changes Count, indexing and enumeration, and keeps a
 * shared hit-point pool bounded by the adjusted max HP total. StartAdventure resets per-run state,
 * Damage takes summed, hook-adjusted member damage from that pool, and AddExp adds experience to
 * every present member.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class Party : List<Status>
{
    /// <summary>
    /// Number of regular slots; the constructor pre-fills this many nulls, and the PlayParty helper
    /// is read at this index.
    /// </summary>
    static public int CHARACTER_NUM = 5;

	/// <summary>
	/// Fills every slot with null so the list has its full length from the start; members are then
	/// placed through the indexer instead of growing the list.
	/// </summary>
	public Party()
	{
		for( int i = 0; i < CHARACTER_NUM; ++i ) {
			base.Add(null);
		}
	}
	
    /// <summary>
    /// Hides List.Count rather than overriding it, and is virtual so PlayParty can count the
    /// helper; code holding the object as List&lt;Status&gt; still sees the list's own count.
    /// </summary>
    public virtual int Count {
        get { return base.Count; }
    }

    /// <summary>
    /// Yields empty slots as null, so foreach callers must null-check; for a PlayParty with a
    /// helper it yields a sixth item through the virtual indexer.
    /// </summary>
    public new IEnumerator<Status> GetEnumerator()
    {
        for (int i = 0; i < Party.CHARACTER_NUM; ++i)
        {
            yield return this[i];
        }

		PlayParty	pparty = this as PlayParty;
		if( pparty != null  &&  pparty.helper_character != null ) {
			yield return this[Party.CHARACTER_NUM];
		}
    }

    /// <summary>
    /// Sums raw stats of occupied slots; a helper is included because foreach goes through the
    /// enumerator above.
    /// </summary>
    public int max_hp {
        get {
            int result = 0;
            foreach ( Status c in this ) {
                if (c != null) {
                    result += c.max_hp;
                }
            }
            return result;
        }
    }
    public int atk {
        get {
            int result = 0;
            foreach ( Status c in this ) {
                if (c != null) {
                    result += c.atk;
                }
            }
            return result;
        }
    }
    public int def {
        get {
            int result = 0;
            foreach ( Status c in this ) {
                if (c != null) {
                    result += c.def;
                }
            }
            return result;
        }
    }
    /// <summary>
    /// Unlike the sums above, this walks only the regular slots, so a helper's cost is not counted.
    /// </summary>
    public int cost {
        get {
            int result = 0;
            for ( int i=0; i<Party.CHARACTER_NUM; ++i ) {
                if (this[i] != null) {
                    result += this[i].cost;
                }
            }
            return result;
        }
    }

    public virtual Status this[int idx] {
        get {
            // Reads past the last slot return null instead of throwing; a negative index still
            // reaches the list and throws.
            if (idx < Count) {
                return base[idx];
            }
            return null;
        }
        set {
            // Clears any slot already holding the same character so one Status does not sit in two
            // slots: assigning a member to slot 3 moves it from wherever it was.
            for ( int i=0; i < Party.CHARACTER_NUM; ++i ) {
                if ( base[i] == value ) {
                    base[i] = null;
                }
            }
            // An index outside the list throws here, after the clearing loop has already run.
            base[idx] = value;
            CalcPSkill();
        }
    }

    /// <summary>
    /// Puts the character into the first empty slot, and returns without adding or reporting
    /// anything when all five are taken. Because the setter removes duplicates, adding a member
    /// already present moves it to the earliest empty slot.
    /// </summary>
    public virtual void Add(Status status)
    {
    	for( int i=0; i < CHARACTER_NUM; ++i ) {
    		if ( this[i] == null ) {
    			this[i] = status;
    			return;
    		}
    	}
    }

    public virtual void Init()
    {
    }

    /// <summary>
    /// Linear search over Count slots, so a PlayParty helper is found at index CHARACTER_NUM;
    /// passing null returns the first empty slot.
    /// </summary>
    public int GetCharacterIndex(Status status)
    {
        for (int i = 0; i < Count; ++i)
        {
            if (this[i] == status)
                return i;
        }
        return -1;
    }
    
	/// <summary>
	/// Read as [j, i] when adjusting character i, applying each row j that has a result for i; when
	/// null, the adjusted arrays skip skill effects entirely.
	/// </summary>
	[NonSerialized]
	private	PSkill.Result[,] pskill_results;

	public void CalcPSkill( )
	{
    }

    /// <summary>
    /// Per-character bonuses keyed by Status; characters with no entry count as 0, and
    /// PlayParty.StartAdventure clears these tables.
    /// </summary>
    [NonSerialized]
    public StatusInts plus_max_sps = new StatusInts();
    [NonSerialized]
    public StatusInts plus_max_hps = new StatusInts();

    public int[] atks
    {
        get
        {
        	// Empty slots keep 0 here, but skill results in the loop below can still add to them.
        	float[]		atks = new float[Count];

            for (int i = 0; i < Count; ++i)
            {
                if ( this[i] != null  ) {
					atks[i] = Data.CalcTermAdventure( "atk", this[i].atk ) + plus_atks[this[i]];
				}
            }

            if (pskill_results != null) // nullの時があるみたい。
            {
	            for (int i = 0; i < Count; ++i)
	            {
	                for (int j = 0; j < Count; ++j)
	                {
	                    PSkill.Result	r = pskill_results[j,i];

	                    // Each matching result is applied as add-then-multiply in row order, so
	                    // order matters: base 100 with (aval 10, pval 1.5) then (aval 0, pval 2)
	                    // goes 110, 165, 330, while the reverse order goes 200, 210, 315.
	                    if ( r!=null  &&  r.key == "atk" )
		                    	{
		        						atks[i] += r.aval;
		        						atks[i] *= r.pval;
		        						}
	                }
	            }
			}

			var	result = new int[Count];
            for (int i = 0; i < Count; ++i)
            {
	            // Mathf.RoundToInt rounds halves to the even integer, so 2.5 becomes 2 and 3.5
	            // becomes 4.
	            result[i] = Mathf.RoundToInt(atks[i]);
	        }
            return result;
        }
    }
    
    [NonSerialized]
    public StatusInts plus_atks = new StatusInts();

    /// <summary>
    /// Same pipeline as atks, using the def stat and the plus_defs bonus table.
    /// </summary>
    public int[] defs
    {
        get
        {
            var result = new int[Count];
        	float[]		val = new float[Count];
            for (int i = 0; i < Count; ++i)
            {
                if ( this[i] != null ) {
					val[i] = Data.CalcTermAdventure( "def", this[i].def ) + plus_defs[this[i]];
				}
			}
			
            if (pskill_results != null) // nullのことがある
            {
	            for (int i = 0; i < Count; ++i)
	            {
	                for (int j = 0; j < Count; ++j)
	                {
	                    PSkill.Result	r = pskill_results[j,i];

	                    if ( r!=null  &&  r.key == "def" )
		                    	{
		        						val[i] += r.aval;
		        						val[i] *= r.pval;
		        					}

	                }
	            }
			}

            for (int i = 0; i < Count; ++i)
            {
                result[i] = Mathf.RoundToInt(val[i]);
            }
            return result;
        }
    }
    [NonSerialized]
    public StatusInts plus_defs = new StatusInts();

    /// <summary>
    /// Same pipeline as atks, using the luk stat and the plus_luks bonus table.
    /// </summary>
    public int[] luks
    {
        get
        {
            var result = new int[Count];
        	float[]		val = new float[Count];
            for (int i = 0; i < Count; ++i)
            {
                if ( this[i] != null ) {
					val[i] = Data.CalcTermAdventure( "luk", this[i].luk ) + plus_luks[this[i]];
				}
			}
			
			if( pskill_results != null ) { // こ、ここにもnullが・・・
	            for (int i = 0; i < Count; ++i)
		            {
		                for (int j = 0; j < Count; ++j)
		                {
		                    PSkill.Result	r = pskill_results[j,i];
		                    if ( r!=null  && r.key == "luk" )
		                    	{
		        						val[i] += r.aval;
		        						val[i] *= r.pval;
		        						}
		                }
		            }
			}

            for (int i = 0; i < Count; ++i)
            {
                result[i] = Mathf.RoundToInt(val[i]);
            }
            return result;
        }
    }
    [NonSerialized]
    public StatusInts plus_luks = new StatusInts();

    /// <summary>
    /// Same pipeline as atks, using the max_hp stat and plus_max_hps; pmax_hp totals this array and
    /// bounds PlayParty.hp.
    /// </summary>
    public int[] max_hps
    {
        get
        {
            var result = new int[Count];
        	float[]		val = new float[Count];
            for (int i = 0; i < Count; ++i)
            {
                if ( this[i] != null ) {
					val[i] = Data.CalcTermAdventure( "max_hp", this[i].max_hp ) + plus_max_hps[this[i]];
				}
			}
			
			if( pskill_results != null ) {
	            for (int i = 0; i < Count; ++i)
		            {
		                for (int j = 0; j < Count; ++j)
		                {
		                    var r = pskill_results[j,i];
		                    if ( r!=null && r.key == "max_hp" )
		                    	{
		        						val[i] += r.aval;
		        						val[i] *= r.pval;
		        						}
		                }
		            }
			}

            for (int i = 0; i < Count; ++i)
            {
                result[i] = Mathf.RoundToInt(val[i]);
            }
            return result;
        }
    }
    /// <summary>
    /// Same pipeline as atks, using the max_sp stat and plus_max_sps.
    /// </summary>
    public int[] max_sps
    {
        get
        {
            var result = new int[Count];
        	float[]	val = new float[Count];
            for (int i = 0; i < Count; ++i)
            {
                if ( this[i] != null ) {
					val[i] = Data.CalcTermAdventure( "max_sp", this[i].max_sp ) + plus_max_sps[this[i]];
				}
			}
			
			if( pskill_results != null ) {
	            for (int i = 0; i < Count; ++i)
		            {
		                for (int j = 0; j < Count; ++j)
		                {
		                    var r = pskill_results[j,i];
		                    if ( r!=null  && r.key == "max_sp" )
		                    	{
		            					val[i] += r.aval;
		            					val[i] *= r.pval;
		        						}
		                }
		            }
			}

            for (int i = 0; i < Count; ++i)
            {
                result[i] = Mathf.RoundToInt(val[i]);
            }
            return result;
        }
    }
	/// <summary>
	/// Sized by Count but filled only for the regular slots, so a helper's entry stays 0, and no
	/// bonus table is added for cost.
	/// </summary>
	public int[] costs {
		get {
		    var result = new int[Count];
		    float[] val = new float[CHARACTER_NUM];
		    for (int i = 0; i < CHARACTER_NUM; ++i) {
		    	if ( this[i] != null ) {
					val[i] = Data.CalcTermAdventure( "cost", this[i].cost );
				}
		    }

		    if (pskill_results != null) {
		        for (int i = 0; i < CHARACTER_NUM; ++i) {
		            for (int j = 0; j < CHARACTER_NUM; ++j) {
					    var r = pskill_results[j,i];
					    if ( r!=null  &&  r.key == "cost") {
				        		val[i] += r.aval;
				        		val[i] *= r.pval;
				        }
		            }
		        }
		    }

		    for (int i = 0; i < CHARACTER_NUM; ++i) {
		        result[i] = Mathf.RoundToInt(val[i]);
		    }
			return result;
		}
	}
	
	/// <summary>
	/// Applies skill results for any key to a flat starting value: occupied slots start at val and
	/// empty slots at 0, then matching results add and multiply as in atks. For example, val 10
	/// with one result (aval 2, pval 1.5) gives 18.
	/// </summary>
	public float[] CalcResults( string key, float val ){
        var result = new float[Count];

        for (int i = 0; i < Count; ++i)
        {
            if ( this[i] != null  ) {
				result[i] = val;
			}
        }

        if (pskill_results != null) 
        {
            for (int i = 0; i < Count; ++i)
            {
                for (int j = 0; j < Count; ++j)
                {
                    PSkill.Result	r = pskill_results[j,i];

                    if ( r!=null  &&  r.key == key )
                    	{
        					result[i] += r.aval;
        					result[i] *= r.pval;
        				}
                }
            }
		}

		return result;
	}
	
	/// <summary>
	/// Integer form that rounds each slot of the float result with Mathf.RoundToInt.
	/// </summary>
	public int[] CalcResults( string key, int val ){
		var values = CalcResults( key, (float) val );
        var result = new int[Count];

        for (int i = 0; i < Count; ++i)
        {
            result[i] = Mathf.RoundToInt(values[i]);
        }
		return result;
    }
	/// <summary>
	/// Totals of the adjusted arrays; each read rebuilds the whole array, and pcost leaves out a
	/// helper because its costs entry is 0.
	/// </summary>
	public int pmax_hp {
		get {
			int	result = 0;
			foreach ( int hp in max_hps ) {
				result += hp;
			}
			return result;
		}
	}
	public int patk {
		get {
			int	result = 0;
			foreach ( int atk in atks ) {
				result += atk;
			}
			return result;
		}
	}
	public int pdef {
		get {
			int	result = 0;
			foreach ( int def in defs ) {
				result += def;
			}
			return result;
		}
	}
	public int pcost {
		get {
			int	result = 0;
			foreach ( int cost in costs ) {
				result += cost;
			}
			return result;
		}
	}

    /// <summary>
    /// Dictionary whose indexer yields 0 for a missing character instead of throwing, so bonus
    /// lookups need no prior entry. This hiding indexer applies only through a StatusInts-typed
    /// reference, and a null key still throws as in Dictionary.
    /// </summary>
    public class StatusInts : Dictionary<Status, int>
    {
        public new int this[Status status]
        {
            get {
                int val;
                if (TryGetValue(status, out val))
                {
                    return val;
                }
                return 0;
            }
            set {
                base[status] = value;
            }
        }
    }
}

public class PlayParty : Party
{
    /// <summary>
    /// Copies slot references from src, so the Status objects are shared and their sp is zeroed for
    /// the source party too; Init then fills the pool to pmax_hp, which needs the slots set first.
    /// </summary>
    public PlayParty(Party src)
    {
        for ( int i=0; i < Party.CHARACTER_NUM; ++i ) {
            this[i] = src[i];
            if ( this[i] != null )
                this[i].sp = 0;
        }

        Init();
    }

    public event HookDamage hook_damage;
    
    /// <summary>
    /// Shared party hit points, separate from each member's own hp.
    /// </summary>
    private int _hp;
    [NonSerialized]
    public ServerData.OtherUser helper;
    private Status _helper_character;
    
    public int start_coin_num;
    public int start_max_score;
    public bool adventure_cleard;
    public bool category_cleard;
    public int bonus_coin;
    
    public float score;
    public int hp {
        get { return _hp; }
        // Clamps into 0..pmax_hp, recomputing pmax_hp on each set: with pmax_hp 300, setting 350
        // stores 300 and setting -20 stores 0.
        set {
            _hp = value;
            if (_hp < 0)
                _hp = 0;
            if (pmax_hp < _hp)
                _hp = pmax_hp;
        }
    }
    public bool die {
        get { return _hp <= 0; }
    }
    /// <summary>
    /// Setting or clearing the helper changes Count between 5 and 6 and whether enumeration yields
    /// a sixth item.
    /// </summary>
    public Status helper_character {
        get { return _helper_character; }
        set
        {
            _helper_character = value;
            CalcPSkill();
        }
    }
    /// <summary>
    /// Truncates toward zero, so a score of 12.9 gives 12.
    /// </summary>
    public int iscore {
        get {
            return (int)score;
        }
    }   

    public override Status this[int idx] {
        get
        {
            // Index CHARACTER_NUM maps to the helper, not the list, so a read there returns a
            // character only while a helper is set.
            if (idx < Party.CHARACTER_NUM)
				return base[idx];
			else if ( idx == Party.CHARACTER_NUM  &&  helper_character != null ) {
				return helper_character;
			}
			else return null;

        }
        set {
            for ( int i=0; i < Party.CHARACTER_NUM; ++i ) {
                if ( base[i] == value ) {
                    base[i] = null;
                }
            }
            // Writing at CHARACTER_NUM or beyond throws, since the list holds only the regular
            // slots; the helper is set through helper_character.
            base[idx] = value;
            CalcPSkill();
        }
    }
    public override int Count {
        get
        {
            // base.Count here is Party.Count, the list length of CHARACTER_NUM, plus one while a
            // helper exists.
            int result = base.Count;
            if (helper_character != null)
                result++;
            
            return result;
        }
    }

    /// <summary>
    /// Hides Party's enumerator with the same sequence; which one runs depends on the static type
    /// of the foreach target.
    /// </summary>
    public new IEnumerator<Status> GetEnumerator()
    {
        for (int i = 0; i < Party.CHARACTER_NUM; ++i)
        {
            yield return this[i];
        }

		PlayParty	pparty = this as PlayParty;
		if( pparty != null  &&  helper_character != null ) {
			yield return this[Party.CHARACTER_NUM];
		}
    }

    public override void Add(Status status)
    {
    	for( int i=0; i < CHARACTER_NUM; ++i ) {
    		if ( this[i] == null ) {
    			this[i] = status;
    			return;
    		}
    	}
    }

	public void StartAdventure()
	{
        // Per-run reset: global hook status, every bonus table, and each regular member's hp, vexp
        // and sp; the loop does not touch the helper.
        Status.ClearHookStatus();

        plus_atks.Clear();
        plus_defs.Clear();
        plus_luks.Clear();
        plus_max_hps.Clear();
        plus_max_sps.Clear();

        for ( int i=0; i < Party.CHARACTER_NUM; ++i ) {
            if (this[i] != null)
            {
                this[i].hp = this[i].max_hp;
                this[i].vexp = 0;
				this[i].sp = Data.CalcTermAdventure("sp", this[i].sp, this[i].max_sp);
			}
        }
		// Records coin count, best score and clear flags as they stand when the run starts.
		start_coin_num = Data.coin_num;
		start_max_score = Data.adventure.max_score;
        category_cleard = Data.adventure.category.Cleard;
        adventure_cleard = Data.adventure.Cleard;
        score = 0;
		bonus_coin = 0;
	}

	public void FinishAdventure( bool win_flag )
	{
    }
		
	
	public Damage.DamageParam[] Damage(int attack, Status.Property prop)
	{
		// Each item the enumerator yields, including empty slots and the helper, gets one entry,
		// so results line up with Count and slot order.
		Damage.DamageParam[] results = new Damage.DamageParam[Count];
		var damage_sum = 0.0f;
		int char_idx=0;
		foreach (Status c in this)
		{
			float	match=0;
			int damage=0;
			if ( c != null ) {
				damage = c.CalcDamage(attack, prop, 1.0f, out match );
			}
			if (hook_damage != null)
			{
				// Hooks run in subscription order, each receiving the previous hook's output, and
				// they are called for empty slots too with a null status and 0 damage.
				foreach (HookDamage h in hook_damage.GetInvocationList())
				{
					damage = h(c, damage, prop);
				}
			}
			
			damage_sum += damage;
			Damage.DamageParam res = new Damage.DamageParam( damage, prop, match, 1.0f );
			results[char_idx]=res;
        	char_idx++;
		}
		
		// The summed damage comes off the shared pool: member damages 30, 0 and 45 take a pool of
		// 200 down to 125, and the setter stops it at 0.
		int idamage_sum = Mathf.RoundToInt(damage_sum);
		hp -= idamage_sum;
		return results;
	}
	
    public delegate int HookDamage(Status status, int damage, Status.Property prop);

	public override void Init()
	{
		hp = pmax_hp;
	}

	public void AddExp(float plus_exp)
	{
	    // Includes the helper when present, since foreach goes through the enumerator.
	    foreach ( Status c in this ){
	        if (c == null) {
	            continue;
	        }
	        c.vexp += plus_exp;
	    }
	}
}
