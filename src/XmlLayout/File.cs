/*
 * Locates resources with a System.Uri plus a '#' fragment kept apart from it. A relative reference
 * resolves against an owner File, and a string that does not parse as an absolute URI is put under
 * the resources: scheme. Loading first tries a callback registered for the scheme, then the
 * engine's Resources folder for resources: URIs, and otherwise a WWW download that waits until it
 * finishes. Textures are wrapped in TextureInfo, whose fragment can select a normalised
 * sub-rectangle. They are cached by their full string, fragment included, through weak references,
 * so the cache does not keep them alive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace XmlLayout {
public class File {
    Uri _uri;
    /// <summary>
    /// Cached string form of uri; it is cleared whenever uri is assigned and rebuilt by ToString.
    /// </summary>
    string cache_uri_to_string;

    /// <summary>
    /// Weak values let TextureInfo objects that are no longer referenced be collected, and dead
    /// entries are dropped on lookup.
    /// </summary>
    static Dictionary<string, WeakReference> cache_texture_infos = new Dictionary<string, WeakReference>();

    public File(File owner_file, string uri_str)
    {
        // The fragment is split off before the Uri is built, so it belongs to this reference
        // alone.
        uri_str = parseFragment(uri_str);
        uri = new Uri(owner_file.uri, uri_str);
    }
    
    public File(string uri_str)
    {
        uri_str = parseFragment(uri_str);
        try {
            uri = new Uri(uri_str);
            cache_uri_to_string = uri_str;
        }
        catch {
            // Anything System.Uri rejects as an absolute URI, such as a bare relative path, is
            // treated as a resources: path.
            uri = new Uri("resources:" + uri_str);
            cache_uri_to_string = "resources:" + uri_str;
        }
    }

    public class TextureInfo {
        public Texture2D texture;
        public TextureInfo(Texture2D ltexture)
        {
            texture = ltexture;
        }
        /// <summary>
        /// Normalised 0..1 rectangle; the default covers the whole texture.
        /// </summary>
        public Rect rect = new Rect(0, 0, 1, 1);
        public Rect pixelRect {
            set {
                float w = texture.width;
                float h = texture.height;
                // Example: on a 256x128 texture, the pixel rect (64, 32, 128, 64) is stored as
                // (0.25, 0.25, 0.5, 0.5).
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
            get {
                float w = texture.width;
                float h = texture.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
        }
        public Vector2 pixelSize {
            get {
                float w = Mathf.Abs(texture.width * rect.width);
                float h = Mathf.Abs(texture.height * rect.height);
                return new Vector2(w, h);
            }
        }
        public void SetRectStyle(string fragment)
        {
            rect = ParseFragmentRect(fragment, texture.width, texture.height);
        }
        public static Rect ParseFragmentRect(string fragment, float width, float height)
        {
            Rect rect = new Rect(0, 0, 1, 1);

            if(fragment.Length == 0) return rect;
            if(fragment[0] == '#') fragment = fragment.Substring(1);

            Dictionary<string, string> paragraphs = Styles.ParseStrings(fragment);

            string[] attributes = new string[]{"left", "top", "right", "bottom", "width", "height"};

            int index = 0;
            float left = 0, top = 0, right = 1, bottom = 1;
            bool tmp_left = false, tmp_top = false, tmp_right = false, tmp_bottom = false, tmp_width = false, tmp_height = false;
            float width_rate = 0, height_rate = 0;
            
            foreach(var attribute in attributes) {
                string o = null;
                if(paragraphs.TryGetValue(attribute, out o)) {
                    StyleValuePx stylevalue = StyleValuePx.Parse(o);
                    if(stylevalue) {
                        float ratec = 0.0f;
                        // Even indexes (left, right, width) scale against width and odd ones (top,
                        // bottom, height) against height, so the attribute array has to keep this
                        // alternating order.
                        if(index % 2 == 0) ratec = stylevalue.Get(width)  / width;
                        else               ratec = stylevalue.Get(height) / height;
                        
                        switch(attribute) {
                        case "left":        left        = ratec; tmp_left   = true; break;
                        case "top":         top         = ratec; tmp_top    = true; break;
                        // Right and bottom are distances from the far edge, so 1 minus the ratio
                        // turns them into edge positions.
                        case "bottom":      bottom      = 1-ratec; tmp_bottom = true; break;
                        case "right":       right       = 1-ratec; tmp_right  = true; break;
                        case "width":       width_rate  = ratec; tmp_width  = true; break;
                        case "height":      height_rate = ratec; tmp_height = true; break;
                        }
                    }
                }
                index++;
            }

            // width = xxx の場合は、"left", "right" の内、どちらかを暗示
            if(tmp_width && !tmp_right) {
                right = left + width_rate;
            } else if(tmp_width && tmp_right && !tmp_left) {
                left  = right - width_rate;
            }

            if(tmp_height && !tmp_bottom) {
                bottom = top + height_rate;
            } else if(tmp_height && tmp_bottom && !tmp_top) {
                top = bottom - height_rate;
            }
            
            // Y is flipped because top is measured down from the upper edge while Rect y runs up
            // from the bottom: if top and height resolve to 0.1 and 0.2, bottom is 0.3 and the
            // result is Rect(0, 0.7, 1, 0.2).
            rect = new Rect(left, 1.0f - bottom, right-left, bottom-top);

            return rect;
        }

        public static implicit operator bool(TextureInfo tinfo)
        {
            // True only when the wrapper is non-null and the engine's object test still accepts
            // its texture.
            return tinfo != null && (bool)tinfo.texture;
        }
        public static implicit operator Texture(TextureInfo tinfo)
        {
            return tinfo ? tinfo.texture : null;
        }
        public static implicit operator Texture2D(TextureInfo tinfo)
        {
            return tinfo ? tinfo.texture : null;
        }
    };
    
    public static TextureInfo GetTextureInfoFromFile(File file)
    {
        // The key is the full string including the fragment, so different sub-rectangles of one
        // image are cached separately.
        string key = file.ToString();
        var tinfo = (TextureInfo)null;
        WeakReference weak = null;
        if(cache_texture_infos.TryGetValue(key, out weak)) {
            // A collected entry is removed and null is returned, so the caller reloads.
            if(!weak.IsAlive) {
                cache_texture_infos.Remove(key);
            } else {
                tinfo = (TextureInfo)weak.Target;
            }
        }
        return tinfo;
    }

    public static void ClearTextureInfoChache()
    {
        cache_texture_infos.Clear();
    }

    public delegate object SchmeCallback(Uri uri, ref string fragment);
    static Dictionary<string, SchmeCallback> protocols = new Dictionary<string, SchmeCallback>();

    public static void AddScheme(string scheme, SchmeCallback callback)
    {
        // Schemes are lowercased on registration to match uri.Scheme, which System.Uri reports in
        // lower case; a null callback unregisters the scheme.
        scheme = scheme.ToLower();
        if(callback == null) {
            protocols.Remove(scheme);
            return;
        }
        protocols[scheme] = callback;
    }

    string parseFragment(string uri_str)
    {
        int index = uri_str.IndexOf("#");
        if(0 <= index) {
            // The fragment keeps its leading '#', and ToString appends it back unchanged.
            fragment = uri_str.Substring(index);
            return uri_str.Substring(0, index);
        }
        return uri_str;
    }

    public Uri uri { get {
        return _uri;
    } private set {
        cache_uri_to_string = null;
        _uri = value;
    } }
    public string fragment { get;
    private set; }

    public override bool Equals(object obj)
    {
        if(obj == null) return false;
        else if(obj is File) return uri == ((File)obj).uri && fragment == ((File)obj).fragment;
        else return false;
    }
    public override int GetHashCode()
    {
        return (uri + fragment).GetHashCode();
    }

    // 仮想パスを取得する
    public static String GetResourcePath(Uri resource_uri, bool extension)
    {
        switch(resource_uri.Scheme) {
        case "resources":
            string dir = Path.GetDirectoryName(resource_uri.AbsolutePath);
            // Leading slashes are stripped because Resources paths are relative to a Resources
            // folder.
            for(;dir.IndexOf("/") == 0;) {
                dir = dir.Substring(1);
            }
            string path = null;
            if(dir.Length != 0) {
                dir += "/";
            }
            if(!extension) {
                path = dir + Path.GetFileNameWithoutExtension(resource_uri.AbsolutePath);
            } else {
                path = dir + Path.GetFileName(resource_uri.AbsolutePath);
            }
            return path;
        }
        // Any scheme other than resources gives null.
        return null;
    }

    // type = "audio" / "bytes" / "text" / "texture" / "font"
    object Load(string type)
    {
        if(protocols.ContainsKey(uri.Scheme)) {
            string o = String.Empty;
            // The callback may set the fragment through the ref argument, and the result replaces
            // this File's fragment, becoming empty if the callback leaves it untouched.
            var ret = protocols[uri.Scheme](uri, ref o);
            fragment = o;
            return ret;
        }
        switch(uri.Scheme) {
        case "resources":
            var extension = true;
            // Tries the path with its extension first, then without it, and returns null if both
            // attempts miss.
            for(int cou = 0; cou<2; cou++) {
                string path = GetResourcePath(uri, extension);
                Type restype = null;
                switch(type) {
                case "audio":   restype = typeof(AudioClip); break;
                case "bytes":   restype = typeof(TextAsset); break;
                case "text":    restype = typeof(TextAsset); break;
                case "texture": restype = typeof(Texture2D); break;
                case "font":    restype = typeof(Font); break;
                }
                var tmp = Resources.Load(path, restype);
                // A text asset becomes a string, or a byte array when the type is bytes.
                if(tmp is TextAsset) return type == "bytes" ? (object)((TextAsset)tmp).bytes : ((TextAsset)tmp).text;
                if(tmp != null) return tmp;
                extension = false;
            }
            return null;
        }
        // Any other scheme is fetched with WWW, waiting in place until the request completes; an
        // error is logged and gives null.
        var www = new WWW(uri.ToString());
        while(!www.isDone) {
        }
        if(!String.IsNullOrEmpty(www.error)) {
            Debug.Log(www.error);
            return null;
        }
        switch(type) {
        case "audio":   return www.audioClip;
        case "bytes":   return www.bytes;
        case "text":    return www.text;
        case "texture": return www.texture;
        default:        return null;
        }
    }

    // アクセッサ
    public AudioClip audio { get {return (AudioClip)Load("audio"); }
    }
    /// <summary>
    /// ToString is called on the result, so this throws when Load returns null.
    /// </summary>
    public string text { get { return Load("text").ToString(); }
    }
    public TextureInfo texture { get { 
        // The cache is checked first; on a miss the texture is loaded, and a non-empty fragment is
        // unescaped and applied as the sub-rectangle.
        var tw = GetTextureInfoFromFile(this);
        if(tw == null) {
            var oo = Load("texture");
            if(oo == null) return null;
            if(oo is Texture) {
                tw = new TextureInfo((Texture2D)oo);
                if(!String.IsNullOrEmpty(fragment)) tw.SetRectStyle(Uri.UnescapeDataString(fragment));
            } else if(oo is TextureInfo) {
                tw = (TextureInfo)oo;
            }
            // Only textures that pass the bool test are cached, under the same key used for
            // lookup.
            if(tw) cache_texture_infos[ToString()] = new WeakReference(tw);
        }
        return tw;
    }}
    public Font font { get {
        return (Font)Load("font");
    }}

    public override string ToString()
    {
        if(cache_uri_to_string == null) {
            cache_uri_to_string = uri.ToString();
        }
        // The fragment is appended after the cached URI string, so two Files with the same URI but
        // different fragments give different strings.
        return cache_uri_to_string + fragment;
    }
};
}
