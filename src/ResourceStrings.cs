/*
 * Holds rows of a tab-separated table as ResourceHash entries keyed by column header. Text comes
 * from a Resources TextAsset or a string. The first line gives the headers, and every nonempty
 * later line becomes one row whose idx is its position. Select filters rows into a new
 * ResourceStrings that shares the same row objects.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;


public class ResourceStrings : List<ResourceHash>
{
    private string[] headers;

    public ResourceStrings(string filename)
    {
        var text_asset = Resources.Load(filename) as TextAsset;
        // A missing asset leaves an empty list with no headers.
        if (text_asset == null)
        {
            return;
        }

        string content = text_asset.text;
        Resources.UnloadAsset(text_asset);
        text_asset = null;
        ParseText(content);
    }

    private ResourceStrings()
    {

    }

    public ResourceStrings(List<ResourceHash> llines)
    {
        if (llines.Count == 0)
        {
            return;
        }

        var new_headers = new List<string>();

        // Headers come from the first row's keys. Rows are added as given, so each keeps its
        // original idx.
        foreach (var h in llines[0].Keys)
        {
            new_headers.Add(h);
        }
        headers = new_headers.ToArray();

        foreach (var line in llines)
        {
            Add(line);
        }
    }

    private void ParseText(string text)
    {
        string[] lines = text.Split('\n');
        // Lines are split on '\n', and Trim strips surrounding whitespace, so a trailing '\r' from
        // CRLF text is removed, as are tabs at either end of a line.
        headers = lines[0].Trim().Split('\t');

        StringBuilder sb = new StringBuilder();

        for (int i = 1; i < lines.Length; i++)
        {
            // Only truly empty lines are skipped; a line holding just '\r' still becomes a row
            // with all cells empty.
            if (lines[i] == string.Empty) continue;
            string[] strs = lines[i].Trim().Split('\t');

            ResourceHash box = new ResourceHash();

            for (int j = 0; j < headers.Length; j++)
            {
                // Short rows get empty strings for their missing columns; cells beyond the last
                // header are ignored.
                if (strs.Length <= j)
                {
                    box[headers[j]] = string.Empty;
                }
                else
                {

                    sb.Length = 0;
                    bool flag = false;
                    string s = strs[j];
                    for (int k = 0; k < s.Length; k++)
                    {
                        char c = s[k];
                        // \n, \r and \t become control characters, any other backslash pair is
                        // kept as written, and a backslash ending the cell is dropped. For
                        // example, a\tb gives "a", a tab, then "b".
                        if (c == '\\')
                        {
                            flag = true;
                            continue;
                        }

                        if (flag)
                        {
                            switch (c)
                            {
                                case 'n': sb.Append('\n'); break;
                                case 'r': sb.Append('\r'); break;
                                case 't': sb.Append('\t'); break;
                                default:
                                    sb.Append('\\');
                                    sb.Append(c);
                                    break;
                            }
                            flag = false;
                        }
                        else
                        {
                            sb.Append(c);
                        }
                    }
                    box[headers[j]] = sb.ToString();
                }
            }

            // idx counts only kept lines, so it matches the row's position in this list.
            box.idx = Count;
            Add(box);
        }
    }

    public static ResourceStrings Parse(string text)
    {
        ResourceStrings result = new ResourceStrings();
        result.ParseText(text);
        return result;
    }


    public ResourceStrings Select(ResourceHash where)
    {
        List<ResourceHash> temp_result_boxs = new List<ResourceHash>();

        for (int i = 0; i < this.Length; i++)
        {
            ResourceHash rbox = this.Hash(i);

            bool add_flag = true;

            // A row matches when every key in where has an equal string value; an empty where
            // matches every row.
            foreach (var key in where.Keys)
            {
                if (rbox[key] != where[key])
                {
                    add_flag = false;
                    break;
                }
            }

            if (add_flag)
            {
                temp_result_boxs.Add(rbox);
            }
        }

        return new ResourceStrings(temp_result_boxs);
    }

    /// <summary>
    /// Reads the file again for a single row: the idx-th nonempty data line, counting from 0, with
    /// no escape handling and idx left unset. Returns null for a missing file or an index past the
    /// end.
    /// </summary>
    public static ResourceHash Hash(string filename, int idx)
    {
        var text_asset = Resources.Load(filename) as TextAsset;
        if (text_asset == null)
        {
            return null;
        }

        string[] lines = text_asset.text.Split('\n');
        string[] headers = lines[0].Trim().Split('\t');
        int index = 0;
        ResourceHash result = null;

        for (int i = 1; i < lines.Length; i++)
        {
            if (lines[i] == string.Empty) continue;

            if (index == idx)
            {
                string[] strs = lines[i].Trim().Split('\t');
                result = new ResourceHash();

                for (int j = 0; j < headers.Length; j++)
                {
                    result[headers[j]] = (j < strs.Length) ? strs[j] : string.Empty;
                }
            }

            index++;
        }

        Resources.UnloadAsset(text_asset);
        text_asset = null;

        return result;
    }

    public ResourceHash Hash(int idx)
    {
        // Out-of-range indexes give null instead of throwing.
        if (idx < 0 || this.Length <= idx) return null;

        return this[idx];
    }

    public int Length
    {
        get
        {
            return this.Count;
        }
    }
}
