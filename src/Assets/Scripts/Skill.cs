/*
 * Loads one skill entry from a shared resource table and exposes its fields (name, note, values,
 * hooks, effect and handler type) as properties. The table is loaded once and cached, taken from a
 * deserialized server file when that file is available and from the built-in "askills" resource
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Skill
{
    public int no;
    public ResourceHash hash;
    private Dictionary<string, int> _hooks;
    private bool _start = false;

    const string RESOURCE_DATA = "askills";
    public const int START_NO = 1;

    /// <summary>
    /// Skill numbers start at 1 and map to table index no - 1.
    /// </summary>
    public Skill(int lno)
    {
        no = lno;
        hash = GetResourceStrings().Hash(no - 1);
    }

    static ResourceStrings resource_datas = null;
    public static void ClearResourceStrings()
    {
        resource_datas = null;
    }

    /// <summary>
    /// Caches the table until ClearResourceStrings. A missing or unparsable server copy falls back
    /// to the built-in resource.
    /// </summary>
    public static ResourceStrings GetResourceStrings()
    {
        if (resource_datas == null)
        {
            string text = (string)SavePath.DeSerialize("askills.txt", "serverterms");
            if (text != null)
            {
                resource_datas = ResourceStrings.Parse(text);
            }
            if (resource_datas == null)
            {
                resource_datas = new ResourceStrings(RESOURCE_DATA);
            }
        }

        return resource_datas;
    }

    public static int Length
    {
        get { return GetResourceStrings().Length; }
    }

    public string name
    {
        get { return hash["name"]; }
    }

    public string note
    {
        get { return hash["note"]; }
    }

    public string white_note
    {
        get
        {
            // Removes color open and close tags but keeps the text between them.
            Regex tagRegex = new Regex(@"(<\s*color\s*=\s*[^>]*>|<\s*/\s*color\s*>)");
            return tagRegex.Replace(note, string.Empty);
        }
    }

    public ResourceHash vals
    {
        get { return hash.Hash("vals"); }
    }

    /// <summary>
    /// Parsed once and then cached. A value that is not an integer makes int.Parse throw.
    /// </summary>
    public Dictionary<string, int> hooks
    {
        get
        {
            if (_hooks == null)
            {
                _hooks = new Dictionary<string, int>();
                foreach (KeyValuePair<string, string> item in hash.Hash("hooks"))
                {
                    _hooks[item.Key] = int.Parse(item.Value);
                }
            }
            return _hooks;
        }
    }

    public string effect
    {
        get { return hash["effect"]; }
    }

    /// <summary>
    /// Reading this returns the flag and resets it, so only the first read after it is set sees
    /// true.
    /// </summary>
    public bool start
    {
        get
        {
            bool res = _start;
            _start = false;
            return res;
        }
    }

    public Type obj
    {
        get
        {
            // Resolves a class in the ActiveSkills namespace by name, ignoring case, and yields
            // null if no such type exists.
            return Type.GetType("ActiveSkills." + hash["obj"], false, true);
        }
    }
}
