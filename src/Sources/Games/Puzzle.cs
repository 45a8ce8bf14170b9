/*
 * Runs a physics-driven chain puzzle: blocks spawn above the board, the player drags across
 * connected blocks of one property, and releasing removes the chain if it is long enough for that
 * property. Each removal queues a replacement through reserve_block_num, which FixedUpdate spawns
 * at up to five per physics step. Large removals start a combo mode that re-checks the blocks
 * around each removal every tenth step and clears any connected group of three or more regardless
 * of property, holding refills back until the mode ends. A countdown refilled by removals forces a
 * final release at zero, after which FixedUpdate starts the attack through Places. An idle timer
 * highlights a removable group as a hint. Adjacency always comes from PuzzleBlock.neighbors.
 */
using UnityEngine;
using System.IO;
using System.Collections;
using System.Collections.Generic;

public class Puzzle : MonoBehaviour {
	/// <summary>
	/// Local spawn height for new blocks; shuffle also divides by it to scale each block's upward
	/// push.
	/// </summary>
	public static float HEIGHT = 7;
	public static int LEN = 5;
	/// <summary>
	/// Returns whichever Puzzle ran Awake most recently, and null before any has.
	/// </summary>
	public static Puzzle Instance{ get { return me; } }
	private static Puzzle me;

	void Awake() {
		me = this;
	}

	public Transform vremoveeffect;
	public EmitParticle removeparticle;
	public Transform vblock;
	public Transform vcombo;

	public Dictionary<StatusOwner, int> attacking_nums = new Dictionary<StatusOwner, int>();
	public Dictionary<PuzzleBlock, int> removing_nums = new Dictionary<PuzzleBlock, int>();
	/// <summary>
	/// Sums every attacking_nums value but adds only the entry count of removing_nums, not its
	/// values; {A:2, B:1} with three removing entries gives 6.
	/// </summary>
	public int attacking_num {
		get {
			int total = 0;
			foreach (KeyValuePair<StatusOwner, int> pair in attacking_nums) {
				total += pair.Value;
			}
			total += removing_nums.Count;
			return total;
		}
	}

	/// <summary>
	/// blocks holds every live block on the board; chains holds the current drag in order, and each
	/// member's chain_idx is its position in it.
	/// </summary>
	public List<PuzzleBlock> blocks = new List<PuzzleBlock>();
	public List<PuzzleBlock> chains = new List<PuzzleBlock>();

	/// <summary>
	/// Hand-off between Update and FixedUpdate: 0 is normal play, 1 means the timer hit zero and
	/// Update must force a release, 2 means Update did so and FixedUpdate must advance the tutorial
	/// or start the attack.
	/// </summary>
	private int last_frame_type = 0;

	private float max_hint_timer = 2;
	private float hint_timer;
	private List<PuzzleBlock> hint_blocks;

	private List<PuzzleBlock> arounds = new List<PuzzleBlock>();
	/// <summary>
	/// Pointer position from the previous touched frame; the second linecast spans it so a fast
	/// swipe still picks up blocks passed between frames.
	/// </summary>
	private Vector2 last_point2d = Vector2.zero;
	public bool game_timer_first = true;
	/// <summary>
	/// Incremented by each show_combo and passed to Die; only ResetComboTimer sets it back to zero.
	/// </summary>
	private int combo_cnt;

	void Start() {
		// Fills in a default party and adventure when none has been set, so the board can run on
		// its own.
		if (Data.party == null) {
			Data.SetPlayParty(0);
		}

		if (Data.adventure == null) {
			Data.SetAdventure(new Adventure(new AdventureCategory( new AdventureGroup(1), 1),1));
		}
		if (Tutorial.Instance.is_tutorial)
			max_hint_timer /= 4;

		sp_num = 3;
		combo_start_num = 8;
		bomb_start_num = 7;

		max_combo_timer = Data.adventure.puzzle_time;
		combo_timer = max_combo_timer;

		removeparticle = ((Transform)Instantiate (vremoveeffect)).GetComponent<EmitParticle>();
		removeparticle.transform.parent = transform;
	}

	public int sp_num{ get; private set; }
	public float combo_timer{ get; set; }
	public float max_combo_timer{ get; set; }
	public bool combo_mode{ get; private set; }

	/// <summary>
	/// Takes a block from the pool and resets its local rotation and scale so it starts upright at
	/// unit size under this board.
	/// </summary>
	private PuzzleBlock CreateBlock() {
		Transform trans = ObjectPool.Instance.Create(vblock.gameObject).transform;
		trans.parent = transform;
		trans.localEulerAngles = Vector3.zero;
		trans.localScale = Vector3.one;
		return trans.GetComponent<PuzzleBlock>();
	}

	public PuzzleBlock Add(PuzzleBlock.Property prop) {
		PuzzleBlock block = CreateBlock();
		block.prop = prop;
		// x is random in [-1.8, 1.8); y rises 1.25 for every five blocks already present, so with
		// 10 blocks a new one starts at 7 + 2.5 = 9.5, stacking spawns instead of overlapping
		// them.
		block.transform.localPosition = new Vector3(Random.Range(-0.5f,0.5f) * 6 * 0.6f, HEIGHT + blocks.Count/5.0f*1.25f, 0);
		blocks.Add(block);
		return block;
	}

	public void AddReserve() {
		reserve_block_num++;
	}

	public void MinusReserve() {
		reserve_block_num--;
	}

	public PuzzleBlock AddRandom() {
		float total = 0;
		// On first use, builds ppers from the adventure's block table: keys parse as property
		// numbers and values as weights, normalised to sum to 1, so weights 3 and 1 become 0.75
		// and 0.25.
		if (ppers == null) {
			ppers = new List<PropertyPer>();
			total = 0;
			ResourceHash hash = Data.adventure.blocks;
			foreach (KeyValuePair<string, string> pair in hash) {
				PuzzleBlock.Property prop = (PuzzleBlock.Property)(byte)int.Parse(pair.Key);
				float per = float.Parse(pair.Value);
				PropertyPer pp = new PropertyPer();
				pp.property = prop;
				pp.per = per;
				total += per;
				ppers.Add(pp);
			}
			foreach (PropertyPer pair in ppers) {
				pair.per /= total;
			}
		}
		PuzzleBlock.Property property = PuzzleBlock.Property.None;
		// Roulette draw over the cumulative weights; the draw repeats until it lands on a property
		// other than None that the tutorial rule below allows.
		while (true) {
			float rand = Random.Range (0f, 1f);
			total = 0;
			foreach (PropertyPer pair in ppers) {
				total += pair.per;
				if (rand < total) {
					property = pair.property;
					break;
				}
			}
			// Before tutorial step Touch4, properties numbered above 4 are rejected and redrawn.
			if (Tutorial.Instance.seek < Tutorial.SeekNo.Touch4 && 4 < (int)property) {
				continue;
			}
			if (property != PuzzleBlock.Property.None) {
				break;
			}
		}
		return Add (property);
	}

	/// <summary>
	/// Returns false and does nothing when the block is not on the board. Otherwise, outside combo
	/// mode a refill is queued after die_start seconds; in combo mode it is counted in
	/// combo_wait_num and released when the mode ends.
	/// </summary>
	public bool Remove(PuzzleBlock block, int combo_no, int remove_num, int code, float die_start, float die_finish) {
		bool res = blocks.Remove(block);
		if (res) {
			block.Die(combo_no, remove_num, code, die_start, die_finish);
			if (!combo_mode) {
				StartCoroutine("add_random_wait", die_start);
			} else {
				combo_wait_num++;
			}
		}
		return res;
	}

	IEnumerator add_random_wait(float wait) {
		yield return new WaitForSeconds(wait);
		AddReserve();
	}

	private int test_mouse_cnt = 0;
	private bool touching = false;
	private PuzzleBlock focus_block;

	void Update() {
		// Reset every frame; only a held or released pointer sets it.
		touching = false;
		if (!Places.Instance.CheckStop()) {
			test_mouse_cnt++;
			if (Input.GetMouseButton(0) || Input.GetMouseButtonUp(0)) {
				touching = true;

				// The z distance places the screen point on the board's plane before it is
				// converted to world space.
				Vector3 mouse_pos = new Vector3(Input.mousePosition.x, Input.mousePosition.y, transform.position.z - Camera.main.transform.position.z);
				Vector2 p = Camera.main.ScreenToWorldPoint(mouse_pos);
				Collider2D col = Physics2D.OverlapPoint(p);
				// Any touch restarts the hint delay, and FixedUpdate clears a shown hint while the
				// delay is running.
				hint_timer = max_hint_timer;
				// Drops destroyed or dying blocks from the chain; i-- keeps the index on the
				// element that slid into the removed slot.
				for ( int i = 0 ; i < chains.Count ; i ++ ) {
					if (!chains[i] || chains[i].die) {
						chains.RemoveAt(i);
						i--;
					}
				}
				if (chains.Count == 0) {
					if (col) {
						PuzzleBlock block = col.GetComponent<PuzzleBlock>();
						// While the tutorial egg is active, only that block can start a chain.
						if (tutorial_egg && tutorial_egg.gameObject.activeSelf && tutorial_egg != block) {
							block = null;
						}
						if (block && !block.die) {
							// The first started chain lets the countdown in FixedUpdate begin.
							game_timer_first = false;
							block.chain_idx = chains.Count;
							chains.Add(block);
							block.focus = true;
							focus_block = block;
							Vector2 vforce = (Vector2.up * -2);
							block.circle.ForceAnim(vforce * 200);
						}
					}
				}
				else {
					// 新規にブロック。始めた場所以外からのフォーカスは直列に繋ぐ
					PuzzleBlock find_block = null;
					if (col) {
						find_block = col.GetComponent<PuzzleBlock>();
					}
					PuzzleBlock last_block = chains[chains.Count-1];
					List<PuzzleBlock> add_blocks = new List<PuzzleBlock>();
					// A block under the pointer that neighbours the tail is taken directly.
					// Otherwise both linecasts collect live blocks of the tail's property and sort
					// them by distance from the tail, so a long swipe extends the chain outward in
					// order.
					if (find_block && IsNeighbor(last_block, find_block)) {
						add_blocks.Add(find_block);
					}
					else {
						Vector2 line_start = last_block.transform.position;
						RaycastHit2D[] hits = Physics2D.LinecastAll(line_start, p);
						foreach (RaycastHit2D hit in hits) {
							PuzzleBlock c_block = hit.collider.GetComponent<PuzzleBlock>();
							if (c_block && c_block.prop == last_block.prop && !c_block.die) {
								add_blocks.Add(c_block);
							}
						}
						hits = Physics2D.LinecastAll(last_point2d, p);
						foreach (RaycastHit2D hit in hits) {
							PuzzleBlock c_block = hit.collider.GetComponent<PuzzleBlock>();
							if (c_block && c_block.prop == last_block.prop && !c_block.die && !add_blocks.Contains(c_block)) {
								add_blocks.Add(c_block);
							}
						}
						add_blocks.Sort(delegate(PuzzleBlock block1, PuzzleBlock block2) {
							if (!block1 || !block2) {
								return 0;
							}
							float dif1 = (block1.transform.position - last_block.transform.position).sqrMagnitude;
							float dif2 = (block2.transform.position - last_block.transform.position).sqrMagnitude;
							// Differences are scaled by 1000 and truncated, so squared distances
							// within 0.001 of each other compare as equal.
							return (int)((dif1-dif2) * 1000);
						});
					}
					// Each candidate is tested against the current tail, so it joins only when it
					// touches the block added just before it.
					for (int i = 0 ; i < add_blocks.Count ; i ++ ) {
						last_block = chains[chains.Count-1];
						find_block = add_blocks[i];
						if (!IsNeighbor(last_block, find_block)) {
							continue;
						}
						if (!chains.Contains(find_block)) {
							find_block.chain_idx = chains.Count;
							chains.Add(find_block);
							Vector2 vforce = (Vector2.up * -2);
							if (focus_block && focus_block != find_block) {
								focus_block.focus = false;
								// The push animation follows the direction of travel from the
								// previously focused block.
								vforce = (Vector2)(find_block.transform.position - focus_block.transform.position);
							}
							find_block.circle.ForceAnim(vforce * 200);
							find_block.focus = true;
							focus_block = find_block;
						}
						else {
							int contain = chains.IndexOf(find_block);
							// Dragging back onto the second-to-last block undoes the last step:
							// for chain [A,B,C] and B, entries from index 1 are cleared and
							// removed, leaving [A], then B is appended again, giving [A,B]. A hit
							// on any other chained block is ignored.
							if (contain == chains.Count-2) {
								// 行って帰ってきた時は行きの分キャンセル
								for ( int ci = contain ; ci < chains.Count ; ci ++ ) {
									chains[ci].focus = false;
									chains[ci].chain_idx = 0;
								}
								chains.RemoveRange(contain, chains.Count - contain);
								find_block.chain_idx = chains.Count;
								chains.Add(find_block);
								find_block.focus = true;
								focus_block = find_block;
							}
						}
					}
				}

				foreach (PuzzleBlock block in blocks) {
					block.circle.Light(1);
				}
				// Blocks of the same property that connect to the chain's tail but are not in it
				// yet are drawn brighter.
				if (0 < chains.Count) {
					float start_at = Time.realtimeSinceStartup;
					Dictionary<PuzzleBlock, bool> neighbors = CalcChain(chains, true);
					foreach (KeyValuePair<PuzzleBlock, bool> pair in neighbors) {
						if (!chains.Contains(pair.Key)) {
							pair.Key.circle.Light(1.5f);
						}
					}
				}
				last_point2d = p;
			}
			// Runs on a real release, or on the frame after the timer ran out even if the pointer
			// is still down.
			if (Input.GetMouseButtonUp(0) || last_frame_type == 1) {
				foreach (PuzzleBlock block in blocks) {
					block.circle.Light(1);
				}
				foreach (PuzzleBlock block in blocks) {
					block.focus = false;
				}
				focus_block = null;

				// On a timer-forced release, Time blocks are taken out of the chain before it is
				// judged.
				if (last_frame_type == 1) {
					// 時間 は除去対象にしない
					List<PuzzleBlock> remove_blocks = new List<PuzzleBlock>();
					foreach (PuzzleBlock block in chains) {
						if (block.prop == PuzzleBlock.Property.Time) {
							remove_blocks.Add(block);
						}
					}
					foreach (PuzzleBlock block in remove_blocks) {
						chains.Remove(block);
					}
				}
				// The chain is removed only if its length reaches the minimum for its first
				// block's property; a two-block chain with a minimum of 3 is just unfocused.
				if (0 < chains.Count && PuzzleBlock.min_nums[chains[0].prop] <= chains.Count) {
					Removes(chains);
				}
				else {
					for ( int i = 0 ; i < chains.Count ; i ++ ) {
						chains[i].focus = false;
					}
				}
				chains.Clear();
				if (last_frame_type == 1) {
					// Update でチェックしていたやつのへんじ
					last_frame_type = 2;
				}
			}
		}
		// 浮いてる間は常に消しゴム無効
		else {
			// While play is stopped, every frame clears focus, lighting and the chain, so no drag
			// can build up.
			foreach (PuzzleBlock block in blocks) {
				block.circle.Light(1);
				block.focus = false;
				block.chain_idx = 0;
			}
			focus_block = null;
			chains.Clear();
		}
	}

	private int removes_seek = 0;

	/// <summary>
	/// Post-increment, so successive Removes calls get 0, 1, 2 and so on; each group's blocks share
	/// one code passed to Die.
	/// </summary>
	public int next_removes_seek {
		get {
			return removes_seek++;
		}
	}

	public void Removes(List<PuzzleBlock> removes) {
		Removes (removes, false);
	}

	public int combo_start_num{ get; set; }
	public int bomb_start_num{ get; set;}

	public void Removes(List<PuzzleBlock> removes, bool same_flag) {
		// Combo display, timer bonus, combo start and bomb spawn apply only in normal play, not on
		// a timer-forced release.
		if (last_frame_type == 0) {
			if (0 < removes.Count) {
				StartCoroutine("show_combo", removes);
			}
			int combo_num = removes.Count;
			// With same_flag the size used is the largest single-property subgroup: 3 fire plus 2
			// water gives 3.
			if (same_flag) {
				Dictionary<PuzzleBlock.Property, int> prop_nums = new Dictionary<PuzzleBlock.Property, int>();
				foreach (PuzzleBlock block in removes) {
					if (!prop_nums.ContainsKey(block.prop)) {
						prop_nums[block.prop] = 0;
					}
					prop_nums[block.prop]++;
				}
				combo_num = 0;
				foreach (KeyValuePair<PuzzleBlock.Property, int> pair in prop_nums) {
					if (combo_num < pair.Value) {
						combo_num = pair.Value;
					}
				}
			}
			NextComboTimer(combo_num);
			// At tutorial step Touch1 a removal advances the tutorial instead of triggering a
			// combo or bomb.
			if (Tutorial.Instance.seek == Tutorial.SeekNo.Touch1) {
				Tutorial.Instance.NextSeek();
			}
			else if (combo_start_num <= combo_num) {
				// The delay matches the group's die_finish, so with 8 blocks combo mode starts
				// after 1.0 second.
				StartCoroutine("start_combo", (2 + removes.Count) * 0.1f);
			}
			else if (bomb_start_num <= combo_num) {
				Add(PuzzleBlock.Property.Bomb);
				// Lowering the reserve cancels one of the refills that the removals below will
				// queue, so the bomb takes that refill's place.
				reserve_block_num --;
			}
		}
		// Rebuilds arounds from every block overlapping each removed block's check radius; these
		// are the candidates Combo examines, and those that have died since are skipped.
		arounds.Clear();
		int chain_idx = 0;
		int removes_seek = next_removes_seek;
		foreach (PuzzleBlock block in removes) {
			if (block == tutorial_egg) {
				tutorial_egg = null;
			}
			Collider2D[] cols = Physics2D.OverlapCircleAll(block.rigidbody2D.position,block.check_radius);
			foreach ( Collider2D col in cols ) {
				PuzzleBlock around_block = col.GetComponent<PuzzleBlock>();
				AddAround(around_block);
			}
			block.chain_idx = chain_idx ++;
			if (same_flag) {
				Remove(block, combo_cnt, removes.Count, removes_seek, 0.5f, 0.5f);
			}
			else {
				// Staggered removal: since chain_idx is incremented first, four blocks start dying
				// at 0.3, 0.4, 0.5 and 0.6 seconds and all finish at 0.6.
				Remove(block, combo_cnt, removes.Count, removes_seek, (2 + chain_idx) * 0.1f, (2 + removes.Count) * 0.1f);
			}
		}
	}

	IEnumerator start_combo(float wait) {
		yield return new WaitForSeconds(wait);
		combo_mode = true;
		// Combo mode ends after three consecutive periodic checks find nothing.
		check_combo_mode_rest = 3;
	}

	IEnumerator show_combo(List<PuzzleBlock> removes) {
		// Property and position are read before waiting, because the block is dying meanwhile; the
		// combo number is taken at once, so numbers follow the order of removal calls.
		PuzzleBlock block = removes[removes.Count-1];
		Status.Property prop = (Status.Property)block.prop;
		Vector3 pos = block.transform.localPosition;
		int rnum = removes.Count;
		int combo_seek = ++combo_cnt;
		yield return new WaitForSeconds(rnum * 0.1f);
		Transform tcombo = ObjectPool.Instance.Create(vcombo.gameObject).transform;
		tcombo.parent = transform;
		tcombo.localPosition = pos;
		tcombo.localEulerAngles = Vector3.zero;
		tcombo.localScale = Vector3.one;
		ComboNum combo = tcombo.GetComponent<ComboNum>();
		combo.prop = prop;
		combo.no = combo_seek;
	}

	/// <summary>
	/// Count of pending random spawns; it may briefly go negative after a bomb, and spawning
	/// happens only while it is positive.
	/// </summary>
	int reserve_block_num;

	public Status status;

	int combo_wait_num = 0;

	public long fix_update_count = 0;
	int combo_check_time = 0;
	int check_combo_mode_rest = 0;

	void FixedUpdate() {
		// Spawns at most five queued blocks per physics step.
		for (int i = 0 ; i < 5 ; i ++ ) {
			if (0 < reserve_block_num) {
				AddRandom();
				MinusReserve();
			}
		}

		fix_update_count ++;

		// Held at zero outside combo mode, so the first check comes on the tenth step after the
		// mode begins.
		if (!combo_mode) {
			combo_check_time = 0;
		}
		combo_check_time ++;
		// A found group restores three checks; three empty checks in a row end combo mode and
		// release all refills held during it.
		if (combo_check_time % 10 == 0 && combo_mode) {
			bool find = Combo();
			if (find) {
				check_combo_mode_rest = 3;
			}
			else {
				check_combo_mode_rest --;
			}
			if (check_combo_mode_rest == 0)
				combo_mode = false;
			if (!combo_mode) {
				for ( int i = 0 ; i < combo_wait_num ; i ++ ) {
					AddReserve();
				}
				combo_wait_num = 0;
			}
		}

		if (last_frame_type == 2) {
			if (Tutorial.Instance.seek == Tutorial.SeekNo.Touch2) {
				Tutorial.Instance.NextSeek();
				last_frame_type = 0;
			}
			else {
				Places.Instance.StartAttack();
				last_frame_type = 0;
			}
		}

		// The countdown runs only in normal play while not stopped and the tutorial allows it; it
		// is frozen before the first touch and during combo mode. Crossing from above zero to zero
		// sets state 1 exactly once, e.g. 0.01 left minus a 0.02 step is clamped to 0.
		if (!Places.Instance.CheckStop() && last_frame_type == 0 && Tutorial.Instance.can_puzzletimer ) {
			float last_combo_timer = combo_timer;
			if (!game_timer_first && !combo_mode)
				combo_timer -= Time.fixedDeltaTime;
			if (combo_timer < 0)
				combo_timer = 0;
			if (0 < last_combo_timer && combo_timer <= 0) {
				last_frame_type = 1;
			}
		}

		// The hint delay runs only while play is not stopped, except that up to tutorial step
		// Touch1 it always runs.
		if (!Places.Instance.CheckStop() || Tutorial.Instance.seek <= Tutorial.SeekNo.Touch1)
			hint_timer -= Time.fixedDeltaTime;
		else
			hint_timer = max_hint_timer;

		// 卵のチュートリアル時はヒント非表示
		if (Tutorial.Instance.seek == Tutorial.SeekNo.Egg2) {
			hint_timer = max_hint_timer;
			if (hint_blocks != null) {
				foreach (PuzzleBlock block in hint_blocks) {
					if (block) {
						block.hint = false;
					}
				}
			}
			hint_blocks = null;
		}

		if (hint_timer < 0) {
			// A one-slot list reused as the seed for CalcChain.
			List<PuzzleBlock> check_blocks = new List<PuzzleBlock>();
			check_blocks.Add(null);
			if (hint_blocks != null) {
				// 現状のヒントが残っているかいないかをチェックする
				// 棒タッチ時は棒タッチ一連が見えた状態か
				if (Tutorial.Instance.is_touch_tutorial) {
					bool already_view = true;
					for (int i = 0; i < hint_blocks.Count - 1; i++) {
						// In the touch tutorial the hint stays only while each hint block still
						// neighbours the next one.
						if (!hint_blocks [i] || !hint_blocks [i].neighbors.ContainsKey (hint_blocks [i + 1])) {
							already_view = false;
							break;
						}
					}
					if (!already_view) {
						foreach (PuzzleBlock block in hint_blocks) {
							if (block)
								block.hint = false;
						}
						hint_blocks = null;
					}
				}
				else {
					foreach (PuzzleBlock block in hint_blocks) {
						if (block && !block.die) {
							check_blocks [0] = block;
							break;
						}
					}
					// When a live hint block exists, the hint stays only if the same-property
					// group flooded from it has the same size and contains every hint block.
					if (check_blocks [0]) {
						Dictionary<PuzzleBlock, bool> neighbors = CalcChain (check_blocks, true);
						int view_cnt = 0;
						if (neighbors.Count == hint_blocks.Count) {
							foreach (PuzzleBlock block in hint_blocks) {
								if (neighbors.ContainsKey (block)) {
									view_cnt++;
								} else {
									break;
								}
							}
						}
						if (view_cnt != neighbors.Count) {
							foreach (PuzzleBlock block in hint_blocks) {
								if (block)
									block.hint = false;
							}
							hint_blocks = null;
						}
					}
				}
			}
			if (hint_blocks == null) {
				List<PuzzleBlock> calc_blocks = new List<PuzzleBlock> ();
				for (int bi = 0; bi < blocks.Count; bi++) {
					// Candidates exclude properties whose minimum chain is 1, and are shuffled so
					// the hinted group varies between searches.
					if (blocks [bi] && !blocks [bi].die && PuzzleBlock.min_nums[blocks[bi].prop] != 1) {
						calc_blocks.Add (blocks [bi]);
					}
				}
				for (int ci = 0; ci < calc_blocks.Count; ci++) {
					int swap = Random.Range (0, calc_blocks.Count);
					PuzzleBlock s = calc_blocks [ci];
					calc_blocks [ci] = calc_blocks [swap];
					calc_blocks [swap] = s;
				}
				hint_blocks = null;
				for (int bi = 0; bi < calc_blocks.Count; bi++) {
					int min_chain_num = 3;
					check_blocks [0] = calc_blocks [bi];
					Dictionary<PuzzleBlock, bool> neighbors = CalcChain (check_blocks, true);
					// The first candidate whose same-property connected group has at least three
					// blocks becomes the hint; in the tutorial the group is replaced by the path
					// from SearchTutorial, and dropped if that path is shorter than three.
					if (min_chain_num <= neighbors.Count) {
						hint_blocks = new List<PuzzleBlock> ();
						foreach (KeyValuePair<PuzzleBlock, bool> pair in neighbors) {
							hint_blocks.Add (pair.Key);
						}
						if (Tutorial.Instance.is_tutorial) {
							// チュートリアル時は一番離れた点から結べる点だけを抽出
							List<PuzzleBlock> nspl = new List<PuzzleBlock>();
							foreach (KeyValuePair<PuzzleBlock, bool> pair in neighbors) {
								nspl.Add(pair.Key);
							}
							List<PuzzleBlock>ched = SearchTutorial(hint_blocks);
							if (ched != null && min_chain_num <=ched.Count) {
								hint_blocks = ched;
							}
							else {
								hint_blocks = null;
							}
						}
					}
					if (hint_blocks != null)
						break;
				}
				if (hint_blocks != null) {
					foreach (PuzzleBlock block in hint_blocks) {
						if (block) {
							block.hint = true;
							block.circle.ForceAnim (Vector2.right * 300);
						}
					}
					if (Tutorial.Instance.is_tutorial) {
						// チュートリアル時は指
						StopCoroutine ("tutorial_touch1_anim");
						StartCoroutine ("tutorial_touch1_anim");
					}
				}
				if (hint_blocks == null && Tutorial.Instance.seek <= Tutorial.SeekNo.Touch1) {
					// 消して貰わなければヒントが出ないチュートリアル
					// 消えてしまったブロックをまた出すのは可能だが、出ない場合は再度配列をシャッフルしてやり直し
					Shuffle();
					hint_timer = 2;
				}
			}
		}
		else {
			// While the delay is still running, any shown hint is cleared.
			if (hint_blocks != null) {
				foreach (PuzzleBlock block in hint_blocks) {
					if (block) {
						block.hint = false;
					}
				}
				hint_blocks = null;
			}
		}
	}

	// ライフのタイマーなど、タイムが0になった後もタイマーを動かす
	public void ResetComboTimer() {
		combo_timer = max_combo_timer;
		combo_cnt = 0;
	}

	// ブーストブロックでタイマー回復
	public void ResetComboTimerForItem() {
		combo_timer += Data.adventure.timer_plus;
	}

	/// <summary>
	/// Adds base × (1 + max(0, n − 3)²), capped at the maximum: with base 1, removing 5 adds 1 + 4
	/// = 5 seconds.
	/// </summary>
	public void NextComboTimer(int remove_num) {
		float base_plus = Data.adventure.puzzle_plus_time;
		float plus = base_plus;
		int add_cnt = remove_num - 3;
		if (add_cnt < 0) {
			add_cnt = 0;
		}
		plus += add_cnt * add_cnt * base_plus;
		combo_timer += plus;
		if (max_combo_timer < combo_timer) {
			combo_timer = max_combo_timer;
		}
	}

	public void ResetGameTimer() {
		ResetComboTimer();
		game_timer_first = true;
	}

	/// <summary>
	/// The sound plays only after tutorial step Touch1; shuffling also starts the countdown unless
	/// play is stopped.
	/// </summary>
	public void Shuffle() {
		if (Tutorial.SeekNo.Touch1 < Tutorial.Instance.seek) {
			AudioSource se = Sounds.Play ("Sounds/shuffle");
			se.volume *= 3;
		}
		StartCoroutine("shuffle");
		if (!Places.Instance.CheckStop()) {
			// シャッフルしたらゲームタイマー開始
			game_timer_first = false;
		}
		if (Tutorial.Instance.seek == Tutorial.SeekNo.Shuffle) {
			Tutorial.Instance.NextSeek();
		}
	}

	IEnumerator shuffle() {
		foreach (PuzzleBlock block in blocks) {
			// Horizontal impulse is in [-20, 20]; the vertical one is (r·0.5 − (y/HEIGHT −
			// 0.5))·30 with r in [-1, 2], so a block at y = 0 gets 0 to 45 and one at HEIGHT gets
			// −30 to 15, lifting low blocks more.
			block.rigidbody2D.AddForce(new Vector2(Random.Range(-1f,1f)*20, (Random.Range(-1f,2f)*0.5f - (block.transform.localPosition.y/HEIGHT-0.5f))*30), ForceMode2D.Impulse
				);
		}
		yield return new WaitForSeconds(0.2f);
	}

	/// <summary>
	/// Marks every seed as a member but floods only from the last one, layer by layer over
	/// neighbors; with same_flag each step keeps only the expanding block's property. The result
	/// includes all seeds, connected or not.
	/// </summary>
	public Dictionary<PuzzleBlock, bool> CalcChain(List<PuzzleBlock> chains, bool same_flag) {
		Dictionary<PuzzleBlock, bool> neighbors = new Dictionary<PuzzleBlock, bool>();
		PuzzleBlock last_block = null;
		foreach (PuzzleBlock block in chains) {
			last_block = block;
			neighbors[last_block] = true;
		}
		List<PuzzleBlock> todos = new List<PuzzleBlock>();
		todos.Add(last_block);
		for (;;) {
			PuzzleBlock[] lefts = new PuzzleBlock[todos.Count];
			todos.CopyTo(lefts);
			todos.Clear();
			foreach (PuzzleBlock tblock in lefts) {
				foreach (KeyValuePair<PuzzleBlock, bool> pair in tblock.neighbors) {
					PuzzleBlock nbl = pair.Key;
					if (same_flag && tblock.prop != nbl.prop) {
						continue;
					}
					if (!neighbors.ContainsKey(nbl)) {
						neighbors[nbl] = true;
						todos.Add (nbl);
					}
				}
			}
			if (todos.Count==0)
				break;
		}
		return neighbors;
	}

	void AddAround(PuzzleBlock around) {
		// Ignores missing or dying blocks and duplicates.
		if (around && !around.die && !arounds.Contains(around)) {
			arounds.Add(around);
		}
	}

	bool IsNeighbor(PuzzleBlock block1, PuzzleBlock block2) {
		// 直接隣り合っていないパターンも考慮
		return block1.neighbors.ContainsKey(block2);
	}

	/// <summary>
	/// Floods from each live around block with any property allowed and keeps the largest group,
	/// the first found on ties; a group of three or more is removed with staggered timing.
	/// </summary>
	bool Combo() {
		List<PuzzleBlock> check_blocks = new List<PuzzleBlock>();
		check_blocks.Add(null);
		Dictionary<PuzzleBlock, bool> max_neighbors = null;
		foreach (PuzzleBlock around in arounds) {
			if (!around || around.die)
				continue;
			check_blocks[0] = around;
			Dictionary<PuzzleBlock, bool> neighbors = CalcChain(check_blocks, false);
			if (max_neighbors == null || max_neighbors.Count < neighbors.Count) {
				max_neighbors = neighbors;
			}
		}
		if (max_neighbors != null && 3 <= max_neighbors.Count) {
			List<PuzzleBlock> a_chains = new List<PuzzleBlock>();
			foreach (KeyValuePair<PuzzleBlock, bool> pair in max_neighbors) {
				a_chains.Add(pair.Key);
			}
			Removes(a_chains);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Picks the two hint blocks farthest apart by squared distance, then from the first walks
	/// greedily to the nearest unvisited neighbour until none remains.
	/// </summary>
	public List<PuzzleBlock> SearchTutorial(List<PuzzleBlock> blocks) {
		float max_dis = 0;
		int idx1 = 0, idx2 = 0;
		for (int i1 = 0 ; i1 < blocks.Count ; i1 ++ ) {
			for (int i2 = 0 ; i2 < blocks.Count ; i2 ++ ) {
				if (i1 == i2) {
					continue;
				}
				float dis = (blocks[i1].transform.position - blocks[i2].transform.position).sqrMagnitude;
				if (max_dis < dis) {
					max_dis = dis;
					idx1 = i1;
					idx2 = i2;
				}
			}
		}

		List<PuzzleBlock> new_blocks = new List<PuzzleBlock>();
		foreach (PuzzleBlock block in blocks) {
			new_blocks.Add(block);
		}
		List<PuzzleBlock> res = new List<PuzzleBlock>();
		res.Add(blocks[idx1]);
		new_blocks.Remove(blocks[idx1]);
		while (0 < new_blocks.Count) {
			PuzzleBlock last_block = res[res.Count-1];
			float min_dis = float.MaxValue;
			PuzzleBlock min_block = null;
			for ( int i = 0 ; i < new_blocks.Count ; i ++ ) {
				float dis = (last_block.transform.position - new_blocks[i].transform.position).sqrMagnitude;
				if (dis < min_dis && last_block.neighbors.ContainsKey(new_blocks[i])) {
					min_dis = dis;
					min_block = new_blocks[i];
				}
			}
			if (min_block) {
				res.Add(min_block);
				new_blocks.Remove(min_block);
			}
			else {
				break;
			}
		}
		// The path is returned only if flooding from its end reaches no same-property block
		// outside it.
		if (CalcChain(res, true).Count == res.Count) {
			return res;
		}
		return null;
	}

	/// <summary>
	/// Marks the first Egg block; while it is active Update lets only it start a chain, and Removes
	/// clears it when it is removed.
	/// </summary>
	public PuzzleBlock TutorialEgg() {
		foreach (PuzzleBlock block in blocks) {
			if (block.prop == PuzzleBlock.Property.Egg) {
				tutorial_egg = block;
				return block;
			}
		}
		return null;
	}

	GameObject finger_obj;
	[HideInInspector()]
	private PuzzleBlock tutorial_egg;

	/// <summary>
	/// Restarting destroys any finger already shown, then updates it every frame: it bobs below an
	/// active egg, or otherwise travels along the hint path in the touch tutorial, and is destroyed
	/// when neither applies.
	/// </summary>
	IEnumerator tutorial_touch1_anim() {
		if (finger_obj) {
			Destroy(finger_obj);
		}
		yield return 0;
		float dis = 0;
		for(;;) {
			if (tutorial_egg && tutorial_egg.gameObject.activeSelf) {
				if (!finger_obj) {
					finger_obj = (GameObject)Instantiate(Resources.Load("PanelEffects/TutorialFinger"));
					finger_obj.transform.parent = transform;
				}
				dis += Time.deltaTime * 1;
				// The finger sits 0.5 below the egg and moves up to a further 0.3 down, wrapping
				// back every 0.3 units of dis.
				finger_obj.transform.position = tutorial_egg.transform.position + Vector3.up * -0.5f - Vector3.up * (dis % 0.3f);
			}
			else {
				List<PuzzleBlock> tutorial_hint_blocks = hint_blocks;
				if (tutorial_hint_blocks != null && Tutorial.Instance.is_touch_tutorial) {
					if (!finger_obj) {
						finger_obj = (GameObject)Instantiate(Resources.Load("PanelEffects/TutorialFinger"));
						finger_obj.transform.parent = transform;
					}
					Vector3[] poses = new Vector3[tutorial_hint_blocks.Count];
					for ( int ii = 0 ; ii < tutorial_hint_blocks.Count ; ii ++ ) {
						if (tutorial_hint_blocks[ii]) {
							poses[ii] = tutorial_hint_blocks[ii].transform.position;
						}
					}
					float before_len = 0;
					float sum_len = 0;
					int seek = -1;
					float seek_per = 0;
					// Locates dis along the polyline: segment lengths 1 and 2 with dis 1.5 give
					// seek 1 and seek_per 0.25, a quarter along the second segment.
					for ( int ii = 0 ; ii < poses.Length-1 ; ii ++ ) {
						before_len = sum_len;
						sum_len += (poses[ii]-poses[ii+1]).magnitude;
						if (before_len <= dis && dis < sum_len) {
							seek = ii;
							seek_per = (dis-before_len)/(sum_len-before_len);
						}
					}
					if (0<=seek) {
						if (finger_obj) {
							finger_obj.transform.position = Vector3.Lerp(poses[seek],poses[seek+1],seek_per) + Vector3.up * -0.5f;
						}
					}				
					// The finger moves 3 units per second along the path and restarts at its start
					// once it passes the end.
					dis += Time.deltaTime * 3;
					if (sum_len <= dis) {
						dis = 0;
					}
				}
				else {
					if (finger_obj) {
						Destroy(finger_obj);
					}
				}
			}
			yield return 0;
		}
	}

	/// <summary>
	/// One entry of the spawn table: a property and its weight, which AddRandom normalises to a
	/// share of 1.
	/// </summary>
	public class PropertyPer {
		public PuzzleBlock.Property property = PuzzleBlock.Property.None;
		public float per = 0;
	}

	/// <summary>
	/// Built once by AddRandom and reused for every later draw.
	/// </summary>
	List<PropertyPer> ppers;
}
