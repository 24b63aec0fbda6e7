using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

/// <summary>
/// Builds the XMLNode tree that GetValue paths read. In each node, an element name maps to an
/// XMLNodeList of the child elements of that name, in document order, and "_text" to the element's
/// text, trimmed (absent when the element has none). The node returned stands for the document,
/// so a path starts with the root element's name, e.g. "Response&gt;0&gt;Key&gt;0&gt;_text".
/// Attributes are not kept. Malformed XML throws XmlException.
/// </summary>
[Serializable]
public class XMLParser
{
    public virtual XMLNode Parse(string s)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreComments = true, IgnoreProcessingInstructions = true, IgnoreWhitespace = true };
        var document = new XMLNode();
        var open = new Stack<XMLNode>();
        open.Push(document);

        using (XmlReader reader = XmlReader.Create(new StringReader(s), settings))
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    var node = new XMLNode();
                    var parent = open.Peek();
                    var list = parent[reader.Name] as XMLNodeList;
                    if (list == null)
                    {
                        list = new XMLNodeList();
                        parent[reader.Name] = list;
                    }
                    list.Add(node);
                    // An empty element (<Error/>) has no end tag, so it is never opened.
                    if (!reader.IsEmptyElement)
                        open.Push(node);
                }
                else if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA)
                {
                    var node = open.Peek();
                    node["_text"] = (node["_text"] as string) + reader.Value;
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    var node = open.Pop();
                    var text = node["_text"] as string;
                    if (text != null)
                        node["_text"] = text.Trim();
                }
            }
        }

        return document;
    }
}
