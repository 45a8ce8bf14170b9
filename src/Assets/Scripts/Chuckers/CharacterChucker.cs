/*
 * Runs one party character slot. Make sets up the child CharacterPanel and records the rest
 * position. During a turn, AddBlock gathers block counts into block_results and redraws a floating
 * attack total, which ResetBlock clears. An item result plays as a coroutine and is then passed to
 * the nearest occupied slot on the left, the right or both, through Characters.Instance. Update
 * puts the slot back at init_pos every frame and then adds effects: a lift when SP is full, a
 * flashing light and a damage shake that Damage charges and Update decays.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using ActiveSkills;

// キャラクタチャッカー
public class CharacterChucker : MonoBehaviour
{
	public Transform vwinpanel;
	public Transform vpluspanel;            // プラススコアパネルプレハブ
	public Transform vitemeffect;          // アイテムエフェクトプレハブ
	public Transform vattacknum;
	private Transform attacknum;
	public int idx;

	// ブロック交換結果
	public class BlockResult
	{
		public int code;
		public int atk;
		public int num;
		public int combo_no;
		public float bias = 1f;

		public BlockResult(int code)
		{
			this.code = code;
		}
	}

	public List<BlockResult> block_results = new List<BlockResult>();

	// コイン結果
	public event HookCoin hook_coin;
	public delegate int HookCoin(Status status, int num);

	// ステータスオーナー
	public StatusOwner owner
	{
		// Looked up on each access, so status needs a StatusOwner on this same object.
		get { return GetComponent<StatusOwner>(); }
	}

	// どこでも：ステータス
	public Status status
	{
		set { owner.status = value; }
		get { return owner.status; }
	}

	// キャラがアクティブスキル中
	public bool is_askill
	{
		get
		{
			// Unity's bool check on aso skips destroyed objects; any child skill object that is
			// not passive counts.
			foreach( ASkillObj aso in GetComponentsInChildren<ASkillObj>() )
				if( aso && !aso.is_passive )
					return true;

			return false;
		}
	}

	Transform sp_effect;

	public float attack_timer = 0f;
	public float attack_wait = 2f;

	// ステータスセット時に呼ぶ初期化処理
	CharacterPanel cp;

	/// <summary>
	/// Make has to run before the first Update, which uses sp_effect, cp and init_pos.
	/// </summary>
	public void Make(Status status)
	{
		this.status = status;

		cp = GetComponentInChildren<CharacterPanel>();
		cp.Make(status);

		float w = Places.Instance.chucker_width;
		Vector3 size = new Vector3(0.5f, 1f, 1f) * w;

		sp_effect = transform.FindChild("CharacterSpBar/groundLightsUp");
		sp_effect.gameObject.SetActive( false );

		init_pos = transform.localPosition;
	}

	// ブロック交換テーブルをリセット
	public void ResetBlock()
	{
		block_results.Clear();

		if( attacknum )
			Destroy( attacknum.gameObject );
	}
	// ブロック交換を格納
	public void AddBlock( int code, int num, int combo_no, float bias )
	{
		// idx must be this slot's party index; the attack comes from Data.party.atks.
		int atk = Data.party.atks[ idx ];

		BlockResult block_result = null;
		// Each block code has at most one entry. The first call keeps its atk, combo_no and bias;
		// later calls only raise num. Two calls with code 3 give one entry with num 2.
		foreach ( var br in block_results )
		{
			if ( br.code == code )
			{
				block_result = br;
				break;
			}
		}
		if( block_result == null )
		{
			block_result = new BlockResult( code );
			block_results.Add( block_result );
			block_result.atk = atk;
			block_result.combo_no = combo_no;
			block_result.bias = bias;
		}
		block_result.num ++;

		DrawAttackNumNo();
	}

	public void DrawAttackNumNo()
	{
		int atk_total = 0;
		foreach( var br in block_results )
		{
			// Each entry adds round(atk × NumBias(num) × bias); with atk 100 and bias 1.5 that is
			// round(150 × NumBias(num)).
			int atk = Mathf.RoundToInt( br.atk * PuzzleBlock.NumBias(br.num) * br.bias );
			atk_total += atk;
		}
		AttackNumNo( atk_total, 1f );
	}

	public void AttackNumNo( int atk, float speed )
	{
		// A zero total removes the popup. Otherwise it is created once, 1.7 above the slot, and
		// reused on later calls.
		if( atk == 0 )
		{
			if( attacknum )
				Destroy( attacknum.gameObject );
			return;
		}
		if( !attacknum )
		{
			attacknum = (Transform) Instantiate( vattacknum );
			attacknum.parent = transform;
			attacknum.localPosition = Vector3.up * 1.7f;
			attacknum.localEulerAngles = Vector3.zero;
		}
		CharacterAttackNum cat = attacknum.GetComponent<CharacterAttackNum>();
		cat.speed = speed;
		cat.prop = status.prop;
		cat.no = atk;
	}

	// パネルコピー（表
	public Transform CopyPanel( Transform parent_panel, bool front )
	{
		return CopyPanel( parent_panel, cp, front );
	}

	// パネルコピー（汎用
	Transform CopyPanel( Transform parent_panel, CharacterPanel ccp, bool front )
	{
		Transform panel = null;

		// パネル複製
		panel = (Transform)Instantiate( ccp.transform );
		panel.gameObject.layer = ccp.gameObject.layer;
		// いらないものを消す
		panel.GetComponent<CharacterPanel>().SetColor( Color.white );
		Destroy( panel.GetComponent<CharacterPanel>() );

		// 色・絵を乗せ換え
		panel.parent = parent_panel;
		panel.localPosition = Vector3.up * -0.5f; // 表パネルが-0.1だが、これくらいしないと雪だるまと重なる。
		panel.localEulerAngles = Vector3.zero;
		Destroy( panel.GetComponent<Collider>() );
		Destroy( panel.GetComponent<TouchSide>() );
		// Back copies swap materials by name: exactly "CharacterBackFront" takes
		// panel_materials[1], and names beginning with "CharacterFront" take panel_materials[0].
		if ( !front )
		{
			foreach ( Renderer renderer in panel.GetComponentsInChildren<Renderer>() )
			{
				if ( renderer.sharedMaterial.name == "CharacterBackFront" )
				{ // アイテム装備中
					renderer.sharedMaterial = Characters.Instance.panel_materials[1];
				}
				else if ( renderer.sharedMaterial.name.IndexOf( "CharacterFront" ) == 0 )
				{ // 通常
					renderer.sharedMaterial = Characters.Instance.panel_materials[0];
				}
			}
		}

		return panel;
	}

	// アイテムチャッカー
	public void AddItem( Item item )
	{
		item.Catch( status );
		Characters.Instance.AddItem( item );
	}

	// アイテム
	public void AddItemResult( ItemResult item_result )
	{
		// Each call starts its own coroutine, so neighbours handed a result animate in parallel.
		StartCoroutine( "run_item_result", item_result );
	}

	// アイテムリザルト
	IEnumerator run_item_result( ItemResult item_result )
	{
		// The game-over flag is checked again after the effect animation, because it can change
		// while it plays.
		if ( Places.Instance.over )
			yield break;

		// アイテム演出
		if ( item_result.cper != 0f )
		{
			Transform teffect = (Transform)Instantiate( vitemeffect );
			teffect.parent = transform;
			teffect.localPosition = Vector3.zero;
			teffect.localEulerAngles = Vector3.zero;
			ItemEffect item_effect = teffect.GetComponent<ItemEffect>();
			yield return item_effect.ItemAnim( item_result );

			if ( Places.Instance.over )
				yield break;
		}

		// 自分の位置
		int my_idx = Data.party.GetCharacterIndex( status );
		// An index of -1 means the status is not in the party, so nothing is passed on.
		if ( my_idx == -1 )
			yield break;

		// vec ≤ 0 passes left and vec ≥ 0 passes right, so vec 0 goes both ways. Empty slots are
		// skipped, and Next(-1) is asked again for each one. From index 2 with slot 1 empty, slot
		// 0 receives the result.
		if ( item_result.vec <= 0 )
		{
			int left_idx = my_idx - 1;
			while ( 0 <= left_idx )
			{
				ItemResult next_result = item_result.Next( -1 );
				if ( next_result != null )
				{
					if ( Characters.Instance.characters[ left_idx ] )
					{
						Characters.Instance.characters[ left_idx ].GetComponent<CharacterChucker>().AddItemResult( next_result );
						break;
					}
					else
					{
						left_idx --;
					}
				}
				else
				{
					break;
				}
			}
		}

		if ( 0 <= item_result.vec )
		{
			int right_idx = my_idx + 1;
			// The right walk stops at the last index of characters and otherwise works like the
			// left walk.
			while ( right_idx <= Characters.Instance.characters.Count - 1 )
			{
				ItemResult next_result = item_result.Next( 1 );
				if ( next_result != null )
				{
					if ( Characters.Instance.characters[ right_idx ] )
					{
						Characters.Instance.characters[ right_idx ].GetComponent<CharacterChucker>().AddItemResult( next_result );
						break;
					}
					else
					{
						right_idx ++;
					}
				}
				else
				{
					break;
				}
			}
		}
	}

	public Vector3 init_pos = Vector3.zero;
	Component[] sp_max_rends;
	float sp_max_timer = 0f;
	void Update()
	{
		// Decays 0.5 per second and stops at 0, so bursts of plus panels spread out and later ones
		// start low again.
		plus_panel_y -= Time.deltaTime / 2f;
		if ( plus_panel_y < 0f )
			plus_panel_y = 0.0f;

		plus_item_y -= Time.deltaTime / 2f;
		if ( plus_item_y < 0f )
			plus_item_y = 0.0f;

		// Cached once per frame, because is_askill searches all children.
		bool is_as = is_askill;

		if( is_as )
		{
			if( !sp_effect.gameObject.activeSelf )
				sp_effect.gameObject.SetActive( true );
		}
		else
		{
			if( sp_effect.gameObject.activeSelf )
				sp_effect.gameObject.SetActive( false );
		}

		// Built once, on the first Update: slot 0 is the panel front and slot 1 is the SP bar.
		if ( sp_max_rends == null )
		{
			sp_max_rends = new Component[ 2 ];
			Transform front = cp.transform.FindChild("CharacterFront");
			sp_max_rends[ 0 ] = front;
			Transform bar = transform.FindChild("CharacterSpBar");
			sp_max_rends[ 1 ] = bar;
		}

		// 攻撃萌えパフォ
		transform.localPosition = init_pos;

		// アクションスロット以外
		if ( !Places.Instance.is_draw_play || ActiveSkillPanel.Instance )
		{
			GetComponentInChildren<CharacterPanel>().SetLight( 1f );

			if( sp_max_rends[ 1 ].gameObject.activeSelf )
				sp_max_rends[ 1 ].gameObject.SetActive( false );
		}
		else
		{
			if( !sp_max_rends[ 1 ].gameObject.activeSelf )
				sp_max_rends[ 1 ].gameObject.SetActive( true );

			sp_max_timer += Time.deltaTime;

			// インターフェース上での攻撃時にチカチカさせる
			if ( Data.party.max_sps[ idx ] <= status.sp && !is_as )
			{
				// The light swings from 0.5 to 2.0 with a period of about 1.05 s; after SetColor
				// halves it, the colour runs from 25% to 100% of its base.
				GetComponentInChildren<CharacterPanel>().SetLight( (Mathf.Sin( sp_max_timer * 6f ) + 1f) * 0.75f + 0.5f );
			}
			else
			{
				GetComponentInChildren<CharacterPanel>().SetLight( 1f );
			}
		}

		// 攻撃チャージ
		if ( Data.party.max_sps[ idx ] <= status.sp && !is_as )
		{
			// Same condition as the flashing: SP full and no active skill.
			transform.localPosition += Vector3.up * 0.2f;
		}

		// ダメージ演出
		damage_time *= 1f - Time.deltaTime * 4f;
		if( damage_time < 0.1f )
			damage_time = 0f;

		// The shake is skipped while time is paused; the amplitude caps at 0.1 once damage_time
		// reaches 1.
		if( 0f < damage_time && Time.timeScale != 0f )
		{
			float alpha = damage_time;
			if( 1f < alpha )
				alpha = 1f;
			transform.localPosition = init_pos + new Vector3( Random.Range(-1f,1f), Random.Range(-1f,1f), -0.1f ) * alpha * 0.1f;
		}
	}

	// ダメージ
	float damage_time = 0f;

	public void Damage( int damage )
	{
		if( damage_time < 0f )
			damage_time = 0f;

		// The float cast avoids integer division: 20 damage on 100 max HP adds 1.0, a
		// full-strength shake.
		damage_time += (float) damage / status.max_hp * 5f;
	}

	// 得点パネルを付ける
	float plus_panel_y = 0f;
	// アイテム得点パネルを付ける
	public float plus_item_y = 0f;
	void CreatePlusPanel()
	{
		Transform panel = (Transform)Instantiate( vpluspanel );
		panel.parent = transform;
		PlusPanel pp = panel.GetComponent<PlusPanel>();
		// The offset wraps every 3 units, so six quick panels stack in steps of 0.7 in z before
		// reusing depth; a third quick panel at 1.0 sits at z −1.7.
		pp.plus_y = plus_panel_y % 3f;
		panel.localPosition = new Vector3( 0, 1.5f, -1f - plus_panel_y % 3f * 0.7f );
		plus_panel_y += 0.5f;
	}
}
