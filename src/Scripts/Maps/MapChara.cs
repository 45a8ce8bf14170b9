/*
 * Draws a map character as a quad that always faces the main camera. The cell it shows on a 6-by-4
 * sprite sheet follows its facing angle and walk counter. Each Update works out the cell, but the
 * material is written only when the direction or walk frame has changed.
 */
using UnityEngine;

public class MapChara : MonoBehaviour
{
    public float YRotate;
    public float walkno;

    int old_work_idx = 0;
    int old_rotateno = 0;

    static int[] tex_y_nos = new int[] { 3, 7, 2, 5, 0, 4, 1, 6 };
    static int[] work_nos = new int[] { 1, 2, 1, 0 };

    void Start()
    {
        MeshHelper mim = MeshHelper.Attach(this);
        mim.Scale(transform.localScale);
        transform.localScale = Vector3.one;
        renderer.sortingOrder = 40;
    }
    void Update()
    {
        TextureOffset();
        transform.eulerAngles = Camera.main.transform.eulerAngles;
    }

    public int WalkIndex()
    {
        return work_nos[(int)walkno % 4];
    }
    public void TextureOffset()
    {
        int wi = WalkIndex();
        // The angle snaps to one of 8 steps of 45 degrees, and negative steps wrap. For example,
        // YRotate -90 gives -2, then 8 - 2 = 6, and tex_y_nos[6] = 1 picks column block 0 and row
        // 1.
        int rotate = Mathf.RoundToInt(YRotate / 45);
        if (rotate < 0)
            rotate = 8 - -rotate % 8;
        int roffset = rotate % 8;

        if (old_rotateno == roffset && old_work_idx == wi)
            return;
        old_rotateno = roffset;
        old_work_idx = wi;

        int offset_x = tex_y_nos[roffset] / 4 * 3 + WalkIndex();
        int offset_y = tex_y_nos[roffset] % 4;
        Material mat = renderer.sharedMaterial;
        mat.mainTextureScale = new Vector2(1f / 6, 1f / 4);
        mat.mainTextureOffset = new Vector2(mat.mainTextureScale.x * offset_x, mat.mainTextureScale.y * offset_y);
    }
}
