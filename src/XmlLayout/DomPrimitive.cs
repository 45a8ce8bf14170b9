/*
 * Draws the engine's built-in unit quad with the shared default material.
 */
using UnityEngine;
namespace XmlLayout {
// <primitive>
public class DomPrimitive : DomNode {

    public DomPrimitive()
    {
    }

    protected override void OnReDraw()
    {
        MeshFilter meshFilter = GetComponent<MeshFilter>();
        // Existing components are looked up first, so repeated redraws reuse them and do not stack
        // duplicates.
        if( !meshFilter ) meshFilter = gameObject.AddComponent<MeshFilter>();
        
        MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
        if( ! meshRenderer ) meshRenderer = gameObject.AddComponent<MeshRenderer>();
        meshRenderer.renderer.sharedMaterial = DomNode.DefaultMaterial;
        
        meshFilter.mesh = (Mesh) Resources.GetBuiltinResource(typeof(Mesh), "Quad.fbx");
    }

    public new static DomPrimitive Create()
    {
        var go = new GameObject();
        return go.AddComponent<DomPrimitive>();
    }
};
}
