/*
 * Image node: when a src attribute is present, it resolves it against the document's File, and
 * only if a texture loads does it create the renderer and apply the texture with its
 * sub-rectangle.
 */
using UnityEngine;
namespace XmlLayout {
// <image>
public class DomImage : DomNode {

    public DomImage()
    {
    }

    // テクスチャの結合・付け替え・設定
    protected override void ReTexture()
    {
        if(attributes["src"] != null) {
            var file = new File(documentURI, attributes["src"]);
            var info = file.texture;
            if(info) {
                CreateLayoutRenderer();
                SetTextureInfo(info);
            }
        }
    }

    public new static DomImage Create()
    {
        var go = new GameObject();
        return go.AddComponent<DomImage>();
    }
};
}
