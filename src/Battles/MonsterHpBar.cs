/*
 * A layout panel that shows an hp bar and a property icon for the StatusOwner on its parent. It
 * can face the camera and follow a target transform with an offset. OnLoad binds a LayoutBar to
 * the status's hp and max_hp, and it widens the bar for bosses.
 */
using UnityEngine;


public class MonsterHpBar : LayoutPanel {
	Transform target;
	StatusOwner owner;
	public bool boss;
	static int bcnt = 0;
	protected override void Start ()
	{
		// The size must be set before base.Start so the layout is built at 1.5 scale.
		size = new Vector3(1, 1, 1) * 1.5f;
		base.Start ();
	}

	Vector3 position = Vector3.zero;
	public bool look_camera = true;
	
	protected override void OnLoad ()
	{
		base.OnLoad ();
		var hp = doc.GetElementById("hp");

		var bar = hp.gameObject.AddComponent<LayoutBar>();
		owner = transform.parent.GetComponent<StatusOwner>();	
		bar.SetStatus(owner.status, "hp", "max_hp");

		doc.GetElementByClassName("icon").attributes["src"] = "propicon:" + (int)owner.status.prop;

		if(boss) {
			// Boss bars are twice as wide, shifted left by 64 and drawn at a higher order.
			hp.innerStyles.Add("width", "200%");
			hp.innerStyles.Add("left", "-64");
			hp.innerStyles.Add("additional-order", "5");
		}
	}
	
	protected override void Update ()
	{
		base.Update ();
		if(look_camera)
			transform.eulerAngles = Camera.main.transform.eulerAngles;
		
		// The offset given to SetTarget is applied again every frame, so the bar keeps following
		// the target.
		if(target) {
			transform.position = target.position + position;
		}
	}
	
	public void SetTarget(Transform target, Vector3 position) {
		this.target = target;
		this.position = position;
		transform.position = target.position + position;
	}
}
