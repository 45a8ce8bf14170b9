/*
 * Places and sizes an object against the screen area as seen by a camera. On Start and every
 * Update, FitCamera turns the screen rectangle into bounds in the camera's local space and derives
 * a scale rate from the BoxCollider's size. It applies that rate by scaling, by moving the object,
 * or by moving both the object and the camera. It then aligns the collider's edge or centre to the
 * bounds. Cached bounds and collider values skip the work while nothing has changed.
 */
using UnityEngine;

public class PanelAssistant : MonoBehaviour
{

    #region enums and delegate

    public enum Vertical
    {
        DOWN = -1,
        CENTER = 0,
        UP = 1
    }

    public enum Horizontal
    {
        LEFT = -1,
        CENTER = 0,
        RIGHT = 1
    }

    public enum Fit
    {
        NONE,
        WIDTH,
        HEIGHT
    }

    public enum FitMode
    {
        Forward,
        Scale,
        BackCamera
    }

    public delegate void fited();

    #endregion



    #region properties

    public Vertical vertical = PanelAssistant.Vertical.CENTER;

    public Horizontal horizontal = PanelAssistant.Horizontal.CENTER;

    public Fit fit = Fit.NONE;

    public FitMode fit_mode = FitMode.Forward;

    public fited fited_callback = null;

    public bool once = false;

    private Bounds old_bounds = new Bounds();
    private Vector3 old_collider_size = Vector3.zero;
    private Vector3 old_collider_center = Vector3.zero;
    private Vector2 old_screen_size = Vector2.zero;
    private Camera _cmr = null;
    /// <summary>
    /// Prefers a camera on the parent object, otherwise Camera.main. A null result is not kept by
    /// the bool check, so a missing camera is looked up again on each access.
    /// </summary>
    private Camera cmr
    {
        get
        {
            if (_cmr) return _cmr;

            Transform p = transform.parent;
            if (p)
            {
                var c = p.camera;
                if (c)
                {
                    _cmr = c;
                    return c;
                }
            }

            _cmr = Camera.main;
            return _cmr;
        }
    }

    #endregion



    #region implements

    void Start()
    {
        FitCamera();
    }


    void Update()
    {
        FitCamera();
    }

    private int old_screen_redraw = 0;
    public void FitCamera()
    {
        bool redraw = true;

        // With once set, a screen size change allows two passes: the call that sees the new size
        // and one more, because old_screen_redraw starts at 1 and is counted down before redraws
        // stop. The initial zero size makes the first call count as a change.
        if (once)
        {
            //一回だけだったら、いくつか再描画を許可するかのチェックを行う
            Vector2 now_screen_size = new Vector2(Screen.width, Screen.height);

            if (old_screen_size == now_screen_size)
            {
                if (0 < old_screen_redraw)
                {
                    old_screen_redraw--;
                }
                else
                {
                    redraw = false;
                }
            }
            else
            {
                old_screen_size = now_screen_size;
                old_screen_redraw = 1;
            }
        }

        if (!redraw)
        {
            return;
        }

        if (!cmr)
        {
            return;
        }

        var b = ScreenToLocalBounds();
        Vector3 cs = colliderSize;
        Vector3 cc = colliderCenter;
        if (b == old_bounds && old_collider_size == cs && old_collider_center == cc)
        {
            //画面サイズが同じなら、再計算しない
            return;
        }
        old_bounds = b;
        old_collider_size = cs;
        old_collider_center = cc;

        //拡大率を計算
        float scale_rate = 1;
        // The rate is the visible extent over the collider's current scaled extent. Bounds 10
        // wide, localScale.x 1 and a collider 5 wide give 2. WIDTH and HEIGHT need a BoxCollider
        // with nonzero size for a finite rate. NONE keeps 1, so the next step changes nothing.
        switch (fit)
        {
            case Fit.WIDTH:
                scale_rate = b.size.x / (transform.localScale.x * cs.x);
                break;
            case Fit.HEIGHT:
                scale_rate = b.size.y / (transform.localScale.y * cs.y);
                break;
            case Fit.NONE:
            default:
                break;
        }

        //拡大率を適用
        switch (fit_mode)
        {
            case FitMode.Scale:
                transform.localScale *= scale_rate;
                break;
            case FitMode.Forward:
                transform.localPosition /= scale_rate;
                break;
            case FitMode.BackCamera:
                Vector3 cmr_vec = transform.localPosition;
                transform.localPosition /= scale_rate;
                cmr_vec -= transform.localPosition;

                cmr.transform.localPosition += cmr_vec;
                break;
        }

        //X,Y座標を計算
        Vector3 pos = transform.localPosition;
        // Each edge case puts the collider's edge on the bounds edge, corrected for the collider
        // centre. For DOWN with b.min.y -5, scale 1, size 2 and centre 0.5: pos.y = -5 + 1 - 0.5 =
        // -4.5, so the collider centre sits at -4 and its bottom at -5. CENTER puts the collider
        // centre on zero.
        switch (vertical)
        {
            case Vertical.DOWN:
                pos.y = b.min.y + (transform.localScale.y * cs.y / 2) - transform.localScale.y * cc.y;
                break;
            case Vertical.CENTER:
                pos.y = - transform.localScale.y * cc.y;
                break;
            case Vertical.UP:
                pos.y = b.max.y - (transform.localScale.y * cs.y / 2) - transform.localScale.y * cc.y;
                break;
        }
        switch (horizontal)
        {
            case Horizontal.LEFT:
                pos.x = b.min.x + transform.localScale.x * cs.x / 2 - transform.localScale.x * cc.x;
                break;
            case Horizontal.CENTER:
                pos.x = - transform.localScale.x * cc.x;
                break;
            case Horizontal.RIGHT:
                pos.x = b.max.x - ((transform.localScale.x * cs.x) / 2) - transform.localScale.x * cc.x;
                break;
        }
        transform.localPosition = pos;


        // Runs only after an actual re-fit, not on skipped or unchanged calls.
        if (fited_callback != null)
        {
            fited_callback();
        }
    }

    /// <summary>
    /// Screen rectangle used by the parameterless ScreenToLocalBounds; overriding it narrows the
    /// fitted area.
    /// </summary>
    public virtual Rect ScreenSize() {
		return new Rect(0, 0, Screen.width, Screen.height);
	}

    private float cache_z_from_camera = 0;
    private float cache_sx = 0;
    private float cache_sy = 0;
    private float cache_ex = 0;
    private float cache_ey = 0;
    private Bounds cache_bounds = new Bounds();
    public Bounds ScreenToLocalBounds()
    {
        var sz = ScreenSize();
        return ScreenToLocalBounds(sz.x, sz.y, sz.width + sz.x, sz.height + sz.y);
    }

    public Bounds ScreenToLocalBounds(float sx, float sy, float ex, float ey)
    {
        var c = cmr;
        // The object's local z, scaled by the camera's lossy z scale, is the depth handed to
        // ScreenToWorldPoint.
        var z_from_camera = transform.localPosition.z * c.transform.lossyScale.z;

        // Returns the previous bounds while the depth and the rectangle match the last call.
        if (cache_z_from_camera == z_from_camera && cache_sx == sx && cache_sy == sy && cache_ex == ex && cache_ey == ey)
        {
            return cache_bounds;
        }

        cache_z_from_camera = z_from_camera;
        cache_sx = sx;
        cache_sy = sy;
        cache_ex = ex;
        cache_ey = ey;

        // Min and Max let a reversed rectangle still give min below max.
        var world_min  = c.ScreenToWorldPoint(new Vector3(
			Mathf.Min(sx, ex),
			Mathf.Min(sy, ey), 
            z_from_camera));

        var world_max = c.ScreenToWorldPoint(new Vector3(
			Mathf.Max(sx, ex), 
			Mathf.Max(sy, ey), 
            z_from_camera));


		// Corners are brought into the camera's local space, so the bounds share coordinates with
		// the camera's children.
		var screenMin = c.transform.InverseTransformPoint( world_min );
		var screenMax = c.transform.InverseTransformPoint( world_max );
		
		var b = new Bounds();
		b.SetMinMax( screenMin, screenMax );

        cache_bounds = b;

		return b;
    }

    public Vector2 colliderSize
    {
        get
        {
            // Returns zero without a BoxCollider; the Vector3 size is narrowed to x and y.
            var c = GetComponent<BoxCollider>();
            if (!c) return Vector2.zero;
            return c.size;
        }

        set
        {
            // The setter widens the value to a Vector3 with z 0, so the collider's depth becomes
            // zero. It also re-enables this component.
            var c = GetComponent<BoxCollider>();
            if (c)
            {
                c.size = value;
				enabled = true;
            }
        }
    }

    public Vector2 colliderCenter
    {
        get
        {
            var c = GetComponent<BoxCollider>();
            if (!c) return Vector2.zero;
            return c.center;
        }

        set
        {
            var c = GetComponent<BoxCollider>();
            if (c)
            {
                c.center = value;
				enabled = true;
            }
        }
    }

    #endregion
}
