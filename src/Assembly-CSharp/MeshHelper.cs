/*
 * Edits the mesh held by a sibling MeshFilter: moving, rotating and scaling vertices, shifting UVs
 * and vertex colours, tiling copies of a mesh, building outline meshes, triangulating a 2D
 * outline, and packing several renderers' textures into shared atlases. Most instance members
 * fetch the mesh through the mesh property and pass its arrays to static helpers that edit them in
 * place. The instance wrapper then assigns the array back, and for vertex edits it recalculates
 * bounds. PackMaterial remaps each component's UVs and returns the rectangles and material it used
 * per component name, and PackMaterialRect replays them on further components. PartitioningVector
 * groups vertices by connected triangles for OutlineMesh2, and PartitionVectors wraps a list of
 * index lists of that shape for indexed access.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

//! 角メッシュの操作
public class MeshHelper : MonoBehaviour {
    //! コンストラクタ
    public MeshHelper() {
    }

    //! \brief メッシュ
    //! \details 繰り返しmesh属性を呼び出している場合は、一旦mesh属性を参照し、その値に対して操作後、mesh属性に戻す事を推奨します。
    public Mesh mesh {
        // MeshFilter.mesh gives this renderer its own instance of the mesh the first time it is
        // read, so edits through this property do not reach other objects that share the asset.
        // Returns null when no MeshFilter is present.
        get { return MeshHelper.Get(this); }
        // Does nothing when the object has no MeshFilter.
        set { MeshHelper.Set(this, value); }
    }
    /// <summary>
    /// Goes through MeshFilter.sharedMesh, so edits made through it reach every object that uses
    /// the same mesh asset.
    /// </summary>
    public Mesh sharedMesh {
        get { return MeshHelper.GetShared(this); }
        set { MeshHelper.SetShared(this, value); }
    }
    //! 頂点インデックス配列
    public int[] triangles {
        get {
            // Returns null rather than throwing when the mesh is missing. Each read of
            // mesh.triangles returns a fresh array.
            Mesh mesh = this.mesh;
            if (mesh == null) return null;
            return mesh.triangles;
        }
    }
    //! 重心
    public Vector3 center {
        get {
            Mesh mesh = this.mesh;
            if (mesh == null) return Vector3.zero;

            // The plain average of all vertex positions, in mesh space. A vertex used by several
            // triangles counts once, and triangle area carries no weight. Example: vertices
            // (0,0,0), (2,0,0), (0,2,0) give (0.667, 0.667, 0).
            Vector3 center = Vector3.zero;
            Vector3[] vertices = mesh.vertices;
            int vertexCount = vertices.Length;
            for (int i = 0 ; i < vertexCount ; ++i) {
                center += vertices[i];
            }
            center /= vertexCount;
            return center;
        }
    }

    void Start() {
        // Disables itself at once so it never takes part in per-frame updates. It stays on the
        // object only as a holder for the instance helpers.
        enabled = false;
    }

    //! MeshHelperを取り付ける
    public static MeshHelper Attach(Component obj) {
        // Reuses an existing MeshHelper on the same GameObject, so calling this repeatedly never
        // stacks duplicate components.
        MeshHelper mh = obj.gameObject.GetComponent<MeshHelper>();
        if (!mh) {
            mh = obj.gameObject.AddComponent<MeshHelper>();
        }
        return mh;
    }
    //! メッシュの取得
    public static Mesh Get(Component obj) {
        // The static accessors take any component and look for the MeshFilter on its GameObject. A
        // missing filter yields null or a silent no-op rather than an exception.
        MeshFilter mf = obj.GetComponent<MeshFilter>();
        if (!mf) return null;
        return mf.mesh;
    }
    //! メッシュの設定
    public static void Set(Component obj, Mesh mesh) {
        MeshFilter mf = obj.GetComponent<MeshFilter>();
        if (!mf) return;
        mf.mesh = mesh;
    }
    //! メッシュの取得
    public static Mesh GetShared(Component obj) {
        MeshFilter mf = obj.GetComponent<MeshFilter>();
        if (!mf) return null;
        return mf.sharedMesh;
    }
    //! メッシュの設定
    public static void SetShared(Component obj, Mesh mesh) {
        MeshFilter mf = obj.GetComponent<MeshFilter>();
        if (!mf) return;
        mf.sharedMesh = mesh;
    }

    //! \brief メッシュを乗算する
    //! \param num 乗算数
    public delegate void MultiplyMeshCallback(int idx, ref Vector3 rotate, ref Vector3 pos, ref Vector3 scale, ref Vector2[] uvs);
    /// <summary>
    /// Builds a new mesh out of num copies of the current one, each placed by the callback, and
    /// installs it on this filter. Example: a mesh with 4 vertices and 6 indices and num 3 gives 12
    /// vertices and 18 indices. The copy with idx 2 takes vertex slots 8 to 11. num must be at
    /// least 1, and the filter must hold a mesh.
    /// </summary>
    public void MultiplyMesh(int num, MultiplyMeshCallback mesh_pos_func) {

        Mesh mesh = this.mesh;

        // Every channel is read once up front. Each read of a Mesh array property returns a copy,
        // so later steps use these locals instead of asking the mesh again.
        Vector3[] orgVertices = mesh.vertices;
        int[] orgIndices = mesh.triangles;
        Vector2[] orgUVs = mesh.uv;
        Vector3[] orgNormales = mesh.normals;
        Vector4[] orgTangents = mesh.tangents;
        Color[] orgColors = mesh.colors;

        int orgVertexCount = orgVertices.Length;
        int orgIndexCount = orgIndices.Length;
        int orgUVsCount = orgUVs.Length;
        int orgNormalesCount = orgNormales.Length;
        int orgTangentssCount = orgTangents.Length;
        int orgColorsCount = orgColors.Length;

        Vector3[] vertices = new Vector3[orgVertexCount * num];
        int[] indices = new int[orgIndexCount * num];
        Vector2[] uvs = new Vector2[orgUVsCount * num];
        Vector3[] normales = new Vector3[orgNormalesCount * num];
        Vector4[] tangents = new Vector4[orgTangentssCount * num];
        Color[] colors = new Color[orgColorsCount * num];

        // Per-copy scratch buffers, reused on every pass so that only the combined arrays grow
        // with num.
        Vector3[] tmpVertices = new Vector3[orgVertexCount];
        int[] tmpIndices = new int[orgIndexCount];
        Vector2[] tmpUVs = new Vector2[orgUVsCount];

        for (int i = 0 ; i < num ; ++i) {

            // uvはここでコピーする(MultiplyMeshCallBackでuvを変更したい事もあるため)
            Array.Copy(orgUVs, 0, tmpUVs, 0, orgUVsCount);

            Vector3 pos = Vector3.zero;
            Vector3 scale = Vector3.one;
            Vector3 rotate = Vector3.zero;
            // The transform starts as identity (no rotation, no move, unit scale), so a callback
            // that changes nothing stacks exact duplicates. The UV array is passed by ref, so the
            // callback may edit it in place.
            mesh_pos_func(i, ref rotate, ref pos, ref scale, ref tmpUVs);

            Array.Copy(orgVertices, tmpVertices, orgVertexCount);
            // Order matters: scale, then rotate about the mesh origin, then move. A copy placed at
            // pos is therefore already turned and sized about its own centre. Identity values skip
            // their pass.
            if (scale!=Vector3.one) {
                Scale(scale, ref tmpVertices);
            }
            if (rotate!=Vector3.zero) {
                Rotate(rotate, ref tmpVertices);
            }
            if (pos != Vector3.zero) {
                Move(pos, ref tmpVertices);
            }
            Array.Copy(tmpVertices, 0, vertices, orgVertexCount * i, orgVertexCount);

            for (int j = 0 ; j < orgIndexCount ; ++j) {
                // Shifts each copy's indices past the vertices of the earlier copies. Example:
                // with 4 vertices per copy, index 2 in copy 1 becomes 6.
                tmpIndices[j] = orgIndices[j] + orgVertexCount * i;
            }
            Array.Copy(tmpIndices, 0, indices, orgIndexCount * i, orgIndexCount);

            Array.Copy(tmpUVs, 0, uvs, orgUVsCount * i, orgUVsCount);

            // Normals, tangents and colours are copied unchanged. Rotating a copy does not turn
            // its normals.
            Array.Copy(orgNormales, 0, normales, orgNormalesCount * i, orgNormalesCount);
            Array.Copy(orgTangents, 0, tangents, orgTangentssCount * i, orgTangentssCount);
            Array.Copy(orgColors, 0, colors, orgColorsCount * i, orgColorsCount);

        }

        Mesh result = new Mesh();
        // Vertices are assigned before triangles, because Unity rejects triangle indices that
        // point beyond the current vertex count.
        result.vertices = vertices;
        result.triangles = indices;
        result.uv = uvs;
        result.tangents = tangents;
        result.normals = normales;
        result.colors = colors;

        // Bounds come from the new positions. Normals are not recomputed.
        result.RecalculateBounds();

        this.mesh = result;
    }

    //! \brief メッシュを移動する
    public static void Move(Vector3 vec, ref Vector3[] vertices) {
        // Adds the same offset to each vertex, in mesh space. The transform is not involved, so an
        // offset of (1,0,0) moves one unit along the mesh's own x axis.
        int num = vertices.Length;
        for (int i = 0 ; i < num ; ++i) {
            vertices[i] += vec;
        }
    }
    //! \brief ワールド座標で移動する
    public bool Move(Vector3 vec) {
        // Returns false when there is no MeshFilter or no mesh. Otherwise it writes the moved copy
        // back and refreshes bounds.
        Mesh mesh = this.mesh;
        if (!mesh) return false;
        Vector3[] vertices = mesh.vertices;
        MeshHelper.Move(vec, ref vertices);
        mesh.vertices = vertices;
        mesh.RecalculateBounds();
        return true;
    }

    //! \brief メッシュを移動する
    public static void Move(Vector3 vec, ref Mesh mesh) {
        // Unlike the instance version this does not recalculate bounds. A caller that relies on
        // culling or bounds must do that itself.
        Vector3[] vertices = mesh.vertices;
        MeshHelper.Move(vec, ref vertices);
        mesh.vertices = vertices;
    }

    //! \brief ローカル座標で回転する
    public bool Rotate(Vector3 rotate) {

        // Returns false without a mesh. The rotation turns about the mesh origin, not about its
        // centre.
        Mesh mesh = this.mesh;
        if (!mesh) return false;
        Vector3[] vertices = mesh.vertices;
        MeshHelper.Rotate(rotate, ref vertices);
        mesh.vertices = vertices;
        mesh.RecalculateBounds();
        return true;
    }
    //! \brief ローカル座標で回転する
    public static void Rotate(Vector3 rotate, ref Vector3[] vertices) {
        int num = vertices.Length;
        for (int i = 0 ; i < num ; ++i) {
            // Euler angles are in degrees, and Unity applies them about z, then x, then y. The
            // same quaternion is rebuilt for each vertex.
            vertices[i] = Quaternion.Euler(rotate) * vertices[i];
        }
    }


    //! \brief メッシュを拡縮する
    public bool Scale(Vector3 scale) {

        // Returns false without a mesh. Normals are left as they were.
        Mesh mesh = this.mesh;
        if (!mesh) return false;
        Vector3[] vertices = mesh.vertices;
        MeshHelper.Scale(scale, ref vertices);
        mesh.vertices = vertices;
        mesh.RecalculateBounds();
        return true;
    }
    //! \brief メッシュを拡縮する
    public static void Scale(Vector3 scale, ref Vector3[] vertices) {

        int num = vertices.Length;
        for (int i = 0 ; i < num ; ++i) {
            // Scales each axis separately, about the mesh origin. Example: (1,2,3) scaled by
            // (2,1,0.5) becomes (2,2,1.5). A single negative component mirrors the shape while the
            // index order stays the same.
            vertices[i].x *= scale.x;
            vertices[i].y *= scale.y;
            vertices[i].z *= scale.z;
        }
    }
    //! \brief メッシュを拡縮する
    public static void Scale(Vector3 scale, ref Mesh mesh) {
        // Like the static Move overload, this leaves bounds stale.
        Vector3[] vertices = mesh.vertices;
        MeshHelper.Scale(scale, ref vertices);
        mesh.vertices = vertices;
    }
    //! \brief メッシュを複製する
    public static bool Copy(Mesh src_mesh, Mesh dst_mesh) {
        // Returns false and changes nothing if either mesh is null. Only the channels listed below
        // are copied.
        if (src_mesh == null || dst_mesh == null) return false;

        // Vertices are written before triangles so the new indices stay in range of the
        // destination's vertex count.
        dst_mesh.vertices = src_mesh.vertices;
        dst_mesh.uv = src_mesh.uv;
        dst_mesh.uv1 = src_mesh.uv1;
        dst_mesh.uv2 = src_mesh.uv2;
        dst_mesh.normals = src_mesh.normals;
        dst_mesh.tangents = src_mesh.tangents;
        dst_mesh.triangles = src_mesh.triangles;
        dst_mesh.colors32 = src_mesh.colors32;
        dst_mesh.name = src_mesh.name;

        return true;
    }
    //! \brief メッシュを複製する
    public static Mesh Copy(Mesh src_mesh) {
        // If src_mesh is null, the inner Copy returns false and this hands back a new empty mesh.
        Mesh dst_mesh = new Mesh();
        MeshHelper.Copy(src_mesh, dst_mesh);
        return dst_mesh;
    }
    //! \brief UVを移動する
    public static void MoveUV(Vector2 offset, ref Vector2[] uvs) {

        // Shifts every coordinate by the offset. Example: (0.25,0.5) moved by (0.5,0) becomes
        // (0.75,0.5).
        for (int i = 0 ; i < uvs.Length ; ++i) {
            uvs[i].x += offset.x;
            uvs[i].y += offset.y;
        }
    }
    public bool MoveUV(Vector2 offset) {

        // Returns false without a mesh. Only the first UV channel changes.
        Mesh mesh = this.mesh;
        if (!mesh) return false;
        Vector2[] uvs = mesh.uv;

        MoveUV(offset, ref uvs);
        mesh.uv = uvs;
        return true;
    }


    //! \brief UVを拡大・縮小
    public static void ScaleUV(Vector2 scale, ref Vector2[] uvs) {

        for (int i = 0 ; i < uvs.Length ; ++i) {
            // Scales about UV (0,0), not about the texture centre. Example: (0.5,0.5) scaled by
            // (2,1) becomes (1,0.5).
            uvs[i].x *= scale.x;
            uvs[i].y *= scale.y;
        }
    }
    //! \brief UVを拡大・縮小
    public bool ScaleUV(Vector2 scale) {

        Mesh mesh = this.mesh;
        if (!mesh) return false;
        Vector2[] uvs = mesh.uv;
        ScaleUV(scale, ref uvs);
        mesh.uv = uvs;
        return true;
    }
    public static void Color(Color color, Mesh mesh) {
        // Replaces the colour of each vertex that already has one. A mesh with no vertex colours
        // returns an empty array, so nothing changes.
        var cs = mesh.colors;
        for (int i = 0 ; i < cs.Length ; ++i) {
            cs[i] = color;
        }
        mesh.colors = cs;
    }
    public void Color(Color color) {
        // Reads the mesh property, so this acts on the renderer's own mesh instance.
        MeshHelper.Color(color, mesh);
    }
    public static void Alpha(float alpha, Mesh mesh) {
        var cs = mesh.colors;
        for (int i = 0 ; i < cs.Length ; ++i) {
            // Multiplies rather than replaces. Example: alpha 0.8 with a factor of 0.5 becomes
            // 0.4, and calling it again gives 0.2.
            cs[i].a *= alpha;
        }
        mesh.colors = cs;
    }
    public void Alpha(float alpha) {
        MeshHelper.Alpha(alpha, mesh);
    }
    public static void SetAlpha(float alpha, Mesh mesh) {
        var cs = mesh.colors;
        for (int i = 0 ; i < cs.Length ; ++i) {
            // Overwrites alpha with the given value and keeps the RGB parts of each vertex colour.
            cs[i].a = alpha;
        }
        mesh.colors = cs;
    }
    public void SetAlpha(float alpha) {
        MeshHelper.SetAlpha(alpha, mesh);
    }

    /// <summary>
    /// The material texture slots that PackMaterial examines, in this order. _MainTex remaps a
    /// mesh's uv channel, and each of the other slots remaps uv2.
    /// </summary>
    private static string [] packmaterial_texture_names = new string[]{
        "_MainTex",
        "_BumpMap",
        "_Illum",
        "_Detail",
    };

    //PackMaterial


    //! \brief 材質のパッキング用
    public class PackMaterialRect {
        /// <summary>
        /// The packed material shared by all components handled together, plus one atlas rectangle
        /// per texture slot name.
        /// </summary>
        public Material material;
        public Dictionary<string, Rect> rects = new Dictionary<string, Rect>();
        public void Attach(Component [] components) {
            foreach (var c in components) {
                Attach(c);
            }
        }
        public void Attach(Component component) {
            // Skips components that have no renderer or no material. Otherwise it swaps in the
            // packed material before rewriting UVs.
            if (!component || !component.renderer || !component.renderer.sharedMaterial) return;
            component.renderer.sharedMaterial = material;
            MeshFilter mesh_filter = component.GetComponent<MeshFilter>();
            if (mesh_filter && mesh_filter.mesh) {
                foreach (string pn in rects.Keys) {
                    Rect rect=rects[pn];
                    Vector2 [] uvs = null;
                    if (pn == "_MainTex") {
                        uvs = mesh_filter.mesh.uv;
                    } else {
                        uvs = mesh_filter.mesh.uv2;
                    }
                    for (int i = 0 ; i < uvs.Length; ++i) {
                        // Maps 0..1 UVs into the slot's atlas rectangle. Example: rect (0.5, 0,
                        // 0.5, 0.5) sends (1,1) to (1.0, 0.5) and (0,0) to (0.5, 0).
                        uvs[i].x = rect.x + uvs[i].x * rect.width;
                        uvs[i].y = rect.y + uvs[i].y * rect.height;
                    }
                    if (pn == "_MainTex") {
                        mesh_filter.mesh.uv = uvs;
                    } else {
                        mesh_filter.mesh.uv2 = uvs;
                    }
                    
                }
            }
        }
    }

    //! \brief テクスチャをパックする
    public static Dictionary<string, PackMaterialRect> PackMaterial(Component [] components, int texture_margin) {

        //テクスチャの配置情報を記録
        //_MainTex:TexA -> (0f, 0f, 0.5f, 0.5f)
        //_MainTex:TexB -> (0.5f, 0f, 0.5f, 0.5f)
        //_Illum:TexC -> (0f, 0f, 1f, 1f)
        Dictionary<string, PackMaterialRect> rects = new Dictionary<string, PackMaterialRect>();

        // Atlases textures per shader and per texture slot. For each shader with more than one
        // distinct texture in some slot, it packs each slot into one texture of at most 1024
        // pixels a side, separated by texture_margin. It rewrites the matching UV channel of each
        // mesh, moves the components onto one shared material and records what it did under each
        // component's name.
        string[] textureNames = packmaterial_texture_names;

        //シェーダ毎に、テクスチャをパック
        List<Shader> shaders = new List<Shader>();
        foreach (Component c in components) {
            if (c && c.renderer && c.renderer.sharedMaterial) {
                // Collects each distinct shader among the components' shared materials. Each
                // shader is handled as its own group.
                if (!shaders.Contains(c.renderer.sharedMaterial.shader)) {
                    shaders.Add(c.renderer.sharedMaterial.shader);
                }
            }
        }
        List<Component> targetObjs = new List<Component>();
        targetObjs.AddRange(components);

        foreach (Shader s in shaders) {

            //テクスチャ名ごとに用意する
            Dictionary<string, List<Texture2D>> texLists = new Dictionary<string, List<Texture2D>>();
            foreach (string texName in textureNames) {
                texLists.Add(texName, new List<Texture2D>());
            }//foreach

            bool hasTarget = false;
            //テクスチャをリストに登録する
            foreach (Component c in targetObjs) {
                // A component joins this shader's group only if its material also has a main
                // texture.
                if (c && c.renderer && c.renderer.sharedMaterial
                        && c.renderer.sharedMaterial.shader == s
                        && c.renderer.sharedMaterial.mainTexture) {
                    foreach (string texName in textureNames) {
                        if (c.renderer.sharedMaterial.HasProperty(texName)) {
                            try {
                                // A slot holding a texture that is not a Texture2D makes the cast
                                // throw. The empty catch then drops that slot for this component.
                                Texture2D tex = (Texture2D)c.renderer.sharedMaterial.GetTexture(texName);
                                if (tex && !texLists[texName].Contains(tex)) {
                                    texLists[texName].Add(tex);
                                }
                            } catch {
                            }
                        }
                    }//foreach texName
                    hasTarget = true;
                }
            }//foreach

            // Shaders whose components all lack a main texture are skipped.
            if (!hasTarget) continue;

            //どのテクスチャ名でも、テクスチャが1つ以下の場合は何もしない
            bool isOneTexOnly = true;//全部同じテクスチャ
            foreach (string name in textureNames) {
                // Packing only pays off when some slot holds two or more distinct textures.
                // Otherwise every component already shares the same images.
                if (1 < texLists[name].Count) {
                    isOneTexOnly = false;
                    break;
                }
            }
            if (isOneTexOnly) {
                continue;
            }


            //パック前の材質（パック後の材質からは元のテクスチャが取れない）
            Dictionary<Component, Material> srcMats = new Dictionary<Component, Material>();
            foreach (Component c in targetObjs) {
                // Taken before any material is swapped. The loops below replace sharedMaterial,
                // after which the original textures can no longer be read from the renderer.
                if (c && c.renderer) srcMats[c] = c.renderer.sharedMaterial;
            }

            List<Component> works = new List<Component>();
            //テクスチャ名毎に、テクスチャを配置
            foreach (string texName in textureNames) {

                if (texLists[texName].Count == 0) continue;

                int maxWidth = 0;
                int sumSize = 0;
                foreach (Texture2D t in texLists[texName]) {
                    sumSize += (t.width + texture_margin) * (t.height + texture_margin);
                    if (maxWidth < t.width) maxWidth = t.width;
                }

                int size = 2048;
                size = 1024;

                Texture2D pacTex = new Texture2D(32, 32);//一旦小さなサイズで保存
                // PackTextures resizes pacTex to fit the atlas, so the initial 32x32 size does not
                // limit it. It returns one rectangle per input, in the same order, which the
                // dictionary below relies on.
                Rect [] pacTexRects = pacTex.PackTextures(texLists[texName].ToArray(), texture_margin, size);

                //対象Texture -> pac Rect対応表
                Dictionary<Texture, Rect> tex2rect = new Dictionary<Texture,Rect>();
                for (int i = 0 ; i < texLists[texName].Count ; ++i) {
                    tex2rect.Add(texLists[texName][i], pacTexRects[i]);
                }


                Material shardCreatedPackMatTexName = null;

                foreach (Component c in targetObjs) {
                    if (c && c.renderer && c.renderer.sharedMaterial
                            && c.renderer.sharedMaterial.shader == s
                            && c.renderer.sharedMaterial.mainTexture) {

                        // Reads from the saved material. On a later slot the renderer may already
                        // hold the packed material, which would give the wrong texture.
                        Texture2D tex = (Texture2D)srcMats[c].GetTexture(texName);
                        if (!tex) continue;
                        Rect rect = tex2rect[tex];
                        bool is_translate = true;
                        //メッシュフィルタを参考に座標を置き換える
                        MeshFilter mesh_filter = c.GetComponent<MeshFilter>();
                        if (mesh_filter && mesh_filter.mesh) {

                            Vector2 [] uvs = null;
                            if (texName == "_MainTex") {
                                uvs = mesh_filter.mesh.uv;
                            } else {
                                uvs = mesh_filter.mesh.uv2;
                            }
                            for (int i = 0 ; i < uvs.Length ; ++i) {
                                // A negative UV makes the loop stop early and keeps the whole mesh
                                // from being remapped. The partly changed array is a local copy
                                // and is thrown away. Example: an original uv of (0.2, 0.3) with
                                // rect (0.5, 0, 0.5, 0.5) becomes (0.6, 0.15).
                                if (uvs[i].x < 0f || uvs[i].y < 0f) {
                                    is_translate = false;
                                    break;
                                }
                                uvs[i].x = rect.x + uvs[i].x * rect.width;
                                uvs[i].y = rect.y + uvs[i].y * rect.height;
                            }
                            if (is_translate) {
                                if (texName == "_MainTex") {
                                    mesh_filter.mesh.uv = uvs;
                                } else {
                                    mesh_filter.mesh.uv2 = uvs;
                                }
                                // Entries are keyed by the component's name, so objects with the
                                // same name share one entry. The first rectangle stored for a slot
                                // is the one kept.
                                if (!rects.ContainsKey(c.name)) {
                                    rects.Add(c.name, new PackMaterialRect());
                                }
                                PackMaterialRect pack_rect = rects[c.name];
                                if (shardCreatedPackMatTexName == null) {
                                    // The first component to be remapped supplies the packed
                                    // material. Renderer.material makes an instance for that
                                    // renderer, and every later component in this slot is pointed
                                    // at the same instance.
                                    shardCreatedPackMatTexName = c.renderer.material;
                                }
                                pack_rect.material = shardCreatedPackMatTexName;
                                if (!pack_rect.rects.ContainsKey(texName)) {
                                    pack_rect.rects.Add(texName, rect);
                                }
                                //材質を取り直す（ロジック内部で以下のような動作をしている）・・・mat = MakeMat(mat);では置き換わらない
                                c.renderer.sharedMaterial = shardCreatedPackMatTexName;
                            }
                            // Every component that has a mesh is marked done, even one whose UVs
                            // were left unchanged because of negative coordinates.
                            works.Add(c);
                        }
                    }
                }

                // Compresses the atlas. It is then set on the shared material only if at least one
                // mesh was actually remapped.
                pacTex.Compress(true);
                if (shardCreatedPackMatTexName != null) {
                    shardCreatedPackMatTexName.SetTexture(texName, pacTex);
                }
            }

            //変換の終わったものを後は対象としない
            foreach (Component c in works) {
                // Components handled under this shader are removed so that a later shader pass
                // does not remap their UVs a second time.
                targetObjs.Remove(c);
            }
        }
        return rects;
    }


    //! \brief 面から見た時の分離情報
    public List<List<int>> PartitioningVector() {
        //各頂点に、面の分離情報を設定します

        Mesh mesh = this.mesh;
        // Labels each vertex with the number of a connected set of triangles and returns the
        // vertex indices of each set, in label order. Example: triangles (0,1,2) and (3,4,5) share
        // no vertex and give [[0,1,2],[3,4,5]]. Adding (2,3,6) afterwards would join them all into
        // one set. The mesh needs at least one triangle, and each vertex must be used by some
        // triangle.
        if (!mesh) return null;
        int vertexNum = mesh.vertices.Length;
        int[] vecNum = new int[vertexNum];//1 始まり

        List<int> indexBuffer;

        indexBuffer = new List<int>(mesh.triangles);

        //始めの面は、共通面が無いとみなす
        for (int i = 0 ; i < 3 ; ++i) {
            // The first triangle seeds label 1. A label of 0 in vecNum means the vertex has not
            // been reached yet.
            vecNum[indexBuffer[0]] = 1;
            indexBuffer.RemoveAt(0);
        }

        int allNum = 1;
        while (0 < indexBuffer.Count) {

            bool isMatch = false;
            // Scans the remaining triangles for the first one that touches a labelled vertex. That
            // triangle takes the label of its first labelled vertex and is removed from the
            // buffer.
            for (int i = 0 ; i < indexBuffer.Count ; i += 3) {

                int yourNum = -1;
                for (int j = 0 ; j < 3 ; ++j) {
                    int index = indexBuffer[i + j];
                    if (vecNum[index] != 0) {
                        yourNum = vecNum[index];
                        break;
                    }
                }

                if (0 <= yourNum) {
                    for (int j = 0 ; j < 3 ; ++j) {
                        // Removing at i three times deletes this triangle's three consecutive
                        // indices. Any label the other two vertices already had is overwritten,
                        // not merged.
                        vecNum[indexBuffer[i]] = yourNum;
                        indexBuffer.RemoveAt(i);
                    }
                    isMatch = true;
                    break;
                }
            }//for

            // No remaining triangle touches a labelled vertex, so the first remaining one opens a
            // new label.
            if (!isMatch) {
                ++allNum;
                for (int j = 0 ; j < 3 ; ++j) {
                    vecNum[indexBuffer[0]] = allNum;
                    indexBuffer.RemoveAt(0);
                }
            }

        }

        //桁ごとに頂点を格納
        List<List<int>> dim = new List<List<int>>();
        for (int i = 0 ; i < allNum ; ++i) {
            dim.Add(new List<int>());
        }

        for (int i = 0 ; i < vertexNum ; ++i) {
            // Labels start at 1, so label k goes into list k-1.
            dim[vecNum[i] - 1].Add(i);
        }

        return dim;
    }

    //! \brief アウトラインメッシュを作る
    public Mesh OutlineMesh(float width) {
        // Builds a new mesh, leaving this one unchanged, in which each vertex is moved by width
        // along an angle-weighted corner direction.
        Mesh mesh = this.mesh;


        Vector3[] vertices = mesh.vertices;
        // Two separate arrays, since each read of mesh.vertices is a new copy. Directions are
        // measured on the unmoved positions, so the order in which vertices move has no effect on
        // the result.
        Vector3[] nvertices = mesh.vertices;
        int[] indices = mesh.triangles;

        int num = nvertices.Length;

        List<int> tIndices = new List<int>();
        for (int i = 0 ; i < num ; ++i) {
            tIndices.Clear();
            // Finds every index slot that refers to vertex i. This is a full scan of the index
            // list for each vertex.
            for (int j = 0 ; j < indices.Length ; ++j) {
                if (indices[j] == i) {
                    tIndices.Add(j);
                }
            }

            Vector3 nrVec = Vector3.zero;
            foreach (int j in tIndices) {
                int triFirstIdx = (j / 3) * 3;//三角形の最初の頂点
                Vector3[] vecs = new Vector3[2];
                int cnt = 0;
                for (int k = 0 ; k < 3 ; ++k) {
                    if (j != triFirstIdx + k) {
                        // The two unit edge directions leaving vertex i inside this triangle.
                        vecs[cnt] = vertices[indices[triFirstIdx + k]] - vertices[indices[j]];
                        vecs[cnt] = vecs[cnt].normalized;
                        ++cnt;
                    }
                }
                float angle = Vector3.Angle(vecs[0], vecs[1]);
                // Adds the corner's bisector weighted by its angle in degrees. Example: edges
                // (1,0,0) and (0,1,0) give a 90 degree angle and add about (63.6, 63.6, 0). The
                // vertex then moves opposite this sum.
                nrVec += (vecs[0] + vecs[1]).normalized * angle;
            }
            // A near-zero sum, for example from opposing corners that cancel, leaves the vertex
            // where it was.
            if (0.001f < nrVec.sqrMagnitude) {
                nvertices[i] -= nrVec.normalized * width;
            }
        }

        Mesh newMesh = new Mesh();
        newMesh.vertices = nvertices;
        newMesh.triangles = indices;
        newMesh.uv = mesh.uv;
        // Only positions, triangles and the first UV channel carry over. Normals and bounds are
        // rebuilt from the moved shape.
        newMesh.RecalculateNormals();
        newMesh.RecalculateBounds();

        return newMesh;
    }

    //! \brief 対応頂点を四角形として頂点を移動した場合
    public Mesh OutlineMesh4(float width) {
        Mesh mesh = this.mesh;

        Vector3[] vertices = mesh.vertices;
        Vector3[] nvertices = mesh.vertices;
        int[] indices = mesh.triangles;

        int num = nvertices.Length;

        List<int> tIndices = new List<int>();
        for (int i = 0 ; i < num ; ++i) {
            tIndices.Clear();
            for (int j = 0 ; j < indices.Length ; ++j) {
                if (indices[j] == i) {
                    // Stores the first index slot of each triangle that uses vertex i. A vertex
                    // listed twice in one triangle adds that triangle twice.
                    tIndices.Add((j / 3) * 3);
                }
            }

            Vector3 nrVec = Vector3.zero;
            foreach (int j in tIndices) {
                Vector3 center = Vector3.zero;
                for (int k = 0 ; k < 3 ; ++k) {
                    center += vertices[indices[j + k]];
                }
                center /= 3f;
                // nvertices[i] is still unmoved here, because it is only written after this loop.
                // Each triangle adds a unit vector from its centre out to the vertex.
                nrVec += (nvertices[i] - center).normalized;
            }
            // Pushes the vertex outward by exactly width. If the directions cancel to zero,
            // normalized gives zero and the vertex stays.
            nvertices[i] += nrVec.normalized * width;
        }


        Mesh newMesh = new Mesh();
        newMesh.vertices = nvertices;
        newMesh.triangles = indices;
        newMesh.uv = mesh.uv;
        newMesh.RecalculateNormals();
        newMesh.RecalculateBounds();

        return newMesh;
    }


    //! \brief 三角形それぞれの法線方向に頂点を動かす
    public Mesh OutlineMesh3(float width) {
        Mesh mesh = this.mesh;
        Vector3[] vertices = mesh.vertices;
        int[] indices = mesh.triangles;

        int num = indices.Length;
        // Works triangle by triangle on one shared array. A vertex used by several triangles is
        // pushed once for each, and later triangles see the positions already moved.
        for (int i = 0 ; i < num ; i += 3) {
            Vector3 center = Vector3.zero;
            for (int j = 0 ; j < 3 ; ++j) {
                center += vertices[indices[i + j]];
            }
            center /= 3f;
            for (int j = 0 ; j < 3 ; ++j) {
                // Each corner moves a quarter of width away from its triangle's centre. Example:
                // width 4 moves each corner 1 unit per triangle.
                vertices[indices[i + j]] += (vertices[indices[i + j]] - center).normalized * width*0.25f;
            }
        }
        Mesh newMesh = new Mesh();
        newMesh.vertices = vertices;
        newMesh.triangles = indices;
        newMesh.uv = mesh.uv;
        newMesh.RecalculateNormals();
        newMesh.RecalculateBounds();

        return newMesh;

    }
    

    //! \brief 法線方向に分けて、アウトラインを作る
    public Mesh OutlineMesh2(float width) {
        // Needs a mesh that PartitioningVector can group. Each connected set of triangles is then
        // inflated about its own centre.
        List<List<int>> dim = PartitioningVector();

        Mesh mesh = this.mesh;

        Vector3[] vertices = mesh.vertices;

        for (int i = 0 ; i < dim.Count ; ++i) {
            Vector3 center = Vector3.zero;
            int[] indices = dim[i].ToArray();
            for (int j = 0 ; j < indices.Length ; ++j) {
                int ii = indices[j];
                center += vertices[ii];
            }
            center /= indices.Length;
            for (int j = 0 ; j < indices.Length ; ++j) {
                int ii = indices[j];
                Vector3 dir = vertices[ii] - center;
                // Each vertex moves width away from its set's average position. A vertex sitting
                // exactly at that centre has a zero direction and stays.
                vertices[ii] += width * dir.normalized;
            }
        }

        Mesh newMesh = new Mesh();
        newMesh.vertices = vertices;
        newMesh.triangles = mesh.triangles;
        newMesh.uv = mesh.uv;
        newMesh.RecalculateNormals();
        newMesh.RecalculateBounds();
        return newMesh;
    }
    /// <summary>
    /// One triangle of a mesh. Its three indices are copied when it is built, but positions are
    /// read from the mesh on each access, so later vertex edits show through.
    /// </summary>
    public class Poly {
        private Mesh mesh;
        private int [] triangles;
        public Poly(Mesh mesh, int offset) {
            this.mesh = mesh;
            triangles = new int[3];
            Array.Copy(mesh.triangles, offset, triangles, 0, 3);
        }
        public Vector3[] vertices {
            get {
                Vector3[] vertices = new Vector3[3];
                // Each mesh.vertices read copies the whole vertex array, so this getter copies it
                // three times.
                vertices[0] = mesh.vertices[triangles[0]];
                vertices[1] = mesh.vertices[triangles[1]];
                vertices[2] = mesh.vertices[triangles[2]];
                return vertices;
            }
        }
        public Vector3 center {
            get {
                Vector3 center = Vector3.zero;
                for (int i = 0 ; i < 3 ; ++i) {
                    center += vertices[i];
                }
                // The average of the triangle's three corners. Each pass of the loop calls the
                // vertices getter again.
                return center / 3;
            }
        }
    }

    //! \brief 多角形メッシュ
    public Poly[] polys {
        get {
            List<Poly> result = new List<Poly>();

            int[] triangles = this.triangles;
            for (int i = 0 ; i < triangles.Length ; i += 3) {
                // One Poly per consecutive group of three indices, all pointing at the same mesh
                // instance.
                Poly poly = new Poly(mesh, i);
                result.Add(poly);
            }

            return result.ToArray();
        }
    }

    public class TriangleGroup {
        public TriangleGroup() {
        }
    }
    //! \brief 多角形数で分けられる程度
    public List<TriangleGroup> MakeTriangleGroup(int num) {
        List<TriangleGroup> result = new List<TriangleGroup>();
        // Only when num is below the triangle count does this return groups, one empty group per
        // triangle, with num overwritten. Example: 10 triangles and num 4 give 10 groups, while
        // num 12 gives an empty list.
        if (num < polys.Length) {
            num = polys.Length;
            for (int i = 0 ; i < num ; ++i) {
                result.Add(new TriangleGroup());
            }
        }
        return result;
    }


    //! \brief 独自の多角形化ロジック
    public Mesh Polygonization(Vector2[] org_vertices) {

        // Ear-clips a simple 2D outline into triangles and returns null when it cannot. The
        // outline must run clockwise with x right and y up. For a counter-clockwise outline every
        // corner fails the sign test below and the result is null. Example: a square gives 2
        // triangles.
        List<Vector2> vertices = new List<Vector2>(org_vertices);

        int num = vertices.Count;
        // Unity's Vector2 equality is approximate, so a closing point that nearly matches the
        // first one is also dropped.
        if (vertices[0] == vertices[num-1]) {
            //最後のバーテックスは、最初のバーテックスと同じだったら無いものとして扱う
            --num;
        }

        //番号
        List<int> nums = new List<int>(num);
        for (int i = 0 ; i < num ; ++i) {
            nums.Add(i);
        }

        Vector2 centroid = Vector2.zero;
        for (int i = 0 ; i < num ; ++i) {
            centroid += vertices[i];
        }
        centroid /= num;

        List<int> lOpen = new List<int>();
        List<int> indices = new List<int>();

        int nn = 0;
        // Each pass clips one corner and emits one triangle, until two vertices remain. An outline
        // of k vertices therefore yields k-2 triangles.
        while (2 < (nn = nums.Count)) {

            float min_d = 0f;
            int[] shortest = null;

            for (int n = 0 ; n < num ; ++n) {
                // lOpen holds the vertices already clipped away, so they are never candidates
                // again.
                if (lOpen.Contains(n)) continue;

                int pp, np;

                int nnn = nums.IndexOf(n);
                // Neighbours are taken in the ring of vertices not yet clipped, with wrap-around.
                // Example: remaining [0,2,3] and n=0 give pp=3 and np=2.
                pp = nums[(nnn - 1 + nn) % nn];
                np = nums[(nnn + 1) % nn];

                if (np == n || pp == n || np == pp) {
                    return null;
                }

                Vector2 na = vertices[pp] - vertices[n];
                Vector2 np_ = vertices[np] - vertices[n];

                float dot = Vector2.Dot(na, np_);
                float x = dot / (na.magnitude * np_.magnitude);
                float cross = V2Cross(na, np_);

                // Corners with a negative cross are rejected. Example: on the clockwise square
                // (0,0),(0,1),(1,1),(1,0), corner (0,0) has na=(1,0) and np_=(0,1), so the cross
                // is 1 and the corner is kept.
                if ((x <= -1 && 1 <= x) || cross < 0)
                    continue;

                float sqrMagnitude = (vertices[n] - centroid).sqrMagnitude;

                // Among the valid corners, the one farthest from the centroid wins. Because min_d
                // starts at 0, a corner lying exactly on the centroid is never chosen.
                if (min_d < sqrMagnitude) {
                    bool cont = false;
                    for (int m = 0 ; m < num ; ++m) {
                        // Rejects a corner whose triangle contains any other outline point,
                        // including points already clipped. Points on an edge count as inside.
                        if (m != n && m != np && m != pp) {
                            if (is_in_tri(vertices[m], vertices[pp], vertices[n], vertices[np])) {
                                cont = true;
                                break;
                            }
                        } //if
                    } //for

                    if (!cont) {
                        shortest = new int[3] { pp, n, np };
                        min_d = sqrMagnitude;
                    }
                }
            }

            // No corner passed the tests, so the outline cannot be clipped further.
            if (shortest == null) {
                // メッシュの作成に失敗しています
                return null;
            }

            lOpen.Add(shortest[1]);
            indices.AddRange(shortest);
            // The triangle is stored as (previous, corner, next), in the outline's own order.
            nums.Remove(shortest[1]);
        }


        Mesh mesh = new Mesh();
        // Vertices keep their input order, so the emitted indices refer to them directly, and z is
        // 0. The dropped closing point is not included.
        Vector3[] vs = new Vector3[num];
        for (int i = 0 ; i < num ; ++i) {
            vs[i] = vertices[i];
        }
        mesh.vertices = vs;
        mesh.triangles = indices.ToArray();

        Vector2[] uvs = new Vector2[num];
        for (int i = 0 ; i < num ; ++i) {
            // UVs copy the x and y positions as they are, with no scaling into 0..1.
            uvs[i] = new Vector2(vs[i].x, vs[i].y);
        }
        mesh.uv = uvs;
        return mesh;
    }

    //! 2Dパスのクロス積を求める
    private float V2Cross(Vector2 vec1, Vector2 vec2) {
        // The z part of the 3D cross product. It is positive when vec2 lies counter-clockwise of
        // vec1. Example: (1,0) and (0,1) give 1.
        return vec1.x * vec2.y - vec1.y * vec2.x;
    }

    //! 三角形に、ポイントが含まれているかを判定
    private bool is_in_tri(Vector2 point, Vector2 point1, Vector2 point2, Vector2 point3) {
        // The point is inside when it lies on the same side of all three edges. Zero counts for
        // either side, so edges and corners are included. Example: the triangle (0,0),(1,0),(0,1)
        // and the point (0.2,0.2) give crosses 0.2, 0.6 and 0.2, so the result is true.
        Vector2 v1 = point2 - point1;
        Vector2 v2 = point3 - point2;
        Vector2 v3 = point1 - point3;

        Vector2 c1 = point - point1;
        Vector2 c2 = point - point2;
        Vector2 c3 = point - point3;

        float cross1 = V2Cross(v1, c1);
        float cross2 = V2Cross(v2, c2);
        float cross3 = V2Cross(v3, c3);

        if ((0f <= cross1) && (0f <= cross2) && (0f <= cross3)) {
            return true;
        } else if ((cross1 <= 0f) && (cross2 <= 0f) && (cross3 <= 0f)) {
            return true;
        }

        return false;
    }

}
/// <summary>
/// Wraps a list of vertex-index lists, such as the one PartitioningVector returns, for indexed
/// access and a count.
/// </summary>
public class PartitionVectors {
    private List<List<int>> lists;
    public PartitionVectors(List<List<int>> lists) {
        this.lists = lists;
    }
    public int[] this[int idx] {
        get {
            // Returns a new array on each access, so changing it leaves the wrapped list
            // unchanged.
            return lists[idx].ToArray();
        }
    }
    public int Count {
        get { return lists.Count; }
    }
}
