/*
 * Changes the renderer's shader once at start and then removes the component. With
 * shared_material_same_name on, it copies the material with the new shader and keeps the copy
 * under a weak reference keyed by material name and shader name. A live entry with the same key is
 * reused instead of making another copy.
 */
using UnityEngine;
using System.Collections.Generic;

public class ChangeShader : MonoBehaviour {
	public Shader shader;
	public bool shared_material_same_name = true;
	
	Dictionary<string, System.WeakReference> smaterials = new Dictionary<string, System.WeakReference>();
	
	void Start() {
		if (renderer && shader) {
			if (shared_material_same_name) {
				// 同じシェーダーを使っているものは
				// 同じマテリアルを使うことにして、メモリを食わないようにする。
				// shared_material_same_name = falseにしていると、シェーダーを
				// 変更すると、マテリアルも新規マテリアルも生成するので気をつける。
				string key = renderer.sharedMaterial.name + ":" + shader.name;
				bool finded = false;
				System.WeakReference wr = null;
				if (smaterials.TryGetValue(key, out wr) && wr.IsAlive) {
					renderer.sharedMaterial = (Material)wr.Target;
					finded = true;
				}
				if (!finded) {
					Material m = renderer.material;
					m.shader = shader;
					renderer.sharedMaterial = m;
					smaterials[key] = new System.WeakReference(m);
				}
			} else {
				renderer.material.shader = shader;
			}
		}
		if (renderer.sharedMaterial.shader != shader)
			renderer.sharedMaterial.shader = shader;
		Destroy(this);
	}
}
