/*
 * Runs one skill effect as a component placed under a character whose StatusOwner supplies the
 * owner and its status. On Start it sets up hook counters from skill.hooks, records the start time
 * and turn count, starts run only when no hook is active, and polls each frame until the time and
 * turn windows have both ended and no guard is held, then destroys itself. OnDestroy undoes every
 * subscription and may spawn a follow-up skill. Subclasses turn skill.vals into
 * head/subhead/number tables with ParseVals and pick random targets from them with GetBlocks,
 * GetCharacters and GetMonsters.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace ActiveSkills
{
	public class ASkillObj : MonoBehaviour
	{
		public Status owner_status
		{
			// Both owner accessors look up the parent on every call, so the object must stay
			// parented under a StatusOwner for its whole life.
			get{ return transform.parent.GetComponent<StatusOwner>().status; }
		}
		public StatusOwner owner
		{
			get{ return transform.parent.GetComponent<StatusOwner>(); }
		}
		virtual public bool is_canlast
		{
			get{ return true; }
		}
		public Skill skill{ get; set; }
		public bool is_passive
		{
			// Passive objects get no timer or turn panel and leave check_destroy at once, so they
			// never destroy themselves through it.
			get{ return skill is PSkill;  }
		}
		
		// vals.
		public int time
		{
			// Seconds, compared with Time.timeSinceLevelLoad by in_time; 0 makes in_time false
			// from the first frame.
			get{ return skill.vals.Int("time"); }
		}
		public int turn
		{
			// Copied into rest_turn at Start; NextTurn counts it down.
			get{ return skill.vals.Int("turn"); }
		}
		public int num
		{
			get{ return skill.vals.Int("num"); }
		}
		public int per
		{
			get{ return skill.vals.Int("per"); }
		}
		virtual public int next_skill_no
		{
			// Skill number created in OnDestroy when it is 1 or more.
			get{ return skill.vals.Int("next"); }
		}
		
		
		/// <summary>
		/// Matched against the status passed to HookCoinCallback.
		/// </summary>
		public Status status;
		float start_time;
		
		public int rest_turn;
		/// <summary>
		/// Nesting count from StartGuard/EndGuard; can_destroy needs it at 0 or below, so work that
		/// is still running holds the object alive.
		/// </summary>
		int des_guard;
		
		/// <summary>
		/// Delegates this object added to the static Status.hook_status, kept so OnDestroy removes
		/// exactly these.
		/// </summary>
		List<Status.HookStatus> hook_status;
		
		/// <summary>
		/// Static and shared by every skill object; GetCharacters iterates it whenever a character
		/// table exists, so it must be set by then.
		/// </summary>
		static public List<StatusOwner> party_characters = null;
		
		
		void Start()
		{
			// Must come first: is_hook reads hook_accumulations, which InitHook fills, and an
			// empty table would let run start for a hook skill.
			InitHook();
			
			
			start_time = Time.timeSinceLevelLoad;
			rest_turn = turn;

			// A hook skill does not act here; its work is started from HookCallback when the hook
			// fires.
			if( !is_hook ) StartCoroutine("run");
			StartCoroutine("check_destroy");
			
			if( !is_passive )
			{
				// Panels sit 1.5 units above the parent; the turn panel also gets a link back to
				// this object.
				if( time != 0 )
					CreateTimer( transform.parent, Vector3.up*1.5f, time );
				if( turn != 0 )
					CreateTurn( transform.parent, Vector3.up*1.5f, turn );
			}

		}
		
		virtual protected IEnumerator run()
		{
			yield break;
		}
		
		
		
		/// <summary>
		/// Yields before each check, so the earliest destroy is one frame after Start; the BGM is
		/// released before the object goes.
		/// </summary>
		IEnumerator check_destroy()
		{
			if( is_passive ) yield break;
			
			while( true )
			{
				yield return 0;
				
				// Example: time 5 and turn 0 leave rest_turn at 0, so in_turn is already false and
				// the object is destroyed on the first frame after 5 seconds, provided no guard is
				// open.
				if( can_destroy )
				{
					PanelChoice.Instance.ReleaseBGM( "Sounds/askill_bm" );
					Destroy(gameObject);
					break;
				}
			}
		}

		protected void Penalty()
		{
		}


		public bool is_hook
		{
			// True when at least one entry of skill.hooks has a nonzero value, because only those
			// get a counter.
			get{ return 0 < hook_accumulations.Count; }
		}
		
		protected void StartGuard()
		{
			++des_guard;
		}
		protected void EndGuard()
		{
			--des_guard;
		}
		
		protected bool in_time
		{
			get
			{
				float time = Time.timeSinceLevelLoad - start_time;
				// Example: time 3 gives true at 2.5 s elapsed and false from 3.0 s on.
				if( this.time <= time ) return false;
				return true;
			}
		}
		protected bool in_turn
		{
			get
			{
				// True only while rest_turn is positive; negatives from extra NextTurn calls count
				// as finished.
				if( rest_turn <= 0 ) return false;
				return true;
			}
		}
		protected bool can_destroy
		{
			get
			{
				if( !in_time && !in_turn &&
				   0 >= des_guard ) return true;
				return false;
			}
		}
		
		
		public void NextTurn()
		{
			--rest_turn;
		}
		
		/// <summary>
		/// A delegate already in the list is ignored so the static event never holds it twice; each
		/// one added is removed in OnDestroy.
		/// </summary>
		protected void AddStatusHook(Status.HookStatus hook)
		{
			if( null == hook_status ) hook_status = new List<Status.HookStatus>();
			if( !hook_status.Contains(hook) )
			{
				hook_status.Add(hook);
				Status.hook_status += hook;
			}
		}
		

		/// <summary>
		/// Per hook key, the triggers counted since the hook last fired; keys exist only for hooks
		/// with a nonzero threshold.
		/// </summary>
		Dictionary<string,int> hook_accumulations = new Dictionary<string,int>();

		protected void InitHook()
		{
			foreach( KeyValuePair<string,int> pair in skill.hooks )
			{
				// A threshold of 0 disables that hook: no counter and no subscription.
				if( 0 == pair.Value ) continue;
				
				hook_accumulations[pair.Key] = 0;
				switch( pair.Key )
				{
				case "coin":
					// Each kind attaches to a different source; attack and damage are skipped when
					// Places.Instance or Data.party is missing.
					transform.parent.GetComponent<CharacterChucker>().hook_coin += HookCoinCallback;
					break;
				case "attack":
					if( Places.Instance )
						Places.Instance.monster_hook_damage += HookAttackCallback;
					break;
				case "damage":
					if( Data.party != null )
						Data.party.hook_damage += HookDamageCallback;
					break;
				}
			}
		}
		/// <summary>
		/// Mirrors InitHook with the same filter and null checks; removing a delegate that was
		/// never added leaves a C# event unchanged.
		/// </summary>
		protected virtual void OnDestroy()
		{
			foreach( KeyValuePair<string,int> pair in skill.hooks )
			{
				if( 0 == pair.Value ) continue;
				
				switch( pair.Key )
				{
				case "coin":
					transform.parent.GetComponent<CharacterChucker>().hook_coin -= HookCoinCallback;
					break;
				case "attack":
					if( Places.Instance )
						Places.Instance.monster_hook_damage -= HookAttackCallback;
					break;
				case "damage":
					if( Data.party != null )
						Data.party.hook_damage -= HookDamageCallback;
					break;
				}
			}
			
			
			// Status.hook_status is static and outlives this object, so its delegates must be
			// removed here.
			if( null != hook_status )
			{
				foreach( Status.HookStatus hs in hook_status )
				{
					Status.hook_status -= hs;
				}
			}
			
			// Chains skills: the follow-up is created for the same owner as this object is
			// destroyed.
			if( 1 <= next_skill_no )
				ActiveSkillPanel.CreateASkillObj( new Skill(next_skill_no), owner );
		}
		
		/// <summary>
		/// The base returns the value unchanged; overrides may alter it or react to the firing.
		/// </summary>
		virtual protected int HookCallback(string key, int num, Status.Property prop)
		{
			return num;
		}
		
		protected int HookDamageCallback(Status cstatus, int damage, Status.Property prop)
		{
			// Targets come from the "hookcharacter" table, or the owner when there is none; with a
			// limited count the random pick is redone on every call.
			List<StatusOwner> cs = GetCharacters( "hook", true );
			bool is_owner = false;
			foreach( StatusOwner c in cs )
			{
				if( c && c.status == cstatus )
					is_owner = true;
			}

			if( is_owner )
			{
				++hook_accumulations["damage"];
				// Example: threshold 3 counts 1, 2, 3, calls HookCallback on the third hit and
				// drops the counter back to 0; hits in between return damage unchanged.
				if( skill.hooks["damage"] <= hook_accumulations["damage"] )
				{
					damage = HookCallback("damage", damage, prop);
					hook_accumulations["damage"] -= skill.hooks["damage"];
				}
			}
			
			return damage;
		}
		protected int HookAttackCallback(Status cstatus, int damage, Status.Property prop)
		{
			// Same counting as HookDamageCallback, fed by Places.monster_hook_damage and matched
			// against the same hook characters.
			List<StatusOwner> cs = GetCharacters( "hook", true );
			bool is_owner = false;
			foreach( StatusOwner c in cs )
			{
				if( c && c.status == cstatus )
					is_owner = true;
			}

			if( is_owner )
			{
				++hook_accumulations["attack"];
				if( skill.hooks["attack"] <= hook_accumulations["attack"] )
				{
					damage = HookCallback("attack", damage, prop);
					hook_accumulations["attack"] -= skill.hooks["attack"];
				}
			}
			
			return damage;
		}
		protected int HookCoinCallback(Status cstatus, int num)
		{
			// Coin hits are matched against the status field, not the hook character list.
			if( status == cstatus )
			{
				++hook_accumulations["coin"];
				if( skill.hooks["coin"] <= hook_accumulations["coin"] )
				{
					num = HookCallback("coin", num, Status.Property.None);
					hook_accumulations["coin"] -= skill.hooks["coin"];
				}
			}
			
			return num;
		}
		
		/// <summary>
		/// Each loader instantiates a prefab from its Resources folder and returns the new
		/// instance's transform.
		/// </summary>
		protected Transform LoadResource( string file )
		{
			GameObject go = (GameObject)Instantiate(Resources.Load("ActiveSkills/" + file));
			return go.transform;
		}
		protected Transform LoadEffect(string file)
		{
			var go = (GameObject)Instantiate(Resources.Load("AttackEffects/" + file));
			return go.transform;
		}
		protected Transform LoadMisc(string file)
		{
			var go = (GameObject)Instantiate(Resources.Load("ActiveSkills/Miscs/" + file));
			return go.transform;
		}
		protected Transform LoadMagic(string file)
		{
			var go = (GameObject)Instantiate(Resources.Load("Magics/" + file));
			return go.transform;
		}
		protected void AddSortingOrder( Component comp, int additional_order )
		{
			// GetComponentsInChildren without arguments returns active renderers only, the
			// component's own included.
			Renderer[] renderers = comp.GetComponentsInChildren<Renderer>();
			
			foreach( Renderer r in renderers )
			{
				r.sortingOrder += additional_order;
			}
		}
		/// <summary>
		/// The timer value is in seconds; SetTarget places the panel at posvec relative to the
		/// owner.
		/// </summary>
		protected TimerPanel CreateTimer( Transform owner, Vector3 posvec, int timer )
		{
			Transform go = LoadMisc("TimerPanel");
			go.parent = owner;
			TimerPanel tp = go.GetComponent<TimerPanel>();
			
			tp.timer = timer;
			tp.SetTarget(owner,posvec);
			return tp;
		}
		/// <summary>
		/// Same prefab as CreateTimer, switched to turn mode and linked to this object.
		/// </summary>
		protected TimerPanel CreateTurn( Transform owner, Vector3 posvec, int turn )
		{
			Transform go = LoadMisc("TimerPanel");
			go.parent = owner;
			TimerPanel tp = go.GetComponent<TimerPanel>();
			
			tp.askillobj = this;
			tp.turn = true;
			tp.timer = turn;
			tp.SetTarget(owner,posvec);
			return tp;
		}
		
		
		
		/// <summary>
		/// A parsed value plus a percent flag; ToString gives "50%" for 50 with per set and "50"
		/// without.
		/// </summary>
		protected struct ValNum
		{
			public float fval;
			public bool per;
			
			public ValNum(float fval)
			{
				this.fval = fval;
				this.per = false;
			}
			
			public override string ToString()
			{
				return fval + (per?"%":string.Empty);
			}
		}
		/// <summary>
		/// Returns null when either the head or the subhead is absent.
		/// </summary>
		protected Dictionary<int,ValNum> ParseVals(string head, string subhead)
		{
			Dictionary<string,Dictionary<string,Dictionary<int,ValNum>>> valss = ParseVals();
			
			Dictionary<string,Dictionary<int,ValNum>> vals = null;
			Dictionary<int,ValNum> ret = null;
			
			if( valss.TryGetValue(head, out vals) )
				vals.TryGetValue(subhead, out ret);
				
			return ret;
		}
		/// <summary>
		/// Returns null when the head is absent; target pickers read null as no table.
		/// </summary>
		protected Dictionary<string,Dictionary<int,ValNum>> ParseVals(string head)
		{
			Dictionary<string,Dictionary<string,Dictionary<int,ValNum>>> valss = ParseVals();
			
			Dictionary<string,Dictionary<int,ValNum>> vals = null;

			valss.TryGetValue(head, out vals);
						
			return vals;
		}
		
		
		
		/// <summary>
		/// Built once per object, so changes to skill.vals after the first parse are not seen.
		/// </summary>
		Dictionary<string,Dictionary<string,Dictionary<int,ValNum>>> parse_vals_cache;
		protected Dictionary<string,Dictionary<string,Dictionary<int,ValNum>>> ParseVals()
		{
			if( null != parse_vals_cache ) return parse_vals_cache;
			
			var ret = new Dictionary<string,Dictionary<string,Dictionary<int,ValNum>>>();
			
			// First pass: a key holding "_unit" with value "%" marks its prefix as percent, e.g.
			// "monster_unit" = "%" sets unit_conds["monster"].
			var unit_conds = new Dictionary<string,bool>();
			
			foreach( KeyValuePair<string,string> st in skill.vals )
			{
				int ui = st.Key.IndexOf("_unit");
				if( -1 == ui ) continue;
				
				if( "%" != st.Value ) continue;
				
				unit_conds[st.Key.Remove(ui)] = true;
			}
			
			foreach( KeyValuePair<string,string> st in skill.vals )
			{
				if( -1 != st.Key.IndexOf("_unit") ) continue;
				
				// Split at the first underscore: "monster_prop2" gives head "monster", subhead
				// "prop", number 2; "monster" gives subhead "" and number -1; "sblock_kind" gives
				// subhead "kind", number -1.
				int idx = st.Key.IndexOf("_");
				
				string head;
				string subhead;
				
				int prop_no = -1;
				if( -1 == idx )
				{
					head = st.Key;
					subhead = string.Empty;
				}
				else
				{
					head = st.Key.Remove(idx);
					subhead = st.Key.Remove(0,idx+1);
					// A subhead that is empty or starts with a digit fails the match and the key
					// is skipped.
					var m = System.Text.RegularExpressions.Regex.Match( subhead, @"^([^\d]+)([\d]*)" );
					if( m.Success )
					{
						if( 0 < m.Groups[2].Length )
						{
							subhead = m.Groups[1].Value;
							prop_no = int.Parse(m.Groups[2].Value);
						}
						else
							subhead = m.Groups[1].Value;
					}
					else continue;
				}
				
				

				ValNum vn = new ValNum();
				if( "all" == st.Value ) // для "всех", процентное значение.
				{
					vn.fval = 100;
					vn.per = true;
				}
				else
				{
					// float.Parse throws on any text other than a number or "all".
					vn.fval = float.Parse(st.Value);
					// The percent flag covers every subhead under the head.
					if( unit_conds.ContainsKey(head) )
						vn.per = true;
				}
				
				Dictionary<string,Dictionary<int,ValNum>> dic0 = null;
				if( !ret.TryGetValue(head, out dic0) )
				{
					dic0 = new Dictionary<string, Dictionary<int,ValNum>>();
					ret.Add(head,dic0);
				}
				Dictionary<int,ValNum> dic1 = null;
				if( !dic0.TryGetValue(subhead, out dic1) )
				{
					dic1 = new Dictionary<int, ValNum>();
					dic0.Add(subhead, dic1);
				}
					
				// Keys that map to the same slot, such as "x_prop2" and "x_prop02", overwrite each
				// other; the last one read wins.
				dic1[prop_no] = vn;
			}
			
			parse_vals_cache = ret;
			
			return ret;
		}
		
		
		/// <summary>
		/// Fisher-Yates shuffle: Random.Range with int bounds excludes the maximum, so n lies in
		/// [i, Count-1].
		/// </summary>
		protected void Shuffle(System.Collections.IList objs)
		{
			for( int i=0; i<objs.Count; ++i )
			{
				int n = Random.Range( i, objs.Count );
				if( i == n ) continue;
				
				var o = objs[n];
				objs[n] = objs[i];
				objs[i] = o;
			}
		}
		
		
		/// <summary>
		/// Reads the "sblock" table: subhead "" with number -1 picks from all blocks up to Cure,
		/// each "prop" entry picks from blocks of that property. Entries are picked separately, so
		/// one block can appear more than once.
		/// </summary>
		protected List<PuzzleBlock> GetBlocks( bool not_big )
		{
			PuzzleBlock.Property err_prop = PuzzleBlock.Property.Cure;

			List<PuzzleBlock> ret = new List<PuzzleBlock>();
			
			Dictionary<string,Dictionary<string,Dictionary<int,ValNum>>> vss = ParseVals();
			
			if( vss.ContainsKey("sblock") )
			{
				List<PuzzleBlock> blocks = new List<PuzzleBlock>();
				foreach( KeyValuePair<string,Dictionary<int,ValNum>> vs in vss["sblock"] )
				{
					switch(vs.Key)
					{
					case "":
						if( vs.Value.ContainsKey(-1) )
						{
							blocks.Clear();
							foreach( PuzzleBlock block in Puzzle.Instance.blocks )
							{
								if( !block || block.die ) continue;
								
								// Leaves out blocks whose property compares greater than Cure.
								if( err_prop < block.prop ) continue;
									
								// With not_big set, only blocks of size 1 qualify.
								if( not_big && 1 != block.size ) continue;
								
								blocks.Add(block);
							}
							
							Shuffle(blocks);
							
							int num = 0;
							ValNum vn = vs.Value[-1];
							if( vn.per )
								num = Mathf.RoundToInt(vn.fval/100*blocks.Count);
							else
								num = Mathf.RoundToInt(vn.fval);
							
							// The count is capped at the candidates available; a negative count
							// adds nothing.
							num = Mathf.Min(num,blocks.Count);
							
							for( int i=0; i<num; ++i )
							{
								ret.Add(blocks[i]);
							}
							
						}
						break;
					case "prop":
						foreach( KeyValuePair<int,ValNum> prop_vs in vs.Value )
						{
							blocks.Clear();
							foreach( PuzzleBlock block in Puzzle.Instance.blocks )
							{
								if( !block || block.die ) continue;
 
								if( (int)block.prop != prop_vs.Key ) continue;
								
								if( not_big && 1 != block.size ) continue;
								
								blocks.Add(block);
							}
							
							Shuffle(blocks);
							
							int num = 0;
							ValNum vn = prop_vs.Value;
							if( vn.per )
								num = Mathf.RoundToInt(vn.fval/100*blocks.Count);
							else
								num = Mathf.RoundToInt(vn.fval);
							
							num = Mathf.Min(num,blocks.Count);
							
							for( int i=0; i<num; ++i )
							{
								ret.Add(blocks[i]);
							}
						}
						
						break;
					}
				}
			}
			
			
			
			return ret;
		}
		
		
		protected List<StatusOwner> GetCharacters( bool default_is_self )
		{
			// Reads the plain "character" table.
			return GetCharacters( string.Empty, default_is_self );
		}
		protected List<StatusOwner> GetCharacters( string head, bool default_is_self )
		{
			List<StatusOwner> cs = new List<StatusOwner>();
			
			
			// The table name is head plus "character", e.g. "hook" gives "hookcharacter". Without
			// one the result is the owner alone or empty; subheads other than "", "prop" and
			// "kind" are ignored.
			Dictionary<string,Dictionary<int,ValNum>> vss = ParseVals( head + "character" );
			
			if( null == vss )
			{
				if( default_is_self ) cs.Add(owner);
			}
			else
			{
				foreach( KeyValuePair<string,Dictionary<int,ValNum>> vs in vss )
				{
					switch(vs.Key)
					{
					case "":
						if( vs.Value.ContainsKey(-1) )
						{
							List<StatusOwner> candis = new List<StatusOwner>();

							foreach( StatusOwner character in party_characters )
							{
								// Destroyed Unity objects test false and are skipped.
								if( !character ) continue;
								candis.Add(character);
							}
							Shuffle(candis);


							int num = 0;
							ValNum vn = vs.Value[-1];
							if( vn.per )
								num = Mathf.RoundToInt(vn.fval/100*candis.Count);
							else
								num = Mathf.RoundToInt(vn.fval);
							
							num = Mathf.Min(num,candis.Count);
							
							for( int i=0; i<num; ++i )
							{
								cs.Add(candis[i]);
							}
						}
						break;
					case "prop":
						foreach( KeyValuePair<int,ValNum> prop_vs in vs.Value )
						{
							// Each entry shuffles and picks on its own, so a character can be
							// added once per matching entry.
							List<StatusOwner> candis = new List<StatusOwner>();

							foreach( StatusOwner character in party_characters )
							{
								if( !character ) continue;
								if( prop_vs.Key != (int)character.status.prop ) continue;
								candis.Add(character);
							}
							Shuffle(candis);
							
							int num = 0;
							ValNum vn = prop_vs.Value;
							if( vn.per )
								num = Mathf.RoundToInt(vn.fval/100*candis.Count);
							else
								num = Mathf.RoundToInt(vn.fval);
							
							num = Mathf.Min(num,candis.Count);
							
							for( int i=0; i<num; ++i )
							{
								cs.Add(candis[i]);
							}
						}
						
						break;
					case "kind":
						foreach( KeyValuePair<int,ValNum> kind_vs in vs.Value )
						{
							List<StatusOwner> candis = new List<StatusOwner>();

							foreach( StatusOwner character in party_characters )
							{
								if( !character ) continue;
								if( kind_vs.Key != character.status.kind_no ) continue;
								candis.Add(character);
							}
							Shuffle(candis);
							
							int num = 0;
							ValNum vn = kind_vs.Value;
							if( vn.per )
								num = Mathf.RoundToInt(vn.fval/100*candis.Count);
							else
								num = Mathf.RoundToInt(vn.fval);
							
							num = Mathf.Min(num,candis.Count);
							
							for( int i=0; i<num; ++i )
							{
								cs.Add(candis[i]);
							}
						}
						
						break;
					default:
						
						break;
					}
				}
			}
			
			
			
			return cs;
		}
		
		protected List<StatusOwner> GetMonsters( bool default_is_one )
		{
			List<StatusOwner> cs = new List<StatusOwner>();
			
			// Without a Places instance there are no monsters to pick from.
			if( !Places.Instance ) return cs;
			
			
			
			Dictionary<string,Dictionary<int,ValNum>> vss = ParseVals( "monster" );
			
			if( null == vss )
			{
				if( default_is_one )
				{
					List<StatusOwner> monsters = new List<StatusOwner>();
					
					foreach( StatusOwner monster in Places.Instance.monsters )
					{
						monsters.Add(monster);
					}
					// Shuffling first makes the order among equally ranked monsters random.
					Shuffle(monsters);
					// DEad 가 가장 우선순위는 아니다.

					monsters.Sort(delegate(StatusOwner m1, StatusOwner m2) {
							// Ranks living monsters ahead of dead ones, and the targeted monster
							// ahead of the rest, so the first entry is the living target if there
							// is one.
							if( m1 == m2 ) return 0;
							if( m1.status.die && m2.status.die ) return 0;
							if( m1.status.die  ) return 1;
							if( m2.status.die ) return -1;
							if( Places.Instance.target_monster == m1 ) return -2;
							if( Places.Instance.target_monster == m2 ) return 2;
							return 0;
						});
					
					if( 0 < monsters.Count )
						cs.Add( monsters[0] );

				}
			}
			else
			{
				foreach( KeyValuePair<string,Dictionary<int,ValNum>> vs in vss )
				{
					switch(vs.Key)
					{
					case "":
						if( vs.Value.ContainsKey(-1) )
						{
							List<StatusOwner> candis = new List<StatusOwner>();

							foreach( StatusOwner monster in Places.Instance.monsters )
							{
								candis.Add(monster);
							}
							Shuffle(candis);
							// DEad 가 가장 우선순위는 아니다.
							candis.Sort(delegate(StatusOwner m1, StatusOwner m2) {
								if( m1.status.die && m2.status.die ) return 0;
								if( m1.status.die  ) return 1;
								if( m2.status.die ) return -1;
								if( Places.Instance.target_monster == m1 ) return -2;
								if( Places.Instance.target_monster == m2 ) return 2;
								return 0;
							});
							
							int num = 0;
							// Example: three monsters and "monster" = "1" pick the current target
							// if it is alive.
							ValNum vn = vs.Value[-1];
							if( vn.per )
								num = Mathf.RoundToInt(vn.fval/100*candis.Count);
							else
								num = Mathf.RoundToInt(vn.fval);
							
							num = Mathf.Min(num,candis.Count);
							
							for( int i=0; i<num; ++i )
							{
								cs.Add(candis[i]);
							}
						}
						break;
					case "prop":
						foreach( KeyValuePair<int,ValNum> prop_vs in vs.Value )
						{
							List<StatusOwner> candis = new List<StatusOwner>();

							foreach( StatusOwner monster in Places.Instance.monsters )
							{
								if( prop_vs.Key != (int)monster.status.prop ) continue;
								candis.Add(monster);
							}
							Shuffle(candis);
							// DEad 가 가장 우선순위는 아니다.
							candis.Sort(delegate(StatusOwner m1, StatusOwner m2) {
								if( m1.status.die && m2.status.die ) return 0;
								if( m1.status.die  ) return 1;
								if( m2.status.die ) return -1;
								if( Places.Instance.target_monster == m1 ) return -2;
								if( Places.Instance.target_monster == m2 ) return 2;
								return 0;
							});
							
							int num = 0;
							ValNum vn = prop_vs.Value;
							if( vn.per )
								num = Mathf.RoundToInt(vn.fval/100*candis.Count);
							else
								num = Mathf.RoundToInt(vn.fval);
							
							num = Mathf.Min(num,candis.Count);
							
							for( int i=0; i<num; ++i )
							{
								cs.Add(candis[i]);
							}
						}
						
						break;
					case "kind":
						foreach( KeyValuePair<int,ValNum> kind_vs in vs.Value )
						{
							List<StatusOwner> candis = new List<StatusOwner>();

							foreach( StatusOwner monster in Places.Instance.monsters )
							{
								if( kind_vs.Key != monster.status.kind_no ) continue;
								candis.Add(monster);
							}
							Shuffle(candis);
							// DEad 가 가장 우선순위는 아니다.
							candis.Sort(delegate(StatusOwner m1, StatusOwner m2) {
								if( m1.status.die && m2.status.die ) return 0;
								if( m1.status.die  ) return 1;
								if( m2.status.die ) return -1;
								if( Places.Instance.target_monster == m1 ) return -2;
								if( Places.Instance.target_monster == m2 ) return 2;
								return 0;
							});
							
							int num = 0;
							ValNum vn = kind_vs.Value;
							if( vn.per )
								num = Mathf.RoundToInt(vn.fval/100*candis.Count);
							else
								num = Mathf.RoundToInt(vn.fval);
							
							num = Mathf.Min(num,candis.Count);
							
							for( int i=0; i<num; ++i )
							{
								cs.Add(candis[i]);
							}
						}
						
						break;
					default:
						
						break;
					}
				}
			}
			
			
			
			return cs;
		}
	}
}
