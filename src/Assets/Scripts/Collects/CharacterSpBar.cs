/*
 * Shows a character's SP gauge. On load it binds a LayoutBar to this slot's sp and max_sp, tints
 * it with the property colour and shows "Ready!!" when SP is full and no active skill is running.
 */
using UnityEngine;
using XmlLayout;

// キャラクターSPゲージ
public class CharacterSpBar : LayoutPanel
{
	StatusOwner owner;

	protected override void Start()
	{
		size = new Vector3( 0.9f, 1f, 1f );
		base.Start();
	}

	protected override void OnLoad()
	{
		base.OnLoad();

		// バーの設定
		DomNode sp_node = doc.GetElementById( "sp" );
		LayoutBar bar = sp_node.gameObject.AddComponent<LayoutBar>();

		// 自分をロードしたキャラを探して
		owner = transform.parent.GetComponent<StatusOwner>();

		// 待機中
		if ( owner.status.active_skill == null )
		{
			doc.innerStyles.Add( "existence", "nil" );
		}

		// オーナーのキャラクタチャッカーを取得する
		CharacterChucker cc = owner.GetComponent<CharacterChucker>();

		// カラー反映
		DomNode bar_color = doc.GetElementByClassName( "bar-color" );
		bar_color.innerStyles.Add( "texture-color", Status.PropertyColor( owner.status.prop ).ToString() );

		// バーの設定
		bar.SetTextHook( ( now, max ) =>
		{
			if ( !cc.is_askill && now == max )
			{
				return "Ready!!";
			}
			return null;
		} );
		bar.SetStatus( this, "sp", "max_sp" );
	}

	public int sp { get { return owner.status.sp; } }
	/// <summary>
	/// The maximum comes from the party table for the owner's slot, not from the status.
	/// </summary>
	public int max_sp { get { return Data.party.max_sps[ Data.party.GetCharacterIndex( owner.status ) ]; } }
}
