/*
 * Builds and drives the touchable panel for one party character. Make sizes the background and
 * front meshes to the chucker width, maps their UVs to textures picked by the status property,
 * wires the touch handler and finds the parent CharacterChucker. A tap starts the active skill
 * only while SP is full and nothing else blocks it. Each frame Update copies the Die flag from the
 * status and recolours only when the flag set changes. Colour and light are stored separately, so
 * SetLight and SetColor each reapply the other's last value.
 */
using UnityEngine;
using XmlLayout;

// キャラクタパネル
public class CharacterPanel : MonoBehaviour
{
	public Transform vactiveskillpanel;
	Status status;
	Transform characterfront;
	CharacterChucker cc;

	bool dragging = false;

	// キャラクタの状態
	[System.FlagsAttribute]
	public enum State : byte
	{
		None = 0x00,
		Drag = 0x01,
		Die = 0x02,
		Attack = 0x04,
		All = Drag | Die | Attack
	}

	State old_state = new State();
	State state = new State();

	// ステータスセット時に呼ぶ初期化処理
	public void Make( Status status )
	{
		this.status = status;

		float w = Places.Instance.chucker_width;

		// The texture rect chosen by the property byte drives the UVs: scaled by the rect's width
		// and height, then shifted by its x and y.
		File.TextureInfo propback_ti = new File( "propback:" + (byte) status.prop ).texture;
		MeshHelper mh = GetComponent<MeshHelper>();
		mh.ScaleUV( new Vector2( propback_ti.rect.width, propback_ti.rect.height ) );
		mh.MoveUV( new Vector2( propback_ti.rect.x, propback_ti.rect.y ) );
		Vector3 size = Vector3.one * w;
		// The mesh is scaled uniformly by the chucker width and then lifted by half that width.
		mh.Scale( Vector3.one * size.y );
		mh.Move( Vector3.up * size.y / 2f );

		// Only this object's own renderer is hidden; child renderers stay on and are still tinted
		// by SetColor.
		renderer.enabled = false;

		Character ch = transform.FindChild( "Character" ).GetComponent<Character>();
		// サイズ保存
		ch.Make( status, w );

		// 正面
		characterfront = transform.FindChild("CharacterFront");

		File.TextureInfo propfront_ti = new File( "propfront:" + (byte) status.prop ).texture;
		mh = characterfront.GetComponent<MeshHelper>();
		mh.Scale( size );
		mh.Move( Vector3.up * size.y / 2f );
		mh.ScaleUV( new Vector2( propfront_ti.rect.width, propfront_ti.rect.height ) );
		mh.MoveUV( new Vector2( propfront_ti.rect.x, propfront_ti.rect.y ) );

		// 当たり判定
		gameObject.AddComponent<BoxCollider>().isTrigger = true;

		// クリックイベント
		TouchSide stouch = TouchSide.Attach( this );
		stouch.OnTouch( ontouch );
		// The flick handler does nothing and returns false for every flick.
		stouch.OnFlick( (e) =>
		{
			return false;
		});

		SetColor( Color.white );

		// cc is found here, near the end of Make; ontouch ignores taps until it is set, and
		// can_askill reads it.
		cc = transform.parent.GetComponent<CharacterChucker>();

		foreach( Renderer r in GetComponentsInChildren<Renderer>() )
		{
			// Every renderer in the panel and its children gets sorting order 2.
			r.sortingOrder = 2;
		}
	}

	// マテリアルを変更する
	public void ChangeMaterial()
	{
	}

	bool ontouch( TouchSide.Event evt )
	{
		if( !cc )
			return false;

		ActiveSkillPanel asp = StartActiveSkill();
		if( asp != null )
			return true;

		return false;
	}

	// アクティブスキルを使えるか
	public bool can_askill
	{
		get
		{
			// All four must hold: play not stopped, no ActiveSkillPanel open, SP at or above this
			// slot's party max (e.g. max 30, sp 30 passes), and no non-passive skill object under
			// the chucker.
			return !Places.Instance.CheckStop() && !ActiveSkillPanel.Instance
			&& Data.party.max_sps[ Data.party.GetCharacterIndex( status ) ] <= status.sp
			&& !cc.is_askill;
		}
	}

	public ActiveSkillPanel StartActiveSkill()
	{
		// 連打防止チェック 
		if( can_askill )
		{
			// アクティブスキル演出
			Transform spanel = ( Transform ) Instantiate( vactiveskillpanel );
			spanel.parent = Camera.main.transform;
			spanel.localEulerAngles = Vector3.zero;

			ActiveSkillPanel asp = spanel.GetComponent<ActiveSkillPanel>();
			asp.status = status;
			asp.position_status = status;
			// Zeroing SP makes the max_sps check fail on a repeated tap, so the same skill cannot
			// start twice.
			status.sp = 0;
			return asp;
		}
		return null;
	}

	public void SetDrag( bool dragging )
	{
		this.dragging = dragging;
	}

	// Update is called once per frame
	void Update()
	{
		// Die is rewritten every frame from status.die, so outside AddState or RemoveState calls
		// for Die do not last.
		if ( status.die )
		{
			AddState( State.Die );
		}
		else
		{
			RemoveState( State.Die );
		}

		// Flags are checked in priority order: with Die and Drag both set, the die colour wins.
		if ( old_state != state )
		{
			if ( ( state & State.Die ) != 0 )
			{
				SetColor( Character.DIE_COLOR );
			}
			else if ( ( state & State.Drag ) != 0 )
			{
				SetColor( new Color( 0.4f, 0.4f, 0.4f, 1f ) );
			}
			else if ( ( state & State.Attack ) != 0 )
			{
				SetColor( Color.gray );
			}
			else
			{
				SetColor( Color.white );
			}

			old_state = state;
		}
	}

	public void AddState( State state )
	{
		this.state |= state;
	}

	public void RemoveState( State state )
	{
		// Subtracting from 255 gives the byte mask without those bits: Die (0x02) gives 0xFD, and
		// the AND clears only that flag.
		this.state &= ( State ) ( 255 - state );
	}

	// ライト感度調整
	Color setted_color = Color.white;
	float setted_light = 1f;

	public void SetLight( float light )
	{
		setted_light = light;
		SetColor( setted_color, setted_light );
	}

	public void SetColor( Color color )
	{
		setted_color = color;
		SetColor( setted_color, setted_light );
	}

	public void SetColor( Color color, float light )
	{
		// 明るさの調整値
		color.r *= 0.5f * light;
		color.g *= 0.5f * light;
		color.b *= 0.5f * light;

		Renderer[] rs = GetComponentsInChildren<Renderer>();
		foreach ( Renderer r in rs )
		{
			MeshHelper mh = MeshHelper.Attach( r );
			mh.Color( color );
		}
	}
}
