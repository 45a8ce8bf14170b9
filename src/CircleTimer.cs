/*
 * Builds a 120-wedge disc mesh under the parent mesh and shows a timer's progress by turning
 * wedges white or clear through their vertex colors. Start copies the UV rectangle and size from
 * the parent's first and third vertices. SetTime edits the stored color array and writes it back
 * to the mesh. Update copies the parent's sorting order each frame.
 */
using UnityEngine;
using System.Collections.Generic;



public class CircleTimer : MonoBehaviour
{
    private static int RESOLUTION = 120;

    Color[] init_cs = null;
    int seek;
    int kseek;
    int old_seek;
	void Start ()
    {
        MeshHelper parent_mh = MeshHelper.Attach(transform.parent);
        Vector2[] s_uv = parent_mh.mesh.uv;
        Vector3[] s = parent_mh.mesh.vertices;

        gameObject.AddComponent<MeshFilter>();

        List<Vector3> ii = new List<Vector3>();
        List<Vector2> ii_uv = new List<Vector2>();

        float radius = 0.5f;
        float z = 0;

        // Wedge n adds vertex 2n at the center and 2n+1 on the rim; angles start at the top and
        // step 3 degrees.
        for (int n = 0; n < RESOLUTION; n++)
        {
            float l_x = Mathf.Cos(2 * Mathf.PI * n / RESOLUTION + Mathf.PI * 0.5f) * radius;
            float l_y = Mathf.Sin(2 * Mathf.PI * n / RESOLUTION + Mathf.PI * 0.5f) * radius;
            Vector3 c = new Vector3(l_x, l_y, z);

            ii.Add(new Vector3(0, 0, z));
            ii_uv.Add(Vector2.one * 0.5f);

            ii.Add(c);
            // Maps the radius-0.5 circle into the 0..1 UV square, with y flipped.
            ii_uv.Add(new Vector2(c.x + 0.5f, -c.y + 0.5f));

        }


        List<int> s_connect = new List<int>();
        for (int n = 0; n < RESOLUTION; n++)
        {
            s_connect.Add(n * 2);
            // Joins the center to rim n+1 and rim n; the modulo makes wedge 119 close back onto
            // rim 0.
            s_connect.Add(((n + 1) % RESOLUTION) * 2 + 1);
            s_connect.Add(n * 2 + 1);
        }


        Color[] cs = new Color[ii.Count];
        for (int i = 0; i < cs.Length; i++)
        {
            cs[i] = Color.white;
        }
        


        // Kept as a working buffer that SetTime edits and assigns back.
        init_cs = cs;


        // Shifts the disc so it spans x 0..1 and y -1..0.
        for (int i = 0; i < ii.Count; i++) ii[i] += new Vector3(0.5f, -0.5f, 0);





        Mesh m = new Mesh();
        m.vertices = ii.ToArray();
        m.uv = ii_uv.ToArray();
        m.colors = cs;
        m.triangles = s_connect.ToArray();
        m.RecalculateNormals();
        m.MarkDynamic();

        MeshHelper mh = MeshHelper.Attach(this);
        mh.mesh = m;

        // Fits the 0..1 UVs into the parent's texture sub-rectangle and scales the disc to the
        // parent's width.
        mh.ScaleUV(s_uv[2] - s_uv[0]);
        mh.MoveUV(s_uv[0]);
        mh.Scale(Vector3.one * -(s[0] - s[2]).x);
    }

	void Update ()
    {
        renderer.sortingOrder = transform.parent.renderer.sortingOrder;

        seek = kseek++ / 100;
	}

    public void SetTime(float timer, float max)
    {
        // Does nothing until Start has built the mesh.
        if (init_cs != null)
        {
            // For example, timer 30 and max 60 give 60. Values above 119 are clamped so that i * 2
            // + 1 stays within the 240 colors.
            int new_seek = Mathf.RoundToInt(RESOLUTION * timer / max);
            if (RESOLUTION - 1 < new_seek) new_seek = RESOLUTION - 1;

            // When growing, wedges old to new turn white. When shrinking, wedges new to old turn
            // clear. For example, moving from 60 to 50 clears 50 through 60.
            if (0 < new_seek - old_seek)
            {
                for (int i = old_seek; i <= new_seek; i++)
                {
                    init_cs[i * 2] = Color.white;
                    init_cs[i * 2 + 1] = Color.white;
                }
            }
            else if (new_seek - old_seek < 0)
            {
                for (int i = new_seek; i <= old_seek; i++)
                {
                    init_cs[i * 2] = Color.clear;
                    init_cs[i * 2 + 1] = Color.clear;
                }
            }

            old_seek = new_seek;

            MeshHelper mh = MeshHelper.Attach(this);
            // Assigning the array back is what makes the edited colors reach the mesh.
            mh.mesh.colors = init_cs;
        }
    }
}
