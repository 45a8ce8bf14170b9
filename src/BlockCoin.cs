/*
 * A pooled coin mesh that flies to a point just above a StatusOwner, fades out, adds one to that
 * owner's sp and then returns itself to the pool. Start builds the textured, grey-tinted mesh only
 * once and shares it through a static field. Go runs the go coroutine, which changes layer and
 * sorting order. ReActive sets those back and makes the mesh opaque white again. Every frame,
 * Update forces rotation to zero, scale to one and sorting order to 9.
 */
using UnityEngine;
using System.Collections;

public class BlockCoin : MonoBehaviour, Pool
{
    public BlockCircle circle;
    
    /// <summary>
    /// Static, so the first Start builds it and every later coin reuses the same mesh.
    /// </summary>
    static Mesh init_mesh = null;

    void Start()
    {
        MeshHelper mh = MeshHelper.Attach(this);
        if (init_mesh == null)
        {
            XmlLayout.File xml = new XmlLayout.File("propbigicon:" + 15);
            XmlLayout.File.TextureInfo ti = xml.texture;
            mh.ScaleUV(new Vector2(ti.rect.width, ti.rect.height));
            mh.MoveUV(new Vector2(ti.rect.x, ti.rect.y));
            // 0.78125 * 2 gives a uniform scale of 1.5625.
            mh.Scale(Vector3.one * 0.78125f * 2);
            mh.Color(new Color32(127, 127, 127, 255));
            init_mesh = mh.mesh;
        }
        else
        {
            mh.mesh = init_mesh;
        }
    }

    public void ReActive()
    {
        renderer.sortingOrder = 0;
        gameObject.layer = LayerMask.NameToLayer("Puzzle");


        MeshHelper mh = MeshHelper.Attach(this);
        Color c = Color.white;
        mh.Color(c);
    }

    void Update()
    {
        // Runs every frame, so any rotation or scale inherited from a parent is cancelled.
        transform.eulerAngles = Vector3.zero;
        if (transform.localScale != Vector3.one) transform.localScale = Vector3.one;

        renderer.sortingOrder = 9;
    }

    public void Go(StatusOwner owner)
    {
        StartCoroutine("go", owner);
    }

    IEnumerator go(StatusOwner owner)
    {
        XmlLayout.DomNode header_coin = LayoutHeaderStage.Instance.CoinIcon;
        // Target sits 0.2 above the owner and 0.02 nearer the camera on z.
        Vector3 mpos = owner.transform.position + Vector3.up * 0.2f + Vector3.forward * -0.02f;

        // Detaching keeps the world-space tween free of any parent movement.
        transform.parent = null;
        gameObject.layer = LayerMask.NameToLayer("UI");
        renderer.sortingOrder = 9;
        iTween.Stop(gameObject);
        iTween.MoveTo(gameObject, iTween.Hash("position", mpos, "time", 1f, "easetype", iTween.EaseType.easeInOutCubic));
        // Waits 0.8 s of the 1 s flight, then fades alpha from 1 to 0 over about 0.2 s, so the
        // coin vanishes as it arrives.
        yield return new WaitForSeconds(0.8f);
        MeshHelper mh = MeshHelper.Attach(this);
        Color c = Color.white;
        float timer = 0;
        while (timer <= 0.2f)
        {
            c.a = 1 - timer / 0.2f;
            mh.Color(c);
            yield return 0;
            timer += Time.deltaTime;
        }

        owner.status.sp++;

        AudioSource audio = Sounds.Play("Sounds/add_sp");
        audio.volume *= 0.5f;

        // The tween is stopped before release so a pooled object carries no running move.
        iTween.Stop(gameObject);
        ObjectPool.Instance.Release(gameObject);
        }
}
