/*
 * Static helpers for textures. Load fetches a Texture2D from Resources at dir/file and renames it
 * with a ResourceTexture prefix. SameTexture searches live objects of a given type for a material
 * whose main texture has a given name, such as a name that Load assigned.
 */
using UnityEngine;
using System;

public class ResourceTexture
	: MonoBehaviour
{

	public static Texture2D Load(string dir, string file)
	{
		string path = dir + "/" + file;
		string name = "ResourceTexture" + path;
		Texture2D tex = (Texture2D)Resources.Load(path);
		if (tex == null) {
			return null;
		}
		tex.name = name;

		return tex;
	}

	public static Material SameTexture(string texture_name, Type objtype)
	{
		// Returns the material of the first match in FindObjectsOfType order, or null when nothing
		// matches.
		MonoBehaviour[] objs = (MonoBehaviour[])FindObjectsOfType(objtype);
		foreach (MonoBehaviour obj in objs) {
			if (obj.renderer && obj.renderer.material && obj.renderer.material.mainTexture != null
				&& obj.renderer.material.mainTexture.name == texture_name) {
				return obj.renderer.material;
			}
		}
		return null;
	}
}
