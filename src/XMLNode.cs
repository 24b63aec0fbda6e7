/*
 * Holds parsed XML as nested hashtables and array lists, and resolves '>'-separated paths through
 * them. Each public getter walks the path with GetObject and casts the result, giving null when
 * the type does not match.
 */
using System;
using System.Collections;
using UnityEngine;

[Serializable]
public class XMLNode : Hashtable
{
    public virtual XMLNodeList GetNodeList(string path) { return GetObject(path) as XMLNodeList; }
    public virtual XMLNode GetNode(string path) { return GetObject(path) as XMLNode; }
    public virtual string GetValue(string path) { return GetObject(path) as string; }

    object GetObject(string path)
    {
        // For example, "a>0>b" reads key a, finds a list, takes item 0, then reads key b from that
        // node.
        var arr = path.Split(">"[0]);
        var node = this;
        XMLNodeList xnl = null;
        bool retList = false;
        object obj = null;
        for (int i = 0; i < arr.Length; i++)
        {
            if (retList)
            {
                obj = (node = xnl[int.Parse(arr[i])] as XMLNode);
                retList = false;
            }
            else
            {
                obj = node[arr[i]];
                if (obj is XMLNodeList)
                {
                    xnl = obj as XMLNodeList;
                    retList = true;
                }
                else
                {
                    // A non-list value ends the walk early, even if path segments remain, and a
                    // missing key's null does the same.
                    return obj;
                }
            }
        }

        if (retList)
            return xnl;

        return node;
    }
}

[Serializable]
public class XMLNodeList : ArrayList
{
}
