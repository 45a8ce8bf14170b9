/*
 * Stores a node's attributes, with id, class and style kept in their own fields and every other
 * key kept in a dictionary. The string indexer routes reads and writes by lowercased key. Style
 * text is parsed through Styles, class text is split on whitespace, and the node is asked to
 * redraw after each write. Count and Keys merge the dedicated fields with the dictionary, so
 * callers see one attribute set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace XmlLayout
{
    public class Attributes
    {
        private DomNode node;
        private Styles _styles;
        private string[] _classes;
        private string _id;
        /// <summary>
        /// Holds every attribute other than id, style and class, under the lowercased name the
        /// indexer writes.
        /// </summary>
        private Dictionary<string, string> kvps = new Dictionary<string, string>();

        public Attributes(DomNode node)
        {
            this.node = node;
            _styles = new Styles(node);
        }

        public Styles styles
        {
            get { return _styles; }
        }

        public string[] classes
        {
            get { return _classes; }
        }

        public string id
        {
            get { return _id; }
        }

        public int Count
        {
            get
            {
                // Id and class each count once when set, and style counts only when it holds at
                // least one property. Example: two dictionary entries, id set, empty styles and
                // classes null give 3.
                int n = kvps.Count;
                if (id != null) n++;
                if (styles != null && 0 < styles.Count) n++;
                if (classes != null) n++;

                return n;
            }
        }

        /// <summary>
        /// Dictionary keys come first, then "id", "style" and "class", under the same conditions
        /// that Count uses.
        /// </summary>
        public List<string> Keys
        {
            get
            {
                var keys = new List<string>();

                foreach (string key in kvps.Keys) keys.Add(key);
                if (id != null) keys.Add("id");
                if (styles != null && 0 < styles.Count) keys.Add("style");
                if (classes != null) keys.Add("class");

                return keys;
            }
        }


        /// <summary>
        /// Both accessors lowercase the key, so "ID" and "id" reach the same value.
        /// </summary>
        public string this[string key]
        {
            get
            {
                key = key.ToLower();
                switch (key)
                {
                    case "id":
                        return id;
                    case "style":
                        // Returns the text of the Styles object even when it has no properties, so
                        // this case never returns null.
                        return styles.ToString();
                    case "class":
                        if(classes == null || classes.Length == 0) return null;
                        // Joins the class names with single spaces, e.g. ["a","b"] gives "a b"
                        // once the trailing space is removed.
                        StringBuilder sb = new StringBuilder();
                        foreach (var item in classes) {
                            sb.Append(item);
                            sb.Append(" ");                            
                        }
                        //最後の空白削除
                        if (0 < sb.Length) sb.Remove(sb.Length - 1, 1);
                        return sb.ToString();
                }

                string value = null;
                if (kvps.TryGetValue(key, out value)) return value;

                return null;
            }
            set
            {
                key = key.ToLower();
                switch (key)
                {
                    case "id":
                        _id = value;
                        break;
                    case "style":
                        // The whole Styles object is replaced, so properties from an earlier style
                        // assignment are dropped rather than merged.
                        _styles = new Styles(node);
                        _styles.Parse(value);
                        break;
                    case "class":
                        // Splitting "  a  b " yields empty strings at the ends; the loop drops
                        // them, leaving ["a","b"]. A null value throws from Regex.Split.
                        var classes = Regex.Split(value, @"\s+");
                        List<string> list = new List<string>();
                        foreach (var e in classes)
                        {
                            if (e != string.Empty) list.Add(e);
                        }
                        _classes = list.ToArray();
                        break;
                    default:
                        kvps[key] = value;   
                        break;
                }

                // Every write requests a full redraw, including writes to plain keys; it is
                // skipped when node converts to false.
                if (node) node.SendRedraw(DomNode.Redraw.All);
            }
        }


        /// <summary>
        /// Replaces id, classes and styles, but only merges the dictionary: keys missing from the
        /// source are kept, and matching ones are overwritten. The classes array is cloned and
        /// styles are rebuilt for this node, so the two attribute sets share neither. No redraw is
        /// requested.
        /// </summary>
        public void Copy(Attributes src_other)
        {
            _id = src_other.id;
            _classes = src_other.classes != null ? (string[])src_other.classes.Clone() : null;

            _styles = new Styles(node);
            _styles.Copy(src_other.styles);

            foreach (var kvp in src_other.kvps)
            {
                kvps[kvp.Key] = kvp.Value;
            }
        }
    }
}
